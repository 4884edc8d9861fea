/*
 * Logs a user into the Sitecore extranet domain by account name alone, once a directory lookup
 * through the configured service account accepts that name; a null or empty name or a failed
 * lookup returns the initial failure result.
 */
using Sitecore;
using Sitecore.Configuration;
using Sitecore.SecurityModel;
using System.DirectoryServices;

namespace Sitecore.Modules.LDAP
{
	public class ExtranetDirectLogin
	{
        public ExtranetDirectLogin() { }

		public DomainAccessResult Login(string sUser)
		{
			DomainAccessResult result = new DomainAccessResult(false, "Could not get usercredentials");
			
			if (((sUser != null) && (sUser != "")))
			{
				BaseSecurity oSecurity = new BaseSecurity();
				
				// One login at a time: the shared settings' User is filled by LoginUser and read below.
				lock (AbstractSecurity.LoginLock)
				{
					// Get creditials 
					SettingsData sd = AbstractSecurity.ldapSettings.ExtranetSettings;
                    // Binds with the configured account, not the user's password.
                    DirectoryEntry connection = oSecurity.CreateConnection(sd.Username, sd.Password, sd.Server, sd.Secure);
				
					// Login to directory
					LdapAuthentication authResult = oSecurity.LoginUser(sUser, connection, false);
					if (connection != null)
						connection.Close();
				
					if ((authResult.result))
					{
						Domain domain = new LDAPDomain("extranet", "extranet");
						// The user is looked up by the ID of the directory match.
						UserItem user = domain.GetUser(sd.User.ID);
						result = domain.Login(user);
					}
				}
			}
			
			return result;
		}
	}
}
