namespace Sitecore.Modules.LDAP {
	using System.Collections.Specialized;
	using System.Data;
	using System.DirectoryServices;
	using System.IO;
	using System.Security;
	using Sitecore.Configuration;
	using Sitecore.Data;
	using Sitecore.Data.Fields;
	using Sitecore.Data.Items;
	using Sitecore.Diagnostics;
	using Sitecore.SecurityModel;

	/// <summary>
	/// Handles all main functionality of the LDAP module and specifies the structure of logic used within.
	/// </summary>
	public abstract class AbstractSecurity {

		#region Constant fields

		//File-Folder structure of the module
		private static string m_dataFolder = MainUtil.MapPath(Sitecore.Configuration.Settings.GetSetting("DataFolder") + "/modules");
		/// <summary>
		/// Shared across all requests and users because it is static.
		/// </summary>
		private static DataTable m_directoryData = null;
		private static Util m_util = new Util();
		/// <summary>
		/// One static settings instance serves both the client and the extranet side.
		/// </summary>
		private static Settings m_settings = new Settings();
		/// <summary>
		/// Held by a login from the moment it reloads or fills the shared settings until it has read their User.
		/// </summary>
		public static readonly object LoginLock = new object();

		//Locations inside sitecore
		public const string locationClientSettings = "/sitecore/system/modules/ldap/LDAPclient";
		public const string locationExtranetSettings = "/sitecore/system/modules/ldap/LDAPextranet";
		public const string locationNewUser = "/sitecore/users";
		public const string locationNewRole = "/sitecore/roles";

		#endregion

		#region abstract method definitions

		/// <summary>
		/// Connect to the LDAP directory service.
		/// </summary>
		/// <param name="userName">The user name to login with e.g. domain\admin</param>
		/// <param name="password">The password to use</param>
		/// <param name="serverPath">The server path of the LDAP directory to connect to e.g. LDAP://DC=FOO,DC=DK</param>
		/// <param name="secure">Should specify if a secure connection should be used i.e. SSL</param>
		public abstract DirectoryEntry CreateConnection(string userName, string password, string serverPath, bool secure);

		/// <summary>
		/// Returns a DataTable based of the specified directory fields name-value collection i.e. the column names by which to return the schema.
		/// </summary>
		public abstract DataTable GetDirectoryData(DirectoryEntry connection, string filter, int sizeLimit, NameValueCollection directoryFields);

		public abstract LdapAuthentication LoginToClient(string userName, string password);

		public abstract LdapAuthentication LoginToExtranet(string userName, string password);

		public abstract bool AddUser(string userName, bool client);

		public abstract bool AddUser(DataRow dr, bool client);

		public abstract bool AddRole(DataRow dr, bool client);

		public abstract bool AddRoleToUser(Item user, Item role);

		public abstract bool AddFolder(bool isUser, string[] location, Database database);

		public abstract bool RemoveUser(string id, bool isClient);

		public abstract bool RemoveRole(string id, bool isClient);

		public abstract DataTable GetUsers(bool client);

		public abstract XMLGroups GetIncludedUsers(bool client);

		public abstract DataTable GetGroups(bool client);

		public abstract DataTable GetIncludedGroups(bool client);

		public abstract DataSet UpdateAddedUsers(bool isClient, bool updateMembership);

		public abstract XMLGroups UpdateAddedGroups(bool isClient);

		public abstract Item UpdateFields(Item itm, string section, DataRow dr, bool isUser);

		public abstract bool UserExist(string userName, bool isClient);

		#endregion
		
		#region Properties

		/// <summary>
		/// Folder holding ldapClientGroups.xml and ldapExtranetGroups.xml.
		/// </summary>
		public static string DataFolder {
			get { return m_dataFolder; }
		}

		/// <summary>
		/// Static state shared by every request; a change is seen by all threads.
		/// </summary>
		public static DataTable ldapDirectoryData {
			get { return m_directoryData; }
			set { m_directoryData = value; }
		}

		public static Settings ldapSettings {
			get { return m_settings; }
			set { m_settings = value; }
		}

		public static Util ldapUtil {
			get { return m_util; }
		}
		#endregion


	}
}
