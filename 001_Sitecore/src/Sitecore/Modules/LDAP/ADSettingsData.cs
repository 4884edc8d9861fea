using System.Collections;
using System.Data;
using System.DirectoryServices;

namespace Sitecore.Modules.LDAP
{
	/// <summary>
	/// Summary description for ADSettingsData.
	/// </summary>
	public class ADSettingsData
	{
		/// <summary>
		/// Both stores are static, so every instance and request shares one table and one
		/// hashtable, and the setters replace them for all callers.
		/// </summary>
		private static DataTable colADUsers = new DataTable();
		private static Hashtable colADGroups = new Hashtable();

		/// <summary>
		/// Initializes a new instance of the <see cref="ADSettingsData"/> class.
		/// </summary>
		public ADSettingsData()
		{
		}

		/// <summary>
		/// Gets or sets the AD groups.
		/// </summary>
		/// <value>The AD groups.</value>
		public static Hashtable ADGroups
		{
			get{ return colADGroups; }
			set{ colADGroups = value; }
		}

		/// <summary>
		/// Gets or sets the AD users.
		/// </summary>
		/// <value>The AD users.</value>
		public static DataTable ADUsers
		{
			get{ return colADUsers; }
			set{ colADUsers=value; }
		}
	}
}
