using Sitecore.SecurityModel;
using Sitecore;
using Sitecore.Configuration;
using Sitecore.Modules.LDAP;
using Sitecore.Data;
using Sitecore.Data.Items;

namespace Sitecore.Modules.LDAP
{
    /// <summary>
    /// Sitecore domain that checks credentials against the directory first and uses the built-in
    /// login as a fallback.
    /// </summary>
    public class LDAPDomain : Domain
    {
        private string m_domainName;
        private string m_databaseName;

        #region Constructor
        public LDAPDomain(string domainName, string databaseName)
            : base(domainName, databaseName)
        {
            m_domainName = domainName;
            m_databaseName = databaseName;
        }
        #endregion

        #region Overriden methods from Domain class

        /// <summary>
        /// Login the user.
        /// 
        /// The user is validated against the LDAP first (client security for the
        /// "security" database, extranet security otherwise). If that succeeds,
        /// the matching Sitecore user is logged in; otherwise the standard
        /// Sitecore login is used.
        /// </summary>
        /// <param name="userName">Login name of the user</param>
        /// <param name="password">Password of the user</param>
        /// <returns>DomainAccessResult object</returns>
        #region CheckDomain
        public override DomainAccessResult Login(string userName, string password)
        {
            // One login at a time: each one replaces the shared settings, fills their User and reads it
            // back, so a concurrent login would otherwise read the other person's user.
            lock (AbstractSecurity.LoginLock)
            {
                // Settings are reloaded on every login, so changes to the content tree apply at once.
                // Logout later depends on this shared object.
                AbstractSecurity.ldapSettings = new Settings();

                // The "security" database means client security. Every other database uses the
                // extranet settings.
                if (Database.Name == "security")
                {
                    Security security = new Security();
                    LdapAuthentication ldapAuth = security.LoginToClient(userName, password);
                    // If directory authentication fails, the same credentials go to the standard
                    // Sitecore login. Local accounts keep working either way.
                    if(ldapAuth.result == false)
                        return base.Login(userName, password);

                    // On success, the login goes by the ID of the user that LoginToClient stored in
                    // the client settings. It does not use the typed name.
                    return base.Login(GetUser(AbstractSecurity.ldapSettings.ClientSettings.User.ID));
                }
                else
                {
               
                    Security security = new Security();
                    LdapAuthentication ldapAuth = security.LoginToExtranet(userName, password);
                    if (ldapAuth.result == false)
                        return base.Login(userName, password);
                    return base.Login(GetUser(AbstractSecurity.ldapSettings.ExtranetSettings.User.ID));
                
                }
            }
        }
        #endregion

        /// <summary>
        /// Logs out the user.
        /// 
        /// At first it is checked wether this is a live validation mode.
        /// If this is the case the user is removed from the security.
        /// 
        /// Next the standard logout is performed.
        /// </summary>
        /// <returns>DomainAccessResult object</returns>
        #region Logout
        public override DomainAccessResult Logout()
        {
            // This reads the static settings from the most recent Login or welcome-page load. If
            // neither has run, this throws.
            SettingsData clientSettings = AbstractSecurity.ldapSettings.ClientSettings;
            SettingsData extranetSettings = AbstractSecurity.ldapSettings.ExtranetSettings;

            // Users are removed only in live validation mode, only when someone is logged in, and
            // only for items marked Fromldap = "1". Local accounts are never deleted here.
            if (clientSettings.IsLiveValidation && CurrentUser != null)
            {
                // The client settings apply only to the "sitecore" domain. The extranet settings
                // below apply only to "extranet".
                if (Name == "sitecore")
                {
                    Item userItem = this.Database.Items[CurrentUser.ID];
                    if (userItem != null)
                    {
                        if (userItem.Fields["Fromldap"] != null)
                        {
                            // The item is deleted before base.Logout runs, while CurrentUser still
                            // identifies it. Live-validated users are created again on their next
                            // login.
                            if (userItem.Fields["Fromldap"].Value == "1")
                                userItem.Delete();
                        }
                    }
                }
            }

            if (extranetSettings.IsLiveValidation && CurrentUser != null)
            {
                if (Name == "extranet")
                {
                    Item userItem = this.Database.Items[CurrentUser.ID];
                    if (userItem != null)
                    {
                        if (userItem.Fields["Fromldap"] != null)
                        {
                            if (userItem.Fields["Fromldap"].Value == "1")
                                userItem.Delete();
                        }
                    }
                }
            }
            return base.Logout();
        }
        #endregion


        #endregion
    }
}
