namespace Sitecore.Modules.LDAP {
	using System.Security;
	using Sitecore.Configuration;
	using Sitecore.Data;
	using Sitecore.Data.Items;
	using Sitecore.SecurityModel;

	public class Util {
		public Util() { }

		#region "Convert"
		/// <summary>
		/// Converts the "1" and "True" strings to boolean true. All other values returns false.
		/// </summary>
		/// <param name="str">The string value to convert</param>
		/// <returns>A true or false depending on the string value to convert</returns>
		public bool ConvertToBoolean(string str) {
			// Only these three exact spellings count as true; "TRUE", " true" or null all return
			// false, so values read from settings must match one exactly.
			if (str == "1" || str == "True" || str == "true") {
				return true;
			} else {
				return false;
			}
		}

		/// <summary>
		/// Converts a true or false to "1" and "0".
		/// </summary>
		/// <param name="boolean">The bollean value to convert.</param>
		/// <returns>"1" or "0".</returns>
		public string ConvertToString(bool boolean) {
			if (boolean) {
				return "1";
			} else {
				return "0";
			}
		}
		#endregion

		#region "Domain"
		/// <summary>
		/// Client selects the "sitecore" domain and anything else the "extranet" domain, the same
		/// split used by ReturnDatabase and ReturnSettings.
		/// </summary>
		public Domain ReturnDomain(bool client) {
			Domain d = null;
			if (client) {
				d = Factory.GetDomain("sitecore");
			} else {
				d = Factory.GetDomain("extranet");
			}
			return d;
		}
		#endregion

		#region "Database"

		/// <summary>
		/// Returns the database for the security domain (the one in which users and roles need tobe stored)
		/// </summary>
		/// <param name="client">Is it the security client domain or extranet</param>
		/// <returns>The database in which to store users and roles</returns>
		public Database ReturnDatabase(bool client) {
			if (client) {
				return Factory.GetDatabase("security");
			} else {
				return Factory.GetDatabase("extranet");
			}
		}

		#endregion

		#region "Settings"

		/// <summary>
		/// Return the correct parts of the settings object
		/// </summary>
		/// <param name="client">Is it the security client domain or extranet</param>
		/// <returns>The part of the settings that reside</returns>
		public SettingsData ReturnSettings(bool client) {
			if (client) {
				return AbstractSecurity.ldapSettings.ClientSettings;
			} else {
				return AbstractSecurity.ldapSettings.ExtranetSettings;
			}
		}

		#endregion

		#region "LDAP Settings"
		/// <summary>
		/// Return a setting value stored in the settings tempate etc. LDAP Client and LDAP Extranet
		/// </summary>
		/// <param name="setting">The setting value to fetch</param>
		/// <param name="location">The locaiton of the settings item</param>
		/// <param name="database">Not used; the settings are always read from the master database</param>
		public string GetSetting(string setting, string location, string database) {
			// Any failure, such as a missing settings item or field, returns null, so callers must
			// treat null as "not configured".
			try {
				// The database argument is ignored and the settings are always read from master.
				Database db = Factory.GetDatabase("master");
				Item settings = db.Items[location];
				return settings.Fields[setting].Value;
			} catch (System.Exception) {
				return null;
			}
		}
		#endregion

	}
}
