using System;
using System.Collections;
using System.Collections.Specialized;
using System.Data;
using System.DirectoryServices;
using System.Net.Mail;

namespace Sitecore.Modules.LDAP
{
	/// <summary>
	/// Joins the directory (Active Directory or eDirectory) to the Sitecore security items: the module's
	/// settings for the client and the extranet, directory searches, synchronization and login.
	/// </summary>
	public static class Security
	{
		public static readonly SecuritySettings Settings = new SecuritySettings();
		// New replicated users' passwords: letters and digits only, as request validation refuses sequences such as "<M" or "&#" typed in.
		const string Alphanumeric = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";

		/// <summary>
		/// The settings of both sides, loaded once from LDAPsettings.xml, and the filter terms built
		/// from the attribute names in the web.config ($user and $group are replaced by the value sought).
		/// </summary>
		public class SecuritySettings
		{
			public SettingsData SitecoreSettings = SettingsData.loadXml("Client");
			public SettingsData ExtranetSettings = SettingsData.loadXml("Extranet");
			public string AD_USER_FIELD = Sitecore.Settings.GetSetting("LDAP.UserField");
			public string AD_GROUP_FIELD = Sitecore.Settings.GetSetting("LDAP.GroupField");
			public string AD_MEMBERSHIP_FIELD = "memberof";
			public string fUser;
			public string fGroup;
			public string fDefaultUser;

			public SecuritySettings()
			{
				fUser = "(" + AD_USER_FIELD + "=$user*)";
				fGroup = "(" + AD_GROUP_FIELD + "=$group*)";
				fDefaultUser = "(" + AD_USER_FIELD + "=$user)";
			}
		}

		public static DirectoryEntry makeLDAPConnection(string server, string user, string pw, bool isActiveDirectory)
		{
			return new DirectoryEntry("LDAP://" + server, user, pw, isActiveDirectory ? AuthenticationTypes.Secure : AuthenticationTypes.None);
		}

		public static DataTable Search(string securityType, string filter, string action, bool users, bool subItems, int sizeLimit)
		{
			return Search(securityType == "Sitecore" ? Settings.SitecoreSettings : Settings.ExtranetSettings, filter, action, users, subItems, sizeLimit);
		}

		/// <summary>
		/// Searches the directory with sd's connection; an empty filter finds all users or groups.
		/// "validate" returns one row per field the one user found lacks. Otherwise a row per user
		/// (a column per field, Membership = its group names) or per group (Members = "id|full name"
		/// of each member), sub-items filled only when asked; a single "overloaded" row when the size
		/// limit (sizeLimit, or sd's when it is 0) is reached. Null when the directory can't be reached.
		/// </summary>
		public static DataTable Search(SettingsData sd, string filter, string action, bool users, bool subItems, int sizeLimit)
		{
			try
			{
				DirectoryEntry root = makeLDAPConnection(sd.LDAPServer, sd.AdminUserId, sd.AdminPassword, sd.IsActiveDirectory);
				DirectorySearcher searcher = new DirectorySearcher(root, filter != "" ? filter : "(&" + (users ? sd.FindUsers : sd.FindGroups) + ")");
				if (action == "validate")
					return MissingFields(sd, searcher.FindOne());
				int limit = sizeLimit > 0 ? sizeLimit : sd.SizeLimit;
				searcher.SizeLimit = limit;
				SearchResultCollection found = searcher.FindAll();
				if (found.Count >= limit)
				{
					DataTable overloaded = new DataTable();
					overloaded.Columns.Add("Result");
					overloaded.Rows.Add("overloaded");
					return overloaded;
				}
				DataTable table = Table(sd);
				foreach (SearchResult result in found)
				{
					DataRow row = Row(table, sd, result);
					row["Membership"] = users && subItems ? GroupNames(result, sd) : "";
					row["Members"] = !users && subItems ? MemberList(root, sd, DistinguishedName(result)) : "";
					table.Rows.Add(row);
				}
				return table;
			}
			catch (Exception ex)
			{
				Sitecore.Error.LogError("LDAP search failed: " + ex.Message);
				return null;
			}
		}

		/// <summary>A table with a column per configured field, Membership and Members.</summary>
		static DataTable Table(SettingsData sd)
		{
			DataTable table = new DataTable();
			foreach (string key in sd.Fields.AllKeys)
				table.Columns.Add(key);
			if (!table.Columns.Contains("Membership"))
				table.Columns.Add("Membership");
			if (!table.Columns.Contains("Members"))
				table.Columns.Add("Members");
			return table;
		}

		/// <summary>A new row of the table holding the result's value of each configured field.</summary>
		static DataRow Row(DataTable table, SettingsData sd, SearchResult result)
		{
			DataRow row = table.NewRow();
			foreach (string key in sd.Fields.AllKeys)
				row[key] = Value(result, sd.Fields[key]);
			return row;
		}

		static DataTable MissingFields(SettingsData sd, SearchResult user)
		{
			DataTable table = new DataTable();
			table.Columns.Add("Field");
			foreach (string key in sd.Fields.AllKeys)
			{
				// Group attributes and the path are no user values to check.
				if (key == "GroupID" || key == "AlternativeGroupID" || key == "Members" || key == "Adspath" || sd.Fields[key] == "")
					continue;
				if (user == null || Value(user, sd.Fields[key]) == "")
					table.Rows.Add(key);
			}
			return table;
		}

		static string Value(SearchResult result, string attribute)
		{
			if (attribute == null || attribute == "" || !result.Properties.Contains(attribute) || result.Properties[attribute].Count == 0)
				return "";
			return result.Properties[attribute][0].ToString();
		}

		static string DistinguishedName(SearchResult result)
		{
			string path = result.Path;
			int start = path.IndexOf('/', "LDAP://".Length);
			return start < 0 ? path.Substring("LDAP://".Length) : path.Substring(start + 1);
		}

		/// <summary>The names of the user's groups: the first value of each group DN.</summary>
		static string GroupNames(SearchResult result, SettingsData sd)
		{
			ArrayList names = new ArrayList();
			if (result.Properties.Contains(sd.Fields["Membership"]))
				foreach (object dn in result.Properties[sd.Fields["Membership"]])
				{
					string name = dn.ToString();
					name = name.Substring(name.IndexOf('=') + 1);
					if (name.IndexOf(',') >= 0)
						name = name.Substring(0, name.IndexOf(','));
					names.Add(name);
				}
			return string.Join(",", (string[])names.ToArray(typeof(string)));
		}

		static string MemberList(DirectoryEntry root, SettingsData sd, string groupDN)
		{
			string filter = "(&" + sd.FindUsers + "(" + sd.Fields["Membership"] + "=" + EscapeFilterValue(groupDN) + "))";
			ArrayList members = new ArrayList();
			foreach (SearchResult member in new DirectorySearcher(root, filter).FindAll())
				members.Add(Value(member, sd.Fields["UserID"]) + "|" + Value(member, sd.Fields["Full name"]));
			return string.Join(",", (string[])members.ToArray(typeof(string)));
		}

		static string EscapeFilterValue(string value)
		{
			return value.Replace("\\", "\\5c").Replace("*", "\\2a").Replace("(", "\\28").Replace(")", "\\29");
		}

		/// <summary>
		/// Brings the selected directory users and groups into /sitecore/Security/{Sitecore|Extranet}.
		/// Every mode creates the selected groups. Replicate writes the selected users with their
		/// selected memberships and gives a new user a password by Authorization (Mail: mailed to the
		/// user; Xml: kept in the password list; Blank: none). Mixed writes every directory member of
		/// the selected groups. LiveValidation leaves the users to be written when they log in.
		/// </summary>
		public static string Syncronize(string securityType)
		{
			bool client = securityType == "Sitecore";
			SettingsData sd = client ? Settings.SitecoreSettings : Settings.ExtranetSettings;
			IMasterItem groupFolder = MasterFactory.GetItem(Folder(client) + "/Groups");
			foreach (DataRow group in sd.Groups.Rows)
				groupFolder.Add(group["Groups"].ToString());
			int users = 0;
			int unmailed = 0;
			ArrayList passwordList = new ArrayList();
			if (sd.Mode != "LiveValidation")
			{
				DataTable found = Search(sd, "", "search", true, true, int.MaxValue);
				if (found == null)
					return Localization.ls("Connection failed. Check the LDAPconnection settings!");
				foreach (DataRow row in found.Rows)
				{
					string userID = row["UserID"].ToString();
					ArrayList groups = new ArrayList();
					if (sd.Mode == "Replicate")
					{
						if (!sd.UserExist(userID))
							continue;
						foreach (DataRow relation in sd.GetUserRelations(userID))
							groups.Add(relation["Groups"].ToString());
					}
					else
					{
						groups = SelectedGroups(sd, row);
						if (groups.Count == 0)
							continue;
					}
					bool isNew = MasterFactory.GetItem(Folder(client) + "/Users/" + userID) == null;
					IMasterVersion user = WriteUser(client, row, groups);
					users++;
					if (!isNew || sd.Mode != "Replicate")
						continue;
					if (sd.Authorization == "Blank")
					{
						user.SetFieldValue("Blank password", "1");
						continue;
					}
					byte[] random = new byte[10];
					new System.Security.Cryptography.RNGCryptoServiceProvider().GetBytes(random);
					string password = new string(Array.ConvertAll(random, b => Alphanumeric[b % Alphanumeric.Length]));
					user.SetFieldValue("Password", password);
					if (sd.Authorization == "Xml")
					{
						NameValueCollection entry = new NameValueCollection();
						entry["Username"] = userID;
						entry["Securitytype"] = securityType;
						entry["Password"] = password;
						passwordList.Add(entry);
					}
					else if (!Mail(row, userID, password))
						unmailed++;
				}
			}
			if (passwordList.Count > 0)
				new PasswordList().AddNodes(sd.AdminUserId, passwordList, sd);
			string message = Localization.ls("Synchronization finished. Users written: ") + users + ", " + Localization.ls("groups: ") + sd.Groups.Rows.Count + ".";
			if (unmailed > 0)
				message += " " + Localization.ls("Passwords that could not be mailed: ") + unmailed + ".";
			return message;
		}

		static string Folder(bool client)
		{
			return client ? "/sitecore/Security/Sitecore" : "/sitecore/Security/Extranet";
		}

		static ArrayList SelectedGroups(SettingsData sd, DataRow row)
		{
			ArrayList groups = new ArrayList();
			foreach (string group in row["Membership"].ToString().Split(','))
				if (group != "" && sd.GroupExist(group))
					groups.Add(group);
			return groups;
		}

		/// <summary>Writes the user's item: the template's fields found among the directory values,
		/// "From LDAP" and the memberships.</summary>
		static IMasterVersion WriteUser(bool client, DataRow row, ArrayList groups)
		{
			IMasterItem item = MasterFactory.GetItem(Folder(client) + "/Users").Add(row["UserID"].ToString());
			IMasterVersion version = item.GetLatestVersion();
			IMasterItem template = MasterFactory.GetItem(client ? "/sitecore/Templates/__User" : "/sitecore/Templates/__XUser");
			foreach (IMasterItem field in template.GetChildrenSorted().Values)
				if (row.Table.Columns.Contains(field.Name))
					version.SetFieldValue(field.Name, row[field.Name].ToString());
			version.SetFieldValue("From LDAP", "1");
			version.SetFieldValue("Membership", string.Join("|", (string[])groups.ToArray(typeof(string))));
			return version;
		}

		static bool Mail(DataRow row, string userID, string password)
		{
			string address = row.Table.Columns.Contains("Email") ? row["Email"].ToString() : "";
			if (address == "")
				return false;
			try
			{
				MailMessage message = new MailMessage();
				message.To.Add(address);
				message.Subject = Localization.ls("Your Sitecore password");
				message.Body = Localization.ls("User name: ") + userID + "\n" + Localization.ls("Password: ") + password;
				new SmtpClient().Send(message);
				return true;
			}
			catch (Exception ex)
			{
				Sitecore.Error.LogError("LDAP password mail to " + address + " failed: " + ex.Message);
				return false;
			}
		}

		public static bool Login(string user, string password)
		{
			return Authorize(false, user, password, true) && ExtranetSecurity.Login(user);
		}

		public static bool Login(string user)
		{
			return Authorize(false, user, null, false) && ExtranetSecurity.Login(user);
		}

		public static bool LoginToClient(string user, string pw, bool boost)
		{
			return Authorize(true, user, pw, true) && ClientLogin(user, boost);
		}

		public static bool LoginToClient(string user, bool boost)
		{
			return Authorize(true, user, null, false) && ClientLogin(user, boost);
		}

		/// <summary>Logs the authorized user in; boost (past the session limit) is for administrators
		/// and users who may boost.</summary>
		static bool ClientLogin(string user, bool boost)
		{
			IMasterItem item = MasterFactory.GetUser(user);
			if (boost && item.GetFieldValue("Administrator") != "1" && item.GetFieldValue("Can boost") != "1")
				return false;
			return Sitecore.Security.Login(user, "", UserFlags.Authenticated, "", "");
		}

		/// <summary>
		/// The user must be in the directory and, when checkPassword, bind with the password given.
		/// In Replicate mode the synchronization must have written the user; in the other modes the
		/// user, who must be in a selected group, is written now from the directory.
		/// </summary>
		static bool Authorize(bool client, string user, string password, bool checkPassword)
		{
			SettingsData sd = client ? Settings.SitecoreSettings : Settings.ExtranetSettings;
			try
			{
				if (user == null || user == "" || (checkPassword && (password == null || password == "")))
					return false;
				DirectoryEntry root = makeLDAPConnection(sd.LDAPServer, sd.AdminUserId, sd.AdminPassword, sd.IsActiveDirectory);
				SearchResult result = new DirectorySearcher(root, "(&" + sd.FindUsers + Settings.fDefaultUser.Replace("$user", EscapeFilterValue(user)) + ")").FindOne();
				if (result == null)
					return false;
				if (checkPassword)
				{
					DirectoryEntry bound = makeLDAPConnection(sd.LDAPServer, DistinguishedName(result), password, sd.IsActiveDirectory);
					string name = bound.Name;
					bound.Close();
				}
				if (sd.Mode == "Replicate")
					return MasterFactory.GetItem(Folder(client) + "/Users/" + user) != null;
				DataRow row = Row(Table(sd), sd, result);
				row["Membership"] = GroupNames(result, sd);
				ArrayList groups = SelectedGroups(sd, row);
				if (groups.Count == 0)
					return false;
				WriteUser(client, row, groups);
				return true;
			}
			catch (Exception ex)
			{
				Sitecore.Error.LogError("LDAP login of " + user + " failed: " + ex.Message);
				return false;
			}
		}
	}
}
