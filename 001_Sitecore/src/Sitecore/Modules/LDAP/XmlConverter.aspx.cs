/*
 * Converts the LDAP module's settings.xml into LDAPsettings.xml in the configured data folder.
 * Page_Load only sets the prompt text; the work happens on Button1's click. That handler has
 * SettingsData generate the target file, loads both files into the two page-level XmlDocument
 * fields, and runs ConvertContent once for the Client section and once for the Extranet section
 * before saving. ConvertContent reads from settingsDoc and writes into LDAPsettingsDoc, so both
 * must be loaded before it runs.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Xml;

namespace Sitecore.Modules.LDAP
{
	/// <summary>
	/// Summary description for XmlConverter.
	/// </summary>
	public class XmlConverter : System.Web.UI.Page
	{
		#region Designer stuff......
		protected System.Web.UI.WebControls.Label Label1;
		protected System.Web.UI.WebControls.Button Button1;
		protected System.Web.UI.WebControls.Label Label2;
		XmlDocument settingsDoc = new XmlDocument();
		/// <summary>
		/// This is the target document; new User, Membership and Group elements are created with it
		/// so they can be appended to its nodes.
		/// </summary>
		XmlDocument LDAPsettingsDoc = new XmlDocument();

	
	
		#region Web Form Designer generated code
		override protected void OnInit(EventArgs e)
		{
			//
			// CODEGEN: This call is required by the ASP.NET Web Form Designer.
			//
			InitializeComponent();
			base.OnInit(e);
		}
		
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			Button1.Click += new EventHandler(Button1_Click); 
			this.Load += new System.EventHandler(this.Page_Load);
		}
		#endregion Web Form Designer generated code
		#endregion


		#region "\\"
		private void Page_Load(object sender, System.EventArgs e)
		{
			ConvertSettingsXml();
		}
		private void ConvertSettingsXml()
		{
			Label2.Text = Localization.ls("If you have installed LDAP version 5.0.2 or earlier click to convert your datafiles in LDAP.");
		
		}

		/// <summary>
		/// Walks nd and each sibling after it, and replaces the inner XML of known elements with
		/// the matching child of rootPath in the source. If a source child is missing,
		/// SelectSingleNode returns null and the property access throws, which Button1_Click
		/// catches.
		/// </summary>
		private void ConvertContent(string rootPath, XmlNode nd)
		{
			while (nd != null)
			{
				if (nd.Name == "LDAPServer") nd.InnerXml = settingsDoc.SelectSingleNode(rootPath+"/LDAPServer").InnerXml;
				if (nd.Name == "AdminUID") nd.InnerXml = settingsDoc.SelectSingleNode(rootPath+"/AdminUID").InnerXml;
				if (nd.Name == "AdminPw") nd.InnerXml = settingsDoc.SelectSingleNode(rootPath+"/AdminPw").InnerXml;
				// A source Mode of "Live" becomes "LiveValidation"; any other value is copied as
				// is.
				if (nd.Name == "Mode") if (settingsDoc.SelectSingleNode(rootPath+"/Mode").InnerXml == "Live") nd.InnerXml = "LiveValidation"; else nd.InnerXml = settingsDoc.SelectSingleNode(rootPath+"/Mode").InnerXml; 
				if (nd.Name == "Fields") 
				{
					XmlNode fieldsnode = settingsDoc.SelectSingleNode(rootPath+"/Fields");
					nd.InnerXml = fieldsnode.InnerXml;
				}
				if (nd.Name == "FullName") nd.InnerXml = settingsDoc.SelectSingleNode(rootPath+"/FullName").InnerXml;
				if (nd.Name == "Show") nd.InnerXml = settingsDoc.SelectSingleNode(rootPath+"/Show").InnerXml;
				if (nd.Name == "CategoriseAfter") nd.InnerXml = settingsDoc.SelectSingleNode(rootPath+"/CategoriseAfter").InnerXml;

				// Each old user element becomes a User element carrying its user_name. Each child
				// of that user becomes a Membership element with the child's group_name and the
				// user's name. Example: an old user "ann" with two children naming "a" and "b"
				// yields one User element and two Membership elements.
				if (nd.Name == "Users") 
				{
					XmlNode usernode = settingsDoc.SelectSingleNode(rootPath+"/Users");
					if (usernode.HasChildNodes)
					{
						for (XmlNode oldUser = usernode.FirstChild; oldUser != null; oldUser = oldUser.NextSibling)
						{
							XmlElement user = LDAPsettingsDoc.CreateElement("User");
							user.SetAttribute("user_name",oldUser.Attributes.GetNamedItem("user_name").Value);
							nd.AppendChild(user);
							// Memberships go to the node two siblings after Users, so the target
							// layout must keep that order.
							XmlNode membershipnode = nd.NextSibling.NextSibling;//Groups.NextSibling
							if (oldUser.HasChildNodes)
							{
								for (XmlNode oldMembership = oldUser.FirstChild; oldMembership != null; oldMembership = oldMembership.NextSibling)
								{
									XmlElement membership = LDAPsettingsDoc.CreateElement("Membership");
									membership.SetAttribute("group_name",oldMembership.Attributes.GetNamedItem("group_name").Value);
									membership.SetAttribute("user_name",oldUser.Attributes.GetNamedItem("user_name").Value);
									membershipnode.AppendChild(membership);
								}
							}
						}
					}
				}

				if (nd.Name == "Groups") 
				{
					XmlNode groupnode = settingsDoc.SelectSingleNode(rootPath+"/Groups");
					if (groupnode.HasChildNodes)
					{
						XmlNode group = groupnode.FirstChild;
						// Remembers the names already added, so two source groups with the same
						// group_name give one Group element; the string comparison is
						// case-sensitive.
						ArrayList groups = new ArrayList();
						while (group != null)
						{
							if (!groups.Contains(group.Attributes.GetNamedItem("group_name").Value))
							{
								XmlElement groupelement = LDAPsettingsDoc.CreateElement("Group");
								groupelement.SetAttribute("group_name",group.Attributes.GetNamedItem("group_name").Value);
								nd.AppendChild(groupelement);
								groups.Add(group.Attributes.GetNamedItem("group_name").Value);
							}
							group = group.NextSibling;
						}
					}
				}
				nd = nd.NextSibling;
			}
		}
		#endregion

		#region Code
		private void Button1_Click(object sender, System.EventArgs e)
		{
			try
			{
				// SettingsData generates the target file before it is loaded. Any exception in
				// generation, loading, conversion or saving falls to the single catch, which only
				// shows a message.
				SettingsData.GenerateLDAPsettings();
				string settingsPath = Sitecore.MainUtil.MapPath(Sitecore.Settings.GetSetting("DataFolder")+@"/LDAPsettings.xml");
				LDAPsettingsDoc.Load(settingsPath);
				settingsDoc.Load(Sitecore.MainUtil.MapPath(@"//Sitecore modules/LDAP/settings.xml"));

				// Each call starts at the LDAPDirectory element of its section; if that element is
				// absent, nd is null and ConvertContent does nothing for that section.
				XmlNode client = LDAPsettingsDoc.SelectSingleNode("//Settings/Client/LDAPDirectory");
				ConvertContent("//Settings/Client", client);
				
				XmlNode extranet = LDAPsettingsDoc.SelectSingleNode("//Settings/Extranet/LDAPDirectory");
				ConvertContent("//Settings/Extranet", extranet);

				settingsDoc.Save(Sitecore.MainUtil.MapPath(@"//Sitecore modules/LDAP/settings.xml"));
				LDAPsettingsDoc.Save(settingsPath);
				Label1.Text = Localization.ls("Your datafile in LDAP have been updated and placed in ") + settingsPath;
			}
			catch
			{ 
				Label1.Text = Localization.ls("An error occurred and your datafile in LDAP haven't been updated.");
			}
		
		}
		#endregion
	}
}
