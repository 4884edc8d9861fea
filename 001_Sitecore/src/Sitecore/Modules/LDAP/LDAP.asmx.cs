/*
 * An ASMX web service for administering the LDAP module. It loads the settings XML, tests a
 * directory connection, checks field mappings against the admin account, and saves connection
 * settings for the Sitecore or Extranet profile. It also runs synchronization, changes a Sitecore
 * user's password, empties cached users, groups and memberships, and answers keep-alive pings. The
 * save and clear methods change the shared objects Security.Settings.SitecoreSettings and
 * Security.Settings.ExtranetSettings in place. VerifySettings works only on a copy loaded by
 * SettingsData.loadXml and never saves it. Field mappings arrive as one string of "name,attribute"
 * pairs separated by '|'.
 */
namespace Sitecore.Modules.LDAP
{
	using System;
	using System.Data;
	using System.Xml;
	using System.ComponentModel;
	using System.Web;
	using System.Web.SessionState;
	using System.Web.Services;
	 

	[WebService(Namespace="http://sitecore.net/ldap/api/")]
	public class LDAP : System.Web.Services.WebService
	{
		private System.ComponentModel.IContainer components = null;
		public  LDAP()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Disposes the designer container only when called from Dispose() and the container
		/// exists, then lets the base class release its own resources.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if ( disposing && components != null )
			{
				components.Dispose();
			}
			base.Dispose( disposing );
		}

		#region webmethods


		[WebMethod]
		public System.String LoadSettings()
		{
			// The whole settings document goes back to the caller as one XML string, so the client
			// parses it.
			XmlDocument xd = XmlUtil.LoadXmlFile("/sitecore modules/ldap/settings.xml");
			return xd.OuterXml;
		}
		 

		[WebMethod]
		public String VerifyLDAPConn(string strServer, string strUser, string strPw, bool bIsActiveDirectory)
		{
			// The entry is created outside the try, so an exception thrown while building the
			// connection reaches the caller rather than turning into "failed".
			System.DirectoryServices.DirectoryEntry entry = Security.makeLDAPConnection(strServer, strUser, strPw, bIsActiveDirectory);
			try
			{
				// DirectoryEntry binds lazily, so reading Name forces the actual connection and
				// login; a bind error lands in the catch.
				String check = entry.Name;
				entry.Close();
				return "success";
			}
			catch
			{
				return "failed";
			}
		}
		 

		[WebMethod]
		public String VerifySettings(string securityType, Boolean bDirectory, String strServer, String strUser, String strPw, Boolean bRememberPwd, String sMode, String sAuthorization,String tFields)
		{
			String sEmail = "";
			// Starts from the settings stored for this security type and overlays the posted
			// values. Nothing here writes them back, so verifying never changes the saved
			// configuration.
			SettingsData sd = SettingsData.loadXml(securityType);
			  
			sd.IsActiveDirectory = bDirectory;
			sd.LDAPServer = strServer;
			sd.AdminUserId = strUser;
			// A posted value equal to the stored password or to SettingsData.RememberedPassword
			// keeps the stored password; any other value replaces it for this check.
			if(strPw != sd.AdminPassword && strPw != SettingsData.RememberedPassword)
				sd.AdminPassword = strPw;
			sd.RememberPassword = bRememberPwd;
			sd.Mode = sMode;
			if(sMode == "Replicate")
				sd.Authorization = sAuthorization;
			 
			// Fields is rebuilt: first the fixed identity and membership fields for the directory
			// type, then the posted mappings. The non-AD branch also maps Adspath and uses
			// uniqueMember for group members.
			sd.Fields.Clear();
			 
			if(!sd.IsActiveDirectory)
			{
				 
				sd.Fields.Add("UserID",Security.Settings.AD_USER_FIELD);
				sd.Fields.Add("GroupID",Security.Settings.AD_GROUP_FIELD);
				sd.Fields.Add("Membership",Security.Settings.AD_MEMBERSHIP_FIELD);			
				sd.Fields.Add("Adspath","adspath");
				sd.Fields.Add("Members","uniqueMember");		
				sd.FindUsers = "(objectClass=inetOrgPerson)";
				sd.FindGroups = "(objectClass=groupOfNames)";
			}
			else
			{				
				sd.Fields.Add("UserID",Security.Settings.AD_USER_FIELD);
				sd.Fields.Add("GroupID",Security.Settings.AD_GROUP_FIELD);
				sd.Fields.Add("Membership",Security.Settings.AD_MEMBERSHIP_FIELD);		
				sd.FindUsers = "(objectCategory=User)(!(userAccountControl:1.2.840.113556.1.4.803:=2))";
				sd.FindGroups = "(objectCategory=Group)";				 
			}
			
			// Example: "Email,mail|Phone,telephoneNumber|" gives two pairs, and the trailing empty
			// entry is skipped. An entry without a comma makes pair[1] throw.
			string [] strFields = tFields.Split('|');
			  
			foreach(string strField in strFields)
			{
				if(strField != "")
				{
					string []pair = strField.Split(',');
					sd.Fields.Add(pair[0], pair[1]);
					// Remembers the LDAP attribute mapped to Email. It stays "" when no Email pair
					// was posted, which the Replicate/Mail checks below test for.
					if(pair[0] == "Email")
						sEmail = pair[1];
				}
			}
			 
			// Wraps the user filter and the default-user clause in an AND, then puts the admin
			// login in place of $user. The search therefore checks the mapped fields against the
			// admin account only.
			string strFilter = "(&" + sd.FindUsers + Security.Settings.fDefaultUser + ")";
			strFilter = strFilter.Replace("$user", sd.AdminUserId);			
		 
			// The checks run in order: a null table means the search failed, then the Email rule,
			// and only then the row count. Each row names one field that did not validate, and an
			// empty table means success.
			DataTable dt = Security.Search(sd, strFilter, "validate", true, true, 0);
			if(dt == null)
			{
				return Sitecore.Modules.LDAP.Localization.ls("Connection failed. Check the LDAPconnection settings!");
			}
			else if(sEmail == "" && sMode == "Replicate" && sAuthorization == "Mail")
			{
				return Sitecore.Modules.LDAP.Localization.ls("The field 'Email' must contain a correct value.");
			}

			else if(dt.Rows.Count == 0)
			{
				return "success";
			}
			else
			{
				String sResult;
				sResult = Sitecore.Modules.LDAP.Localization.ls("The following fields didn't validate against the administrator user in AD/eDir:") + "\n\n";
				foreach(DataRow row in dt.Rows)
				{ 
					// The braceless nested if returns the Email error only in Replicate mode with
					// Mail authorization. That happens when the failing row is Email or no Email
					// mapping was posted; in every other case the field name is added to the list.
					if( row[0].ToString() == "Email" || sEmail == "")						
						if(sMode == "Replicate" && sAuthorization == "Mail")
							return Sitecore.Modules.LDAP.Localization.ls("The field 'Email' must contain a correct value.");		
						
					sResult += row[0].ToString() + "\n";	
				}
				// The note about incomplete synchronization is left out in LiveValidation mode;
				// the closing question is always added.
				if (sMode != "LiveValidation")
				    sResult += "\n" + Sitecore.Modules.LDAP.Localization.ls("note: this can effect that maybe not all the users fields in Sitecore will be synchronized with AD/eDir.");
				sResult += "\n" +Sitecore.Modules.LDAP.Localization.ls("Do you want to continue anyway?");

				return sResult;				
			}
		}

		[WebMethod]
		public String SaveSitecoreSettings(Boolean bDirectory, String strServer, String strUser, String strPw, Boolean bRememberPwd, String sMode, String sAuthorization,String tFields)
		{
			 
			try
			{
				// Changes the shared Sitecore profile in place. If an exception happens partway,
				// the values already assigned stay in memory even though the error message is
				// returned.
				Security.Settings.SitecoreSettings.IsActiveDirectory = bDirectory;
				Security.Settings.SitecoreSettings.LDAPServer = strServer;
				Security.Settings.SitecoreSettings.AdminUserId = strUser;				
				if(strPw != SettingsData.RememberedPassword)
					Security.Settings.SitecoreSettings.AdminPassword = strPw;				
				Security.Settings.SitecoreSettings.RememberPassword = bRememberPwd;
				Security.Settings.SitecoreSettings.Mode = sMode;
				if(sMode == "Replicate")
					Security.Settings.SitecoreSettings.Authorization = sAuthorization;
			 
				Security.Settings.SitecoreSettings.Fields.Clear();
				// Same "name,attribute|" format as in VerifySettings, with no Email tracking here.
				string [] strFields = tFields.Split('|');
				 
				foreach(string strField in strFields)
				{
					if(strField != "")
					{
						string []pair = strField.Split(',');
						Security.Settings.SitecoreSettings.Fields.Add(pair[0], pair[1]);
					}
				}
				// Saving happens before the fixed fields are added, so those added below exist
				// only on the in-memory object.
				Security.Settings.SitecoreSettings.saveXml("Client");
			 
				if(!Security.Settings.SitecoreSettings.IsActiveDirectory)
				{
					 
					// Unlike VerifySettings, the user and group attributes come from the
					// LDAP.UserField, LDAP.GroupField and LDAP.AlternativeGroupField configuration
					// settings. Group members are read from uniqueMember here and from member in
					// the AD branch.
					Security.Settings.SitecoreSettings.Fields.Add("UserID",Sitecore.Settings.GetSetting("LDAP.UserField"));
					Security.Settings.SitecoreSettings.Fields.Add("GroupID",Sitecore.Settings.GetSetting("LDAP.GroupField"));
					Security.Settings.SitecoreSettings.Fields.Add("AlternativeGroupID",Sitecore.Settings.GetSetting("LDAP.AlternativeGroupField"));
					Security.Settings.SitecoreSettings.Fields.Add("Membership",Security.Settings.AD_MEMBERSHIP_FIELD);			
					Security.Settings.SitecoreSettings.Fields.Add("Adspath","adspath");
					Security.Settings.SitecoreSettings.Fields.Add("Members","uniqueMember");		
					Security.Settings.SitecoreSettings.FindUsers = "(objectClass=inetOrgPerson)";
					Security.Settings.SitecoreSettings.FindGroups = "(objectClass=groupOfNames)";
				}
				else
				{				
					Security.Settings.SitecoreSettings.Fields.Add("UserID",Sitecore.Settings.GetSetting("LDAP.UserField"));
					Security.Settings.SitecoreSettings.Fields.Add("GroupID",Sitecore.Settings.GetSetting("LDAP.GroupField"));
					Security.Settings.SitecoreSettings.Fields.Add("AlternativeGroupID",Sitecore.Settings.GetSetting("LDAP.AlternativeGroupField"));
					Security.Settings.SitecoreSettings.Fields.Add("Membership",Security.Settings.AD_MEMBERSHIP_FIELD);		
					Security.Settings.SitecoreSettings.Fields.Add("Members","member");				
					Security.Settings.SitecoreSettings.FindUsers = "(objectCategory=User)(!(userAccountControl:1.2.840.113556.1.4.803:=2))";
					Security.Settings.SitecoreSettings.FindGroups = "(objectCategory=Group)";				 
				}

				return Sitecore.Modules.LDAP.Localization.ls("Your settings have been saved.");
			}
			catch
			{
				return Sitecore.Modules.LDAP.Localization.ls("An error occurred! Your setting haven't been saved.");
			}
		}

		/// <summary>
		/// Mirrors SaveSitecoreSettings step for step, but targets the Extranet profile and saves
		/// under the "Extranet" key.
		/// </summary>
		[WebMethod]
		public String SaveExtranetSettings(Boolean bDirectory, String strServer, String strUser, String strPw, Boolean bRememberPwd, String sMode, String sAuthorization, String tFields)
		{
			 
			try
			{
				Security.Settings.ExtranetSettings.IsActiveDirectory = bDirectory;
				Security.Settings.ExtranetSettings.LDAPServer = strServer;
				Security.Settings.ExtranetSettings.AdminUserId = strUser;				
				if(strPw != SettingsData.RememberedPassword)
					Security.Settings.ExtranetSettings.AdminPassword = strPw;				
				Security.Settings.ExtranetSettings.RememberPassword = bRememberPwd;
				Security.Settings.ExtranetSettings.Mode = sMode;
				if(sMode == "Replicate")
					Security.Settings.ExtranetSettings.Authorization = sAuthorization;
			 
				Security.Settings.ExtranetSettings.Fields.Clear();
				string [] strFields = tFields.Split('|');
				 
				foreach(string strField in strFields)
				{
					if(strField != "")
					{
						string []pair = strField.Split(',');
						Security.Settings.ExtranetSettings.Fields.Add(pair[0], pair[1]);
					}
				}
				Security.Settings.ExtranetSettings.saveXml("Extranet");
			 
				if(!Security.Settings.ExtranetSettings.IsActiveDirectory)
				{
					 
					Security.Settings.ExtranetSettings.Fields.Add("UserID",Sitecore.Settings.GetSetting("LDAP.UserField"));
					Security.Settings.ExtranetSettings.Fields.Add("GroupID",Sitecore.Settings.GetSetting("LDAP.GroupField"));
					Security.Settings.ExtranetSettings.Fields.Add("AlternativeGroupID",Sitecore.Settings.GetSetting("LDAP.AlternativeGroupField"));
					Security.Settings.ExtranetSettings.Fields.Add("Membership",Security.Settings.AD_MEMBERSHIP_FIELD);			
					Security.Settings.ExtranetSettings.Fields.Add("Adspath","adspath");
					Security.Settings.ExtranetSettings.Fields.Add("Members","uniqueMember");		
					Security.Settings.ExtranetSettings.FindUsers = "(objectClass=inetOrgPerson)";
					Security.Settings.ExtranetSettings.FindGroups = "(objectClass=groupOfNames)";
				}
				else
				{				
					Security.Settings.ExtranetSettings.Fields.Add("UserID",Sitecore.Settings.GetSetting("LDAP.UserField"));
					Security.Settings.ExtranetSettings.Fields.Add("GroupID",Sitecore.Settings.GetSetting("LDAP.GroupField"));
					Security.Settings.ExtranetSettings.Fields.Add("AlternativeGroupID",Sitecore.Settings.GetSetting("LDAP.AlternativeGroupField"));
					Security.Settings.ExtranetSettings.Fields.Add("Membership",Security.Settings.AD_MEMBERSHIP_FIELD);		
					Security.Settings.ExtranetSettings.Fields.Add("Members","member");				
					Security.Settings.ExtranetSettings.FindUsers = "(objectCategory=User)(!(userAccountControl:1.2.840.113556.1.4.803:=2))";
					Security.Settings.ExtranetSettings.FindGroups = "(objectCategory=Group)";				 
				}

				return Sitecore.Modules.LDAP.Localization.ls("Your settings have been saved.");
			}
			catch
			{
				return Sitecore.Modules.LDAP.Localization.ls("An error occurred! Your setting haven't been saved.");
			}
		}
		 

		[WebMethod(EnableSession=true)]
		public String Sync(string securityType)
		{
			// Logs in as the LDAP.Sync account with the Authenticated flag before synchronizing.
			// Sync, LiveSync and MixedSync are the same apart from their names.
			Sitecore.Security.Login("LDAP.Sync", "LDAP.Sync", UserFlags.Authenticated, "", "");
			return Security.Syncronize(securityType);
		}

		[WebMethod(EnableSession=true)]
		public string LiveSync(string securityType)
		{
			Sitecore.Security.Login("LDAP.Sync", "LDAP.Sync", UserFlags.Authenticated, "", "");
			return Security.Syncronize(securityType);
		}

		[WebMethod(EnableSession=true)]
		public string MixedSync(string securityType)
		{
			Sitecore.Security.Login("LDAP.Sync", "LDAP.Sync", UserFlags.Authenticated, "", "");
			return Security.Syncronize(securityType);
		}
		#endregion

		[WebMethod()]
		public String changePassword (String strUID, string strOldPw, string strNewPw, string strConfirmPw)
		{
			String strResult;
		 
			// The account is looked up by path under /sitecore/Security/Sitecore/Users, so strUID
			// must be the user's item name there.
			IMasterItem item = MasterFactory.GetItem("/sitecore/Security/Sitecore/Users/" + strUID);
			// The checks run in order and the first one that fails chooses the message: the user
			// exists, the account is not marked blank-password only, the old password verifies,
			// and the new password is non-empty and matches its confirmation.
			if(item != null)
				if(item.GetFieldValue("Blank Password") != "1")
					if(Sitecore.Security.VerifyPassword(ref strUID,strOldPw))
						if(strNewPw != "" && strNewPw == strConfirmPw)
						{ 
							// The new value is written to the Password field of the item's latest
							// version.
							item.GetLatestVersion().SetFieldValue("Password", strNewPw);
							strResult = "Your password have been changed";
						}
						else
							strResult =  Sitecore.Modules.LDAP.Localization.ls("You haven't re-entered you new password correct.");
					else
						strResult = Sitecore.Modules.LDAP.Localization.ls("Your existing password is wrong");
				else 
					strResult = Sitecore.Modules.LDAP.Localization.ls("This user can only have a blank password!");
			else
				strResult = Sitecore.Modules.LDAP.Localization.ls("Cannot find the username in Sitecore.");

			return strResult;
		}

		[WebMethod()]
		public void ClearSettings (String securityType)
		{
			// Any securityType other than "Sitecore" clears the Extranet profile's cached users,
			// groups and memberships.
			if(securityType == "Sitecore")
			{
				Security.Settings.SitecoreSettings.Users.Clear();
				Security.Settings.SitecoreSettings.Groups.Clear();
				Security.Settings.SitecoreSettings.Memberships.Clear();
			}
			else
			{
				Security.Settings.ExtranetSettings.Users.Clear();
				Security.Settings.ExtranetSettings.Groups.Clear();
				Security.Settings.ExtranetSettings.Memberships.Clear();
			}
		}
		 

		[WebMethod()]
		public String KeepAlive ()
		{
			// Returns the current tick count, so each reply differs and cached responses are easy
			// to spot.
			return DateTime.Now.Ticks.ToString();
		}

		#region Web Service Designer
		private void InitializeComponent()
		{
			 
		}
		#endregion
	}
}
