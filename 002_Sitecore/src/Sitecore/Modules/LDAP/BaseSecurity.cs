/*
 * Authenticates logins against an LDAP directory and mirrors directory users and groups into user
 * and role items of a content database, for a client side and an extranet side chosen by an
 * isClient flag. A login first binds with the user's own credentials in ValidateUser. LoginUser
 * then reads the user's directory record over that bound entry, builds a membership string,
 * creates or looks up the user item, rewrites its roles through UpdateUserMembership and, if a
 * role results, stores the user in the client context. Group rows become roles through AddRole and
 * its helpers, which can follow nested groups and add members; users replicated at login are
 * recorded in an XML file under the data folder and groups in an XMLGroups store, which
 * UpdateAddedUsers and UpdateAddedGroups later reconcile with the directory. The settings objects
 * and the conn, domain and cache fields are shared state, and several methods read domain or
 * sd.User as an earlier call left them, so the order of calls matters.
 */
using System;
using System.DirectoryServices;
using System.Collections.Specialized;
using System.Data;
using System.Web;
using System.Security.Principal;
using System.IO;
using System.Collections;
using Sitecore.SecurityModel;
using Sitecore.Data;
using Sitecore.Data.Items;
using System.Web.Mail;
using System.Collections.Generic;
using System.Text;
using System.Xml;
namespace Sitecore.Modules.LDAP
{
    public class BaseSecurity
    {
        /// <summary>
        /// DataTable.Select expression, not an LDAP filter: it matches rows of a group table by the
        /// ldapGroupAccount column, so callers double any single quote in the name before
        /// formatting it in, e.g. O'Neil becomes ldapGroupAccount='O''Neil'.
        /// </summary>
        private const string filterToFindGroup = "ldapGroupAccount='{0}'";

        #region members

        /// <summary>
        /// Directory entry opened by CommonDomainLogin, GetUsers or GetGroups and closed in their
        /// finally blocks, so it holds a usable connection only while one of those calls runs.
        /// </summary>
        private DirectoryEntry conn;
        /// <summary>
        /// Set from ReturnDomain by LoginUser, both AddUser overloads, AddRole, AddRoleToDomain and
        /// the two UpdateAdded methods; IsUserCanLoginByGroups and AddRolesForNestedGroups read it
        /// without setting it, so they rely on an earlier call having set it for the same side.
        /// </summary>
        private Domain domain;

        /// <summary>
        /// Settings
        /// </summary>
        private Settings m_settings = AbstractSecurity.ldapSettings;

        /// <summary>
        /// Directory user cache
        /// </summary>
        private DataTable m_users;

        /// <summary>
        /// Directory group cache
        /// </summary>
        private DataTable m_groups;

        /// <summary>
        /// Current dataset
        /// </summary>
        private DataSet m_ds;
        #endregion

		public BaseSecurity()
		{
		}

        /// <summary>
        /// Create a connection to the specified directory server
        /// </summary>
        public virtual DirectoryEntry CreateConnection(string userName, string password, string serverPath, bool secure)
        {
            // Reading Name makes the entry bind to the server with the given credentials; a wrong
            // password, an unreachable server or a bad path throws, and the catch turns any of
            // these into a null result, which callers treat as a failed validation.
            try
            {
                DirectoryEntry connection = new DirectoryEntry();
                connection.Path = serverPath;
                connection.Username = userName;
                connection.Password = password;
                // The flag only picks the bind type: false gives AuthenticationTypes.None and true
                // gives AuthenticationTypes.Secure, with the same user name and password in both
                // cases.
                if (!secure)
                    connection.AuthenticationType = AuthenticationTypes.None;
                else
                    connection.AuthenticationType = AuthenticationTypes.Secure;

                // force connect
                string tmp = connection.Name;
                // The entry is returned still open; the callers in this class close it when done,
                // either directly or in a finally block.
                return connection;
            }
            catch (Exception ex)
            {
                return null;
            }
        }

        /// <summary>
        /// Get data from the LDAP server
        /// </summary>
        public virtual DataTable GetDirectoryData(DirectoryEntry connection, string filter, int sizeLimit, NameValueCollection directoryFields)
        {
            try
            {
                // A null connection, such as one from a failed CreateConnection, skips the search
                // and yields null at the end of this block, the same result as a failed search.
                if (connection != null)
                {
                    // search within connection (LDAP path etc)
                    DirectorySearcher searcher = new DirectorySearcher();
                    SearchResultCollection resCol = null;
                    // The search starts at the entry's Path, so the configured server path also
                    // fixes the part of the directory that is searched.
                    searcher.SearchRoot = connection;

                    // limit?
                    if (sizeLimit != 0)
                        searcher.SizeLimit = sizeLimit;

                    // filter?
                    if (filter != string.Empty)
                        searcher.Filter = filter;

                    // get fields
                    DataTable resultTable = new DataTable();
                    // directoryFields maps a result column name (the key) to a directory attribute
                    // name (the value): each non-empty key becomes a column and its attribute is
                    // requested, so a pair with key ldapMembership and value memberOf yields a
                    // column ldapMembership filled from memberOf.
                    foreach (string s in directoryFields)
                    {
                        if (s != string.Empty)
                        {
                            searcher.PropertiesToLoad.Add(directoryFields[s]);
                            resultTable.Columns.Add(s);
                        }
                    }

                    // ok, search
                    try
                    {
                        // A throwing search is reported as null, while a search that simply
                        // matches nothing gives an empty table; UpdateAddedUsers and
                        // UpdateAddedGroups rely on that difference to tell a failed search from
                        // an absent entry.
                        resCol = searcher.FindAll();
                    }
                    catch
                    {
                        // no rows
                        return null;
                    }
                    // return null for not getting enough users.
                    if (sizeLimit != 0 && sizeLimit < resCol.Count)
                    {
                        // A result count above a non-zero sizeLimit gives null, not the first
                        // sizeLimit rows.
                        resCol.Dispose();
                        return null;
                    }

                    foreach (SearchResult res in resCol)
                    {
                        DataRow row = resultTable.NewRow();

                        // directory data
                        foreach (string s in directoryFields)
                        {
                            ResultPropertyValueCollection values = res.Properties[directoryFields[s]];

                            // Each cell starts as an empty string, so an attribute the entry lacks
                            // reads back as "" rather than DBNull, which the ToString and Length
                            // checks elsewhere in the class rely on.
                            row[s] = string.Empty;
                            if (values != null)
                            {
                                System.Collections.IEnumerator enumerator = values.GetEnumerator();
                                if (enumerator != null)
                                {
                                    while (enumerator.MoveNext())
                                    {
                                        // Binary values such as a SID become comma-led decimal
                                        // octets: bytes 1, 5, 0 give ",1,5,0", the form
                                        // GetPrimaryGroupName splits on commas, where TryParse
                                        // drops the empty first part.
                                        if (enumerator.Current is byte[])
                                        {
                                            byte[] bytes = ((byte[])enumerator.Current);

                                            foreach (byte octet in bytes)
                                            {
                                                row[s] += "," + octet.ToString();
                                            }
                                        }
                                        else
                                        {
                                            row[s] += enumerator.Current.ToString();
                                        }
                                    }
                                }
                            }
                        }
                        resultTable.Rows.Add(row);
                    }
                    // The result collection is disposed on both the size-limit path and here, once
                    // its rows have been copied into the table.
                    resCol.Dispose();
                    return resultTable;
                }
                return null;
            }
            catch (Exception ex)
            {
                // Any other failure, such as a bad filter or an unreachable server, also yields
                // null.
                return null;
            }
        }

        /// <summary>
        /// Login from a client
        /// </summary>
        public virtual LdapAuthentication LoginToClient(string userName, string password)
        {
            // Client logins pass isClient true; the methods reached from here use that flag to
            // pick the client side's settings, domain and database.
            return CommonDomainLogin(userName, password, AbstractSecurity.ldapSettings.ClientSettings, true);
        }

        /// <summary>
        /// Login from extranet
        /// </summary>
        public virtual LdapAuthentication LoginToExtranet(string userName, string password)
        {
            // Extranet counterpart of LoginToClient, passing isClient false.
            return CommonDomainLogin(userName, password, AbstractSecurity.ldapSettings.ExtranetSettings, false);
        }

        /// <summary>
        /// The entry from ValidateUser is bound with the user's own credentials and is reused for
        /// LoginUser's directory search, so that search runs with the user's rights; it is kept in
        /// the conn field and closed in the finally block once LoginUser has finished.
        /// </summary>
        private LdapAuthentication CommonDomainLogin(string userName, string password, SettingsData settingsData, bool isClient)
        {
            try
            {
                conn = ValidateUser(userName, password, isClient);
                if (conn != null)
                {
                    return LoginUser(userName, conn, isClient);
                }
                else
                    return new LdapAuthentication(false, "Could not validate the user!");
            }
            catch (Exception ex)
            {
                // An exception from either step comes back as a failed result whose message is the
                // full exception text.
                return new LdapAuthentication(false, ex.ToString());
            }
            finally
            {
                if (conn != null)
                    conn.Close();
            }
        }

        private string LoginLiveValidation(bool isClient)
        {
            SettingsData settingsData = AbstractSecurity.ldapUtil.ReturnSettings(isClient);
            return null;
        }

        /// <summary>
        /// Validate users with WIN and Novel eDIR both allowed automatically
        /// in XML configuration file.
        /// </summary>
        private DirectoryEntry ValidateUser(string userName, string password, bool isClient)
        {
            try
            {
                // With an empty password the bind below is an anonymous (unauthenticated) one, which
                // the directory accepts: an empty password never validates a user.
                if (string.IsNullOrEmpty(password))
                    return null;

                SettingsData sd = AbstractSecurity.ldapUtil.ReturnSettings(isClient);
                #region eDir processors

                // Only when the directory type is exactly "Novell eDir" and a NovellEntry
                // attribute is configured is the typed name replaced, by one taken from the user's
                // NovellEntry value, found through a search under the service account's
                // credentials.
                if (sd.Directory == "Novell eDir" && sd.NovellEntry != "")
                {
                    DirectoryEntry searchConnection = CreateConnection(sd.Username, sd.Password, sd.Server, sd.Secure);

                    // Set, not Add: the settings outlive this login, and Add would join the next
                    // login's attribute name to this one.
                    sd.DirectoryFields.Set("NovellEntry", sd.NovellEntry);
                    // The configured user filter carries a $user placeholder, replaced by the
                    // escaped login name so characters such as * or ( cannot widen the filter.
                    string userFilter = sd.GetDirectoryUser.Replace("$user", EscapeLdapFilterValue(userName));
                    // The side's general users filter and the per-user filter are ANDed, e.g.
                    // (&(objectClass=user)(uid=x)) for those two parts.
                    string filter = "(&" + sd.GetDirectoryUsers + userFilter + ")";

                    DataTable res = GetDirectoryData(searchConnection, filter, sd.SizeLimit, sd.DirectoryFields);
                    if (searchConnection != null)
                        searchConnection.Close();
                    // The first row's NovellEntry value is split on '/', and its last segment
                    // becomes the bind name, so a value a/b/c gives c.
                    string novellEntry = res.Rows[0]["NovellEntry"].ToString();
                    string[] novellStr = novellEntry.Split('/');
                    userName = novellStr[novellStr.Length - 1];
                }
                #endregion
                // The main check: a bind with the typed or mapped name and the password at the
                // configured server path; CreateConnection gives null if the directory rejects it.
                DirectoryEntry entry = CreateConnection(userName, password, sd.Server, sd.Secure);

                // validate using local AD account
                if (entry == null)
                {
                    // When the direct bind fails, the account is looked up by SAMAccountName
                    // instead, and a match is bound at its own path with the same name and
                    // password, so a plain account name can still validate.
                    DirectorySearcher searcher = new DirectorySearcher(sd.Server);
                    searcher.Filter = "(SAMAccountName=" + EscapeLdapFilterValue(userName) + ")";
                    searcher.PropertiesToLoad.Add("cn");
                    SearchResult searchResult = searcher.FindOne();
                    if (searchResult != null)
                    {
                        entry = new DirectoryEntry(searchResult.Path, userName, password, sd.Secure ? AuthenticationTypes.Secure : AuthenticationTypes.None);
                        // Reading NativeObject forces this second bind; a wrong password throws
                        // here and the catch returns null.
                        object nativeObject = entry.NativeObject;
                    }
                }
                
                // Null when neither bind succeeded; a non-null entry is open and CommonDomainLogin
                // closes it.
                return entry;
            }
            catch (Exception ex)
            {
                return null;
            }
        }

        /// <summary>
        /// Escape a value for use inside an LDAP search filter
        /// </summary>
        private static string EscapeLdapFilterValue(string value)
        {
            // A null value passes through unchanged.
            if (value == null)
                return value;

            StringBuilder sb = new StringBuilder();
            // Each filter metacharacter becomes a backslash and its two-digit hex code while other
            // characters are copied, e.g. a*(b) becomes a\2a\28b\29, so the value matches
            // literally inside a filter.
            foreach (char ch in value)
            {
                switch (ch)
                {
                    case '\\':
                        sb.Append("\\5c");
                        break;
                    case '*':
                        sb.Append("\\2a");
                        break;
                    case '(':
                        sb.Append("\\28");
                        break;
                    case ')':
                        sb.Append("\\29");
                        break;
                    case '\0':
                        sb.Append("\\00");
                        break;
                    default:
                        sb.Append(ch);
                        break;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Log in a user to the system
        /// </summary>
        public LdapAuthentication LoginUser(string userName, DirectoryEntry conn, bool isClient)
        {
            // The result starts as a failure and turns true only after a group check passes.
            LdapAuthentication logAuth = new LdapAuthentication(false, "Could not validate this user!");
            SettingsData sd = AbstractSecurity.ldapUtil.ReturnSettings(isClient);
            // sd.User is cleared before any branch may set it, since the checks below take any
            // non-null value as the user found for this login.
            sd.User = null;

            // The $user placeholder is replaced after the two filters are joined; the search runs
            // over the user-bound entry passed in.
            string filter = "(&" + sd.GetDirectoryUsers + sd.GetDirectoryUser + ")";
            filter = filter.Replace("$user", EscapeLdapFilterValue(userName));
            DataTable res = GetDirectoryData(conn, filter, sd.SizeLimit, sd.DirectoryFields);

            if (res != null && res.Rows.Count > 0)
            {
                // ldapPrimaryGroup and ldapObjectSid must be configured as result columns: a
                // missing column throws, which CommonDomainLogin turns into a failed login
                // carrying the exception text.
                string primaryGroup = GetPrimaryGroupName(res.Rows[0]["ldapPrimaryGroup"], res.Rows[0]["ldapObjectSid"].ToString(), sd);

                string memberOf = res.Rows[0]["ldapMembership"].ToString();
                if (!string.IsNullOrEmpty(primaryGroup) && !string.IsNullOrEmpty(memberOf))
                {
                    // The primary group's distinguished name is joined as one extra ",DC=" part,
                    // e.g. "CN=A,DC=x" plus "CN=Users,DC=x" gives "CN=A,DC=x,DC=CN=Users,DC=x";
                    // after the split on commas, UpdateUserMembership keeps the text after the
                    // last '=' of "DC=CN=Users", which is "Users". It is added only when the user
                    // has other memberships too.
                    memberOf = memberOf + ",DC=" + primaryGroup;
                }
                // Single quotes in group names are doubled before the string reaches
                // IsUserCanLoginByGroups.
                memberOf = memberOf.Replace("'", "''");
                // Users are provisioned only on a unique match; with several rows sd.User stays
                // null after the reset above, so the login reports the user as not found.
                if (res.Rows.Count == 1)
                {
                    // domain is set here for IsUserCanLoginByGroups, which reads the field rather
                    // than looking it up.
                    domain = AbstractSecurity.ldapUtil.ReturnDomain(isClient);

                    #region Live Validation
                    // If live validation, then just insert the needed items.
                    if (sd.IsLiveValidation)
                    {
                        // Live validation makes a fresh user item under /sitecore/users/temporary
                        // on each login, replacing any item of that name there, and the branch
                        // further down deletes it again when the user's groups give no role.
                        sd.User = AddUser(userName, isClient, "/temporary", res.Rows[0]);
                    }
                    #endregion

                    #region Ldap integration with replicated users
                    // Mixed mode keeps a persistent user item, listed with its item ID in the
                    // side's users XML file.
                    if (sd.IsMixed)
                    {
                        DataTable validUsers = GetIncludedUsers(isClient);
                        // no users XML yet: this user starts it
                        if (validUsers == null)
                            validUsers = AbstractSecurity.ldapSettings.Initialize_dtUsers;
                        ID user = GetIncludedUser(userName, isClient, validUsers);
                        if (user != ID.Null)
                            sd.User = domain.GetUser(user);

                        // Not listed yet, or no user for the listed ID: the item is created in the
                        // folder named by InsertUserLocation, split on '/' into path parts under
                        // /sitecore/users.
                        if (sd.User == null)
                        {
                            Item userFolder = AddFolder(true, sd.InsertUserLocation.Split('/'), isClient, domain.Database);
                            // loginTry true makes AddUser return a user that got no roles without
                            // recording or mailing it, so it can be deleted at once below.
                            sd.User = AddUser(res.Rows[0], isClient, userFolder, true);

                            // if no roles, then delete user.
                            if (!IsUserCanLoginByGroups(memberOf, isClient))
                            {
                                // The item is deleted so a user whose groups map to no role leaves
                                // nothing behind.
                                Item itm = domain.Database.Items[sd.User.ID];
                                itm.Delete();
                                sd.User = null;
                            }
                            else
                            {
                                // save the user
                                string xmlPath = AbstractSecurity.DataFolder;

                                if (isClient)
                                    xmlPath = xmlPath + "/ldapClientUsers.xml";
                                else
                                    xmlPath = xmlPath + "/ldapExtranetUsers.xml";

                                // The user's directory row is added to validUsers together with
                                // the new item's ID, and the table is then written out as a data
                                // set named Users holding one table named AddedUser, the shape
                                // GetIncludedUsers reads back as its first table.
                                AbstractSecurity.ldapSettings.Add_drUser(validUsers, res.Rows[0], sd.User.ID.ToString());

                                validUsers.TableName = "AddedUser";
                                DataSet usersSet = new DataSet("Users");
                                usersSet.Tables.Add(validUsers.Copy());
                                // Writing replaces the whole file for this side.
                                usersSet.WriteXml(xmlPath);

                                if (IsUserCanLoginByGroups(memberOf, isClient))
                                    logAuth.result = true;
                            }
                        }
                    }
                    #endregion
                }

                // Reached both by users created above and by users found by ID or by live
                // validation; the group check rewrites the item's roles from the current directory
                // membership on every login.
                if (sd.User != null)
                {
                    // if active directory member ship, then login.
                    if (IsUserCanLoginByGroups(memberOf, isClient))
                        logAuth.result = true;
                    else
                    {
                        // Under live validation the temporary item is removed when no role
                        // results, so a refused login leaves no user behind; a mixed-mode user
                        // found by ID keeps its item.
                        if (sd.IsLiveValidation)
                        {
                            // Delete item.
                            Item itm = domain.Database.Items[sd.User.ID];
                            if (itm != null)
                                itm.Delete();
                            sd.User = null;
                        }
                    }
                }
                else
                {
                    logAuth.result = false;
                    logAuth.msg = "Could not find the user!";
                }

                // Only a found user whose group check passed is stored in the client context.
                if (sd.User != null && logAuth.result)
                {
                    SetCurrentUser(sd.User, isClient);
                    logAuth.result = true;
                }

                return logAuth;
            }
            else
            {
                logAuth.result = false;
                logAuth.msg = "Could not find the user!";
                return logAuth;
            }
        }


        /// <summary>
        /// Stores the user item in the client context under the key from GetUserKey.
        /// </summary>
        private void SetCurrentUser(UserItem user, bool isClient)
        {
            string key = GetUserKey(isClient);
            Sitecore.Configuration.ClientContext.SetValue(key, user, user.ID.ToString());
        }
        /// <summary>
        /// The key is "SC_USR_" plus the domain name, e.g. a domain named extranet gives
        /// SC_USR_extranet, so the two sides keep separate entries as long as their domain names
        /// differ.
        /// </summary>
        private string GetUserKey(bool isClient)
        {
            Domain d = AbstractSecurity.ldapUtil.ReturnDomain(isClient);
            return "SC_USR_" + d.Name;
        }


        /// <summary>
        /// Decides login by roles rather than by raw groups: it rewrites the user item's roles from
        /// the comma-split memberships and allows login when the roles field is then non-empty.
        /// Requires sd.User to be set and the domain field to point at the same side. Because
        /// UpdateUserMembership keeps manual roles, a user with such a role passes even when no
        /// directory group maps to a role.
        /// </summary>
        public bool IsUserCanLoginByGroups(string memberof, bool isClient)
        {
            SettingsData sd = AbstractSecurity.ldapUtil.ReturnSettings(isClient);
            // An empty membership string refuses the login without touching the user item.
            if (memberof.Length <= 0)
            {
                return false; // no groups
            }
            else
            {
                Database db = AbstractSecurity.ldapUtil.ReturnDatabase(isClient);
                // The item is read from the side's database by the ID of sd.User.
                Item userItem = db.Items[sd.User.ID];

                string[] memberships = memberof.Split(',');

                XMLGroups groups = new XMLGroups(isClient);
                userItem = UpdateUserMembership(userItem, memberships, groups, db);
                // check if this user can login by the sitecore groups XML

                if (userItem.Fields["roles"].Value == string.Empty)
                {
                    return false;
                }
                else
                {
                    // sd.User is reloaded so it carries the roles just written.
                    sd.User = domain.GetUser(userItem.ID);
                    return true;
                }
            }
        }
        
        /// <summary>
        /// Builds a user item at a folder path under /sitecore/users, replacing any item already at
        /// that path and name, fills its Data-section fields from dr and resets its password;
        /// returns null if the folder cannot be made, the name is invalid or any step throws.
        /// </summary>
        public virtual UserItem AddUser(string userName, bool isClient, string location, DataRow dr)
        {
            domain = AbstractSecurity.ldapUtil.ReturnDomain(isClient);
            Database db = domain.Database;

            // location is appended as given, so "/temporary" gives /sitecore/users/temporary.
            Item folder = db.Items["/sitecore/users" + location];

            if (folder == null)
                folder = AddFolder(true, location.Split('/'), isClient, domain.Database);

            if (folder == null || !ValidName(userName))
                return null;

            try
            {
                TemplateItem template = db.Templates[TemplateIDs.User];
                // An item of the same name at that path is deleted first, so each call yields a
                // new item with a new ID.
                Item delItem = db.Items["/sitecore/users" + location + "/" + userName];
                if (delItem != null)
                    delItem.Delete();

                Item child = folder.Add(userName, template);


                if (dr != null)
                {
                    child = UpdateFields(child, template.Fields, "Data", dr, true);
                }
                else
                {
                    child = UpdateFields(child, template.Fields, "Data", null, true);
                }

                UserItem sitecoreUser = domain.GetUser(child.ID);
                // The reset password is not returned or mailed by this overload.
                sitecoreUser.ResetPassword();

                return sitecoreUser;
            }
            catch (Exception ex)
            {
                return null;
            }
        }

        /// <summary>
        /// Add a new user to the system
        /// </summary>
        public virtual UserItem AddUser(DataRow drUser, bool isClient, Item userFolder, bool loginTry)
        {
            // Settings are picked directly from ldapSettings here rather than through
            // ReturnSettings; they are used only for the mail decision below.
            SettingsData sd;
            if (isClient)
                sd = AbstractSecurity.ldapSettings.ClientSettings;
            else
                sd = AbstractSecurity.ldapSettings.ExtranetSettings;

            // The ldapUseraccount column gives the item name, so it must be a configured result
            // column and a valid item name.
            string username = drUser["ldapUseraccount"].ToString();

            if (!ValidName(username))
                return null;

            domain = AbstractSecurity.ldapUtil.ReturnDomain(isClient);
            Database db = domain.Database;

            // A null folder falls back to /sitecore/users.
            if (userFolder == null)
                userFolder = db.Items["/sitecore/users"];

            try
            {
                // Check if the user already exists
                UserItem user = domain.GetUser(username);
                if (user == null)
                {
                    TemplateItem template = db.Templates[TemplateIDs.User];
                    Item userItm = userFolder.Add(drUser["ldapUseraccount"].ToString(), template);
                    userItm = UpdateFields(userItm, template.Fields, "Data", drUser, true);

                    XMLGroups groups = new XMLGroups(isClient);
                    string[] memberOf = drUser["ldapMembership"].ToString().Split(',');
                    // The roles field is written from ldapMembership split on commas;
                    // UpdateUserMembership trims each part and maps the text after its last '='.
                    userItm = UpdateUserMembership(userItm, memberOf, groups, domain.Database);

                    user = domain.GetUser(userItm.ID);

                    // With loginTry, a user that ended with no role is returned before it is
                    // recorded in IncludedUsers and before any password is set or mailed.
                    if (loginTry && user.Roles.RoleIDs.Length == 0)
                        return user;

                    m_settings.Add_drUser(m_settings.IncludedUsers, drUser, userItm.ID.ToString());

                    // ResetPassword gives the new password, used only for the mail below.
                    string password = user.ResetPassword();

                    // A mail goes out only when SendMail is on and the side runs replication or
                    // mixed mode; the address is the row's Email column, and sendMail falls back
                    // to the administrator address when it is empty.
                    if (sd.SendMail && (sd.IsReplication | sd.IsMixed))
                        sendMail(drUser["Email"].ToString(), drUser["ldapUseraccount"].ToString(), password, sd);

                    return user;
                }
                return null;
            }
            catch (Exception ex)
            {
                return null;
            }
        }

        /// <summary>
        /// Add role to user
        /// </summary>
        public virtual bool AddRoleToUser(Sitecore.Data.Items.Item user, Sitecore.Data.Items.Item role)
        {
            try
            {
                // The roles field is a '|'-separated list of role IDs; the new ID is appended with
                // a separator only when the list is not empty, e.g. "{A}" plus role {B} gives
                // "{A}|{B}". An ID already present is appended again.
                string roles = user.Fields["roles"].Value;

                if (!string.IsNullOrEmpty(roles))
                    roles += "|";

                roles += role.ID;

                user.BeginEdit();
                user.Fields["roles"].Value = roles;
                user.EndEdit();

                return true;
            }
            catch (Exception ex)
            {
                return false;
            }
        }


        /// <summary>
        /// Create a Sitecore role
        /// </summary>
        public virtual RoleItem AddRole(SettingsData sd,
            DataRow drRole,
            bool isClient,
            Item roleFolder,
            bool addMembers,
            Item userFolder,
            bool processNestedGroups)
        {
            // The role name comes from the ldapGroupaccount column and must be a valid item name.
            string rolename = drRole["ldapGroupaccount"].ToString();

            if (!ValidName(rolename))
                return null;

            domain = AbstractSecurity.ldapUtil.ReturnDomain(isClient);
            Database db = domain.Database;

            if (roleFolder == null)
                roleFolder = db.Items["/sitecore/roles"];

            try
            {
                // AddRoleToDomain does the create-or-update; it gives null for a role of that name
                // that lives in another folder, and then nothing is recorded.
                RoleItem newRole = AddRoleToDomain(sd, drRole, isClient, roleFolder, addMembers, userFolder);

                if (newRole != null)
                {
                    // save in output
                    m_settings.Add_drGroup(m_settings.XmlGroups, drRole, newRole.ID.ToString(), processNestedGroups);

                    if (processNestedGroups)
                    {
                        // Nested groups are resolved after the parent role exists, because their
                        // records name the parent role.
                        AddRolesForNestedGroups(drRole, isClient, roleFolder, newRole, sd, addMembers, userFolder);
                    }
                }

                return newRole;
            }
            catch (Exception ex)
            {
                return null;
            }
        }

        /// <summary>
        /// Reads all groups of the side afresh, collects every group reachable from this role's
        /// group through member lists, and for each ensures a role in the same folder, records it
        /// in XmlGroups under the parent role and, when asked, adds its members. Depends on the
        /// domain field set by AddRole.
        /// </summary>
        private void AddRolesForNestedGroups(DataRow drRole, bool isClient, Item roleFolder, RoleItem newRole, SettingsData sd, bool addMembers, Item userFolder)
        {
            List<string> nestedGroups = new List<string>();
            // An empty filter makes GetGroups use the side's general group filter, so the whole
            // group table is available for the walk.
            DataTable groups = GetGroups(isClient, string.Empty);

            BuildNestedGroupList(newRole.Name, groups, nestedGroups);

            foreach (string grp in nestedGroups)
            {
                // The nested group's row is taken from the same table, first match, with quotes
                // doubled for the select expression.
                string filter = string.Format("ldapGroupaccount='{0}'", grp.Replace("'", "''"));
                DataRow drNested = groups.Select(filter)[0];

                // An existing role is reused as it is; a missing one is created by
                // AddRoleToDomain, which also adds members when addMembers is set.
                RoleItem nestedRoleItem = domain.GetRole(grp);
                if (nestedRoleItem == null)
                {
                    // Create the role
                    nestedRoleItem = AddRoleToDomain(sd,
                        drNested,
                        isClient,
                        roleFolder,
                        addMembers,
                        userFolder);

                }
                // Add the roles to the parents directory
                m_settings.XmlGroups.AddNestedGroup(nestedRoleItem.Name, drNested["ldapGroupfield"].ToString(), nestedRoleItem.ID.ToString(), newRole.Name);

                // Members are added for each nested group, whether its role was new or existing;
                // users that already exist are skipped by AddUser.
                if (addMembers)
                {
                    AddRoleMemberships(drNested, isClient, sd, userFolder);
                }
            }
        }

        /// <summary>
        /// Creates a role item in roleFolder or reuses an existing role of the same name that sits
        /// directly in that folder, refreshes its Data-section fields from the group row,
        /// optionally adds members, and returns the role as read back from the domain. A same-named
        /// role elsewhere is not changed and gives null.
        /// </summary>
        private RoleItem AddRoleToDomain(SettingsData sd,
            DataRow drRole,
            bool isClient,
            Item roleFolder,
            bool addMembers,
            Item userFolder)
        {

            string rolename = drRole["ldapGroupaccount"].ToString();
            if (!ValidName(rolename))
                return null;

            domain = AbstractSecurity.ldapUtil.ReturnDomain(isClient);
            Database db = domain.Database;

            if (roleFolder == null)
                roleFolder = db.Items["/sitecore/roles"];

            try
            {

                Item newRoleItem = null;

                // Check if the role already exists
                RoleItem existingRole = domain.GetRole(rolename);

                if (existingRole != null && roleFolder != null && existingRole.InnerItem.Parent.ID != roleFolder.ID)
                {
                    // don't want to touch this role
                    return null;
                }

                TemplateItem template = db.Templates[TemplateIDs.Role];

                if (existingRole == null)
                {
                    newRoleItem = roleFolder.Add(rolename, template);
                }
                else
                {
                    newRoleItem = existingRole.InnerItem;
                }

                // isUser false makes the Directoryname field come from ldapGroupfield.
                newRoleItem = UpdateFields(newRoleItem, template.Fields, "Data", drRole, false);

                // The role is read back from the domain by name to return a RoleItem for the
                // updated item.
                existingRole = domain.GetRole(newRoleItem.Name);

                if (addMembers)
                {
                    AddRoleMemberships(drRole, isClient, sd, userFolder);
                }

                return existingRole;
            }
            catch (Exception ex)
            {
                return null;
            }
        }



        /// <summary>
        /// Splits the group's ldapMembers on unescaped commas and, for each non-empty member,
        /// searches the side's users with the full-name filter; only a member that matches exactly
        /// one user is created through AddUser with loginTry false, so it is recorded and may be
        /// mailed even without a role. A failure for one member does not stop the others.
        /// </summary>
        private void AddRoleMemberships(DataRow drRole, bool isClient, SettingsData sd, Item userFolder)
        {
            string[] users = SplitUsersString(drRole["ldapMembers"].ToString());

            foreach (string s in users)
            {
                if (s != "")
                {
                    // GetDirectoryFullname carries the $user placeholder, replaced by the escaped
                    // member name.
                    string userFilter = sd.GetDirectoryFullname.Replace("$user", EscapeLdapFilterValue(s));

                    string filter = "(&" + sd.GetDirectoryUsers + userFilter + ")";
                    // GetUsers replaces the m_users cache and rewrites the row's ldapMembership
                    // into short names, the form AddUser then maps to roles.
                    DataTable searchResult = GetUsers(isClient, filter);
                    if (searchResult.Rows.Count == 1)
                    {
                        try
                        {
                            AddUser(searchResult.Rows[0], isClient, userFolder, false);
                        }
                        catch (Exception ex)
                        {
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Create a Sitecore folder if needed
        /// </summary>
        /// <param name="isUser">Is the folder created in users area</param>
        /// <param name="location">Location of folder</param>
        /// <param name="isClient">Client or extranet </param>
        public virtual Item AddFolder(bool isUser, string[] location, bool isClient, Database db)
		{
			// Walks down from /sitecore/users or /sitecore/roles, reusing existing folders and
			// adding missing ones, e.g. parts "", "a", "b" give /sitecore/users/a/b. Empty parts
			// are skipped; an invalid part returns null, leaving any folders made before it in
			// place.
			Item folder;
			string path="";

			if (isUser)
            {
                path = "/sitecore/users";
                folder = db.Items[path];
			}
			else
			{
                path = "/sitecore/roles";
                folder = db.Items[path];
			}

			// New folders take the template of the root users or roles folder.
			TemplateItem folderTemplate = folder.Template;
            for (int i = 0; i < location.Length; i++)
			{
				string name = location[i];
				if (name != "")
				{
					if (!ValidName(name))
						return null;

					path += "/" + name;
                    Item existingFolder = db.Items[path];
					if (existingFolder == null)
						folder = folder.Add(name, folderTemplate);
					else
						folder = existingFolder;
				}
			}
			return folder;
		}

        /// <summary>
        /// A malformed ID, or one with no item in the side's database, ends in the catch and gives
        /// false.
        /// </summary>
        public virtual bool RemoveUser(string id, bool isClient)
        {
            try
            {
                Database db = AbstractSecurity.ldapUtil.ReturnDatabase(isClient);
                ID uid = ID.Parse(id);
                Item userItm = db.Items[uid];
                userItm.Delete();
                return true;
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        /// <summary>
        /// Same as RemoveUser, for role items.
        /// </summary>
        public virtual bool RemoveRole(string id, bool isClient)
        {
            try
            {
                Database db = AbstractSecurity.ldapUtil.ReturnDatabase(isClient);
                ID roleId = ID.Parse(id);
                Item roleItm = db.Items[roleId];
                roleItm.Delete();
                return true;
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        /// <summary>
        /// Looks a name up in a group table with the select expression above, doubling quotes
        /// first.
        /// </summary>
        private bool IsObjectInGroupTable(DataTable dt, string name)
        {
            return dt.Select(string.Format(filterToFindGroup, name.Replace("'", "''"))).Length > 0;
        }

        private string GetGroupNameFromRow(DataRow row)
        {
            return row["ldapGroupaccount"].ToString();
        }

        /// <summary>
        /// Keeps only members that are themselves groups in the same table, so ordinary users drop
        /// out; members are split on plain commas and trimmed, matching the ", " joins GetGroups
        /// writes.
        /// </summary>
        private List<string> GetMembersFromRow(DataRow row)
        {
            string members = row["ldapMembers"].ToString();
            List<string> memberNames = new List<string>(members.Split(','));
            List<string> output = new List<string>();

            foreach (string member in memberNames)
            {
                string mm = member.Trim();
                if (IsObjectInGroupTable(row.Table, mm))
                {
                    output.Add(mm);
                }
            }
            return output;
        }



        /// <summary>
        /// Returns null for a name that is not a group in the table, which ends the recursion in
        /// BuildNestedGroupList.
        /// </summary>
        private List<string> GetGroupMembers(DataTable dt, string name)
        {
            if (IsObjectInGroupTable(dt, name))
            {
                DataRow row = dt.Select(string.Format(filterToFindGroup, name.Replace("'", "''")))[0];
                return GetMembersFromRow(row);
            }
            else
            {
                return null;
            }
        }
        /// <summary>
        /// Adds to nestedGroups every group reachable from groupName through member groups, each
        /// once; the list also serves as the visited set, so a cycle ends. E.g. A contains B and B
        /// contains C gives [B, C]; if B contains A instead, A itself is added: [B, A].
        /// </summary>
        public void BuildNestedGroupList(string groupName, DataTable groups, List<string> nestedGroups)
        {
            List<string> memberGroups = GetGroupMembers(groups, groupName);
            if (memberGroups != null)
            {
                List<string> newGroups = new List<string>();
                foreach (string g in memberGroups)
                {
                    if (!string.IsNullOrEmpty(g) && !nestedGroups.Contains(g))
                    {
                        newGroups.Add(g);
                    }
                }
                // All new members are added before any recursion, so a sibling reachable from
                // another sibling's subtree is not added twice.
                nestedGroups.AddRange(newGroups);
                foreach (string newGroup in newGroups)
                {
                    BuildNestedGroupList(newGroup, groups, nestedGroups);
                }
            }
        }


        /// <summary>
        /// Get the users
        /// </summary>
        public virtual DataTable GetUsers(bool client, string filter)
        {
            try
            {

                // Each call searches again with the service account; the table is kept in m_users
                // until the next call replaces it.
                m_users = null;
                SettingsData sd = AbstractSecurity.ldapUtil.ReturnSettings(client);
                m_ds = new DataSet();
                m_ds.DataSetName = "Users";
                conn = CreateConnection(sd.Username, sd.Password, sd.Server, sd.Secure);

                // An empty filter falls back to the side's general users filter alone.
                if (filter == null || filter == "")
                    filter = "(&" + sd.GetDirectoryUsers + ")";


                m_users = GetDirectoryData(conn, filter, sd.SizeLimit, sd.DirectoryFields);
                // If the search gave null, this line throws and the catch returns null.
                m_users.TableName = "User";

                foreach (DataRow row in m_users.Rows)
                {
                    string groups = "";

                    string membership = "";
                    // ldapMembership holds distinguished names joined by commas; each part
                    // containing CN= is cut to the text after its last '=', and the names are
                    // joined with ", ". E.g. "CN=Sales,OU=G,DC=x,CN=Ops,DC=x" becomes "Sales,
                    // Ops"; OU and DC parts are dropped.
                    string[] memberOf = row["ldapMembership"].ToString().Split(',');
                    for (int i = 0; i < memberOf.Length; i++)
                    {
                        string rdn = memberOf[i];
                        if (rdn.IndexOf("CN=") > -1)
                        {
                            membership = rdn.Substring(rdn.LastIndexOf("=") + 1);
                            // whole names only: a group whose name stands inside another's is no duplicate
                            if ((groups + ", ").IndexOf(", " + membership + ", ") < 0)
                                groups += ", " + membership;
                        }
                    }
                    // Drops the leading ", " before the first name.
                    if (groups != "")
                        groups = groups.Remove(0, 2);
                    row["ldapMembership"] = groups;
                }

                return m_users;
            }
            catch (Exception ex)
            {
                return null;
            }
            finally
            {
                if (conn != null)
                    conn.Close();
            }
        }

        /// <summary>
        /// Get the groups
        /// </summary>
        public virtual DataTable GetGroups(bool client, string filter)
        {
            try
            {
                // as in GetUsers, each call searches again: the table of another side or filter is never reused
                m_groups = null;

                if (m_groups == null)
                {
                    SettingsData sd = AbstractSecurity.ldapUtil.ReturnSettings(client);
                    m_ds = new DataSet();
                    m_ds.DataSetName = "Groups";

                    conn = CreateConnection(sd.Username, sd.Password, sd.Server, sd.Secure);

                    if (filter == null || filter == "")
                        filter = "(&" + sd.GetDirectoryGroups + ")";

                    m_groups = GetDirectoryData(conn, filter, sd.SizeLimit, sd.DirectoryFields);
                    // A null search result makes this throw, and the catch returns null.
                    m_groups.TableName = "Group";

                    foreach (DataRow row in m_groups.Rows)
                    {
                        string users = "";

                        string membership = "";
                        // Member DNs are split only on commas not escaped with a backslash, and
                        // the backslashes are removed, so "CN=Doe\, J,OU=U,DC=x" gives "CN=Doe,
                        // J", "OU=U" and "DC=x".
                        string[] members = SplitUsersString(row["ldapMembers"].ToString());
                        for (int i = 0; i < members.Length; i++)
                        {
                            string member = members[i];
                            if (member.IndexOf("CN=") > -1)
                            {
                                // The name after the last '=' keeps its comma, which is escaped
                                // again as "\," when stored, e.g. "Doe\, J", so AddRoleMemberships
                                // can split the stored list with SplitUsersString and still get
                                // "Doe, J" whole.
                                membership = member.Substring(member.LastIndexOf("=") + 1);
                                // whole names only: a member whose name stands inside another's is no duplicate
                                if ((users + ", ").IndexOf(", " + membership.Replace(",", "\\,") + ", ") < 0)
                                    users += ", " + membership.Replace(",", "\\,");
                            }
                        }
                        if (users != "")
                            users = users.Remove(0, 2);
                        // ldapMembers now holds short names joined by ", "; GetMembersFromRow and
                        // AddRoleMemberships read this form.
                        row["ldapMembers"] = users;
                    }
                }

                return m_groups;

            }
            catch (Exception ex)
            {
                return null;
            }
            finally
            {
                if (conn != null)
                    conn.Close();
            }
        }

        /// <summary>
        /// Splits on commas not preceded by a backslash and then removes every backslash from each
        /// part, e.g. a\,b,c gives "a,b" and "c"; an empty string gives one empty part.
        /// </summary>
        private string[] SplitUsersString(string strUsers)
        {
            ArrayList myGroups = new ArrayList();
            int myStartIndex = 0;

            for (int i = 0; i < strUsers.Length; i++)
            {
                if ((strUsers[i] == ',') && (strUsers[i - 1] != '\\'))
                {
                    myGroups.Add(strUsers.Substring(myStartIndex, i - myStartIndex).Replace("\\", ""));
                    myStartIndex = i + 1;
                }
            }
            myGroups.Add(strUsers.Substring(myStartIndex, strUsers.Length - myStartIndex).Replace("\\", ""));

            return (string[])myGroups.ToArray(typeof(string));
        }


        /// <summary>
        /// Get included users
        /// </summary>
        public virtual DataTable GetIncludedUsers(bool isClient)
        {
            // m_users is cleared first, so the result is null when the side's file does not exist.
            m_users = null;
            string xmlPath = AbstractSecurity.DataFolder;

            if (isClient)
                xmlPath = xmlPath + "/ldapClientUsers.xml";
            else
                xmlPath = xmlPath + "/ldapExtranetUsers.xml";

            if (File.Exists(xmlPath))
            {
                m_ds = new DataSet();
                // ReadXml infers the tables from the file, which LoginUser and UpdateAddedUsers
                // write as a data set holding one AddedUser table.
                m_ds.ReadXml(xmlPath);

                // If no users, just add the new users.
                if (m_ds.Tables.Count == 0)
                {
                    // A file with no table falls back to the in-memory IncludedUsers table.
                    return AbstractSecurity.ldapSettings.IncludedUsers;
                }
                else
                {
                    m_users = m_ds.Tables[0];
                }
            }

            return m_users;
        }

        /// <summary>
        /// Get included roles from XML.
        /// </summary>
        public virtual XMLGroups GetIncludedGroups(bool isClient)
        {
            return new XMLGroups(isClient);
        }

        /// <summary>
        /// Set user roles equal to directory groups
        /// </summary>
        public Item UpdateUserMembership(Item userItm, string[] memberOf, XMLGroups groups, Database db)
        {
            // Replaces the item's roles with its non-LDAP roles plus the roles that XMLGroups maps
            // the given memberships to; returns null when anything throws.
            try
            {
                string nonLdapRoles = "";
                string sitecoreRolesToKeep = "";

                // Get the existing sitecore roles that were NOT added from the ldap engine.
                foreach (ID r in ID.ParseArray(userItm.Fields["roles"].Value))
                {
                    // A role is kept here when its item exists and its Fromldap field is not "1";
                    // IDs whose item is missing are dropped, and directory roles are rebuilt from
                    // the memberships below.
                    Item roleItm = db.Items[r];
                    if (roleItm != null && roleItm.Fields["Fromldap"].Value != "1")
                        nonLdapRoles = nonLdapRoles + "|" + r;
                }

                // Loop ldap role add to user
                string memberName = "";
                string sitecoreRoles = "";
                foreach (string s in memberOf)
                {
                    // A part is reduced to the text after its last '=', or kept whole, then
                    // trimmed, so "CN=Sales", " Sales" and "Sales" all look up Sales; parts such
                    // as "DC=x" are looked up too and count only if they name a mapped group.
                    if (s.IndexOf("=") > 0)
                        memberName = s.Substring(s.LastIndexOf("=") + 1);
                    else
                        memberName = s;
                    memberName = memberName.TrimStart();
                    memberName = memberName.TrimEnd();

                    string sitecoreRole = groups.GetGroupID(memberName);
                    if (!string.IsNullOrEmpty(sitecoreRole))
                    {
                        // Duplicates are skipped with a substring test on the growing '|' list.
                        if (sitecoreRoles.IndexOf(sitecoreRole) < 0)
                            sitecoreRoles = sitecoreRoles + "|" + sitecoreRole;
                    }

                }


                // Both lists carry a leading '|': with manual "|{A}" and mapped "|{B}" the result
                // is "{A}|{B}", with only mapped "|{B}" it is "{B}", and with neither the roles
                // field is cleared.
                if (nonLdapRoles != "" || sitecoreRoles != "")
                {
                    if (nonLdapRoles != "")
                    {
                        nonLdapRoles = nonLdapRoles.Remove(0, 1);
                        sitecoreRolesToKeep = nonLdapRoles + sitecoreRoles;
                    }
                    else
                        sitecoreRolesToKeep = sitecoreRoles.Remove(0, 1);
                }
                else
                    sitecoreRolesToKeep = "";



                // EditContext opens an edit on the item and ends it when disposed, which saves the
                // new roles value.
                using (Sitecore.Data.Items.EditContext ctx = new Sitecore.Data.Items.EditContext(userItm))
                {
                    userItm.Fields["roles"].Value = sitecoreRolesToKeep;

                }

                return userItm;
            }
            catch (Exception ex)
            {
                return null;
            }
        }



        /// <summary>
        /// Update sitecore fields
        /// </summary>
        public Item UpdateFields(Item itm, TemplateFieldItem[] fields, string section, DataRow dr, bool isUser)
        {
            try
            {
                // Only template fields in the named section are written, compared
                // case-insensitively.
                itm.Editing.BeginEdit();

                for (int i = 0; i < fields.Length; i++)
                {
                    TemplateFieldItem tfi = fields[i];

                    if (tfi.Section.Name.ToLower() == section.ToLower())
                    {
                        String fieldName = tfi.Name;

                        // Fromldap is set to "1" on every item written here, the flag
                        // UpdateUserMembership uses to tell directory roles from manual ones.
                        if (fieldName == "Fromldap")
                            itm.Fields[fieldName].Value = "1";
                        else if (fieldName == "Directoryname")
                        {
                            // Directoryname comes from ldapUserfield for users and ldapGroupfield
                            // for roles, so that column must be present in the row.
                            if (isUser)
                                itm.Fields[fieldName].Value = dr["ldapUserfield"].ToString();
                            else
                                itm.Fields[fieldName].Value = dr["ldapGroupfield"].ToString();
                        }
                        else if (fieldName == "Portrait")
                        {
                            // Portrait, Wallpaper and Administrator get fixed values on each
                            // update, so Administrator is set to "0" for every user or role
                            // written here.
                            itm.Fields[fieldName].Value = "/sitecore/shell/themes/standard/People/48x48/user1.png";
                        }
                        else if (fieldName == "Wallpaper")
                        {
                            itm.Fields[fieldName].Value = "/sitecore/shell/themes/backgrounds/blue.jpg";
                        }
                        else if (fieldName == "Administrator")
                        {
                            itm.Fields[fieldName].Value = "0";
                        }
                        else
                        {
                            // Other fields are copied from a row column of the same name when both
                            // exist; fields with no such column keep their value.
                            if (dr.Table.Columns.Contains(fieldName) && itm.Fields[fieldName] != null)
                                itm.Fields[fieldName].Value = dr[fieldName].ToString();
                        }
                    }
                }

                itm.Editing.EndEdit();

                return itm;
            }
            catch (Exception ex)
            {
                // A throw anywhere, such as a missing column, gives null.
                return null;
            }
        }

        /// <summary>
        /// Tell all added users from login to extranet to procress new sunc and get their roles
        /// </summary>
        public virtual DataTable UpdateAddedUsers(bool isClient, bool updateMembership)
        {
            // Reconciles the users recorded in the side's XML file with the directory: users gone
            // from the directory lose their item, present ones get their fields, and optionally
            // roles, refreshed, and rows whose item no longer exists are dropped from the file.
            domain = AbstractSecurity.ldapUtil.ReturnDomain(isClient);
            SettingsData sd = AbstractSecurity.ldapUtil.ReturnSettings(isClient);
            DirectoryEntry conn = CreateConnection(sd.Username, sd.Password, sd.Server, sd.Secure);

            if (conn != null)
            {
                // Without a file the method falls through and returns an empty table.
                DataTable users = GetIncludedUsers(isClient);
                if (users != null)
                {
                    // Rows are read from a copy because rows may be removed from users inside the
                    // loop.
                    DataTable usersToDelete = users.Copy();


                    foreach (DataRow dr in usersToDelete.Rows)
                    {
                        // Get username from the userstable
                        string username = dr["ldapUseraccount"].ToString();
                        string id = dr["ID"].ToString();
                        ID userId = ID.Parse(id);

                        // Get Sitecore user item
                        Item userItem = domain.Database.Items[userId];

                        if (userItem != null)
                        {
                            // See if user exists in active directory.
                            string userFilter = sd.GetDirectoryUser.Replace("$user", EscapeLdapFilterValue(username));
                            string filter = "(&" + sd.GetDirectoryUsers + userFilter + ")";

                            // null: the search failed, which says nothing about the user, so it stays.
                            DataTable searchResult = GetDirectoryData(conn, filter, sd.SizeLimit, sd.DirectoryFields);
                            // Zero rows means the user is gone from the directory and its item is
                            // deleted; the row stays in the file and is dropped on the next run,
                            // when the item is missing.
                            if (searchResult != null && searchResult.Rows.Count < 1)
                            {
                                // User not in active directory.
                                userItem.Delete();
                            }
                            else if (searchResult != null)
                            {
                                // update user
                                ID fieldsTemplateId = ID.Parse("{AFBFAE37-CAAA-4B67-8900-D70B1DFC800C}");
                                // The field template is read from the master database by a fixed
                                // ID, whatever database the domain uses.
                                TemplateItem template = Sitecore.Configuration.Factory.GetDatabase("master").Templates[fieldsTemplateId];

                                // The section named Fields of that template is written here, not
                                // Data as at creation.
                                userItem = UpdateFields(userItem, template.Fields, "Fields", searchResult.Rows[0], true);
                                if (updateMembership)
                                {
                                    XMLGroups groups = new XMLGroups(isClient);
                                    // Raw distinguished names from the directory are split on
                                    // commas; UpdateUserMembership reduces each part to its name.
                                    string[] memberOf = searchResult.Rows[0]["ldapMembership"].ToString().Split(',');
                                    userItem = UpdateUserMembership(userItem, memberOf, groups, domain.Database);

                                }
                            }
                        }
                        else
                        {
                            // User does not exist, remove it from the xml file.
                            DataRow[] rows = users.Select("ldapUseraccount='" + dr["ldapUseraccount"].ToString().Replace("'", "''") + "'");
                            // Only the first row with that account name is removed.
                            if (rows.Length > 0)
                                users.Rows.Remove(rows[0]);
                        }
                    }

                    string xmlPath = AbstractSecurity.DataFolder;

                    if (isClient)
                        xmlPath = xmlPath + "/ldapClientUsers.xml";
                    else
                        xmlPath = xmlPath + "/ldapExtranetUsers.xml";

                    // Overwrite users xml
                    DataSet usersSet = new DataSet("Users");
                    // The file keeps only the ID, ldapUseraccount and ldapUserfield columns;
                    // columns are removed from a copy while the original's column list is
                    // enumerated, and the returned table keeps all columns.
                    users.TableName = "AddedUser";
                    DataTable usersToWrite = users.Copy();

                    // removing unneeded data
                    foreach (DataColumn dc in users.Columns)
                    {
                        string dcn = dc.ColumnName;
                        if (dcn != "ID" && dcn != "ldapUseraccount" && dcn != "ldapUserfield")
                            usersToWrite.Columns.Remove(dcn);
                    }
                    usersSet.Tables.Add(usersToWrite);
                    usersSet.WriteXml(xmlPath);
                    conn.Close();
                    return users;
                }
            }

            if (conn != null)
                conn.Close();
            // An empty table stands for no connection or no users file.
            return new DataTable();
        }

        /// <summary>
        /// Tell all added groups from login to extranet to procress new sunc and get their roles
        /// </summary>
        public virtual XMLGroups UpdateAddedGroups(bool isClient)
        {
            // Same reconciliation for groups recorded in the side's XMLGroups store, matched by
            // group account and item ID; roles missing from the directory are deleted and records
            // whose role item is missing are removed before the store is saved.
            domain = AbstractSecurity.ldapUtil.ReturnDomain(isClient);
            SettingsData sd = AbstractSecurity.ldapUtil.ReturnSettings(isClient);
            DirectoryEntry conn = CreateConnection(sd.Username, sd.Password, sd.Server, sd.Secure);

            if (conn != null)
            {
                XMLGroups groups = GetIncludedGroups(isClient);
                if (groups != null)
                {
                    foreach (XmlNode group in groups.GetAllGroups())
                    {
                        string gname = XMLGroups.GetGroupAccount(group);
                        ID groupId = ID.Parse(XMLGroups.GetID(group));

                        // Get Sitecore group item
                        Item roleItem = domain.Database.Items[groupId];

                        if (roleItem != null)
                        {
                            // See if group exists in active directory.
                            string groupFilter = sd.GetDirectoryGroup.Replace("$group", EscapeLdapFilterValue(gname));
                            string filter = "(&" + sd.GetDirectoryGroups + groupFilter + ")";

                            // null: the search failed, which says nothing about the group, so it stays.
                            DataTable searchResult = GetDirectoryData(conn, filter, sd.SizeLimit, sd.DirectoryFields);
                            if (searchResult != null && searchResult.Rows.Count < 1)
                            {
                                // Group not in active directory.
                                roleItem.Delete();
                            }
                            else if (searchResult != null)
                            {
                                // update group
                                TemplateItem template = domain.Database.Templates[TemplateIDs.Role];
                                // Role items get their Fields-section fields from the role
                                // template, with Directoryname from ldapGroupfield.
                                roleItem = UpdateFields(roleItem, template.Fields, "Fields", searchResult.Rows[0], false);
                            }
                        }
                        else
                        {
                            // Group does not exist, remove it from the xml file.
                            groups.RemoveGroup(gname);
                        }
                    }

                    groups.Save(isClient);

                    conn.Close();
                    return groups;
                }
            }

            if (conn != null)
                conn.Close();
            // Null when no connection could be made.
            return null;
        }

        /// <summary>
        /// Check if an item name is valid
        /// </summary>
        public virtual bool ValidName(string Name)
        {
            // Item name rules come from ItemUtil.IsItemNameValid.
            if (Sitecore.Data.Items.ItemUtil.IsItemNameValid(Name))
                return true;

            return false;
        }

        /// <summary>
        /// Check after user if it has been included during a removal in the login form
        /// </summary>
        public virtual bool UserExist(string userName, bool isClient)
        {
            // Replaces m_users with the side's users table read from its file.
            m_users = GetIncludedUsers(isClient);

            if (m_users != null)
            {
                // A null name is concatenated as empty text, so it only matches rows with an empty
                // account name.
                string filter = "ldapUseraccount = '" + (userName == null ? userName : userName.Replace("'", "''")) + "'";
                DataRow[] rows = m_users.Select(filter);

                if (rows.Length > 0)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Get the idependency users
        /// </summary>
        public virtual ID GetIncludedUser(string userName, bool isClient, DataTable users)
        {
            if (users != null)
            {
                // Returns the ID of the first row whose account name matches, quotes doubled;
                // ID.Null when the table is null or no row matches.
                string filter = "ldapUseraccount = '" + userName.Replace("'", "''") + "'";
                DataRow[] rows = users.Select(filter);

                if (rows.Length > 0)
                {
                    return ID.Parse(rows[0]["ID"].ToString());
                }
            }
            return ID.Null;
        }

        /// <summary>
        /// Send a acknowledgement mail to the specific mail address
        /// </summary>
        public virtual bool sendMail(string strMailTo, string strUID, string strPassword, SettingsData sd)
        {
            try
            {
                // An empty recipient falls back to the administrator address.
                if (strMailTo == "")
                {
                    strMailTo = sd.AdministratorMail;
                }

                MailMessage msg;
                msg = new MailMessage();

                // The message fields for an authenticated SMTP send are set only when a user name
                // or password is configured; the port is fixed at 25.
                if ((sd.SmtpServerUsername != "") ||
                    (sd.SmtpServerPassword != ""))
                {
                    // Get network credentials

                    msg.Fields.Add("http://schemas.microsoft.com/cdo/configuration/smtpserver", sd.SmtpServer);
                    msg.Fields.Add("http://schemas.microsoft.com/cdo/configuration/smtpserverport", 25);
                    msg.Fields.Add("http://schemas.microsoft.com/cdo/configuration/sendusing", 2);
                    msg.Fields.Add("http://schemas.microsoft.com/cdo/configuration/smtpauthenticate", 1);
                    msg.Fields.Add("http://schemas.microsoft.com/cdo/configuration/sendusername", sd.SmtpServerUsername);
                    msg.Fields.Add("http://schemas.microsoft.com/cdo/configuration/sendpassword", sd.SmtpServerPassword);

                }
                msg.To = strMailTo;
                msg.From = sd.PasswordSender;
                msg.Subject = sd.MailSubject;
                msg.BodyFormat = MailFormat.Text;
                // The body is the configured text followed by the user name and the new password
                // on separate lines.
                msg.Body = sd.MailContent + "\n\nUser identification: " + strUID + "\nPassword: " + strPassword;
                // SmtpMail.SmtpServer is a static property, so this server applies to every send
                // in the process until it is set again.
                SmtpMail.SmtpServer = sd.SmtpServer;

                // Send mail
                SmtpMail.Send(msg);
            }
            catch (Exception ex)
            {
                // Any failure is reported as false.
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns the distinguished name of the Primary Group for a user
        /// </summary>
        /// <param name="primaryGroupID">The primary group ID of the user.</param>
        /// <param name="objectSid">The SID of the user as comma separated bytes.</param>
        /// <param name="sd">Settings used to connect to the directory.</param>
        /// <returns>Distinguished name of the Group, or null when the user has none</returns>
        public string GetPrimaryGroupName(object primaryGroupID, string objectSid, SettingsData sd)
        {
            // split the objectsid
            ArrayList sidBytes = new ArrayList();
            // The SID arrives as the comma-led decimal text GetDirectoryData writes, e.g. ",1,5,0"
            // gives bytes 1, 5, 0; parts that are not bytes, such as the empty first part, are
            // skipped.
            string[] sidParts = objectSid.Split(',');
            foreach (string part in sidParts)
            {
                byte b;
                if (byte.TryParse(part, out b))
                {
                    sidBytes.Add(b);
                }
            }

            // A directory without primary groups (e.g. Novell eDirectory) leaves the ID empty.
            int groupID;
            // primaryGroupID must parse as an integer.
            if (!int.TryParse(primaryGroupID.ToString(), out groupID))
                return null;

            // The group search runs with the service account, not the user-bound entry.
            DirectoryEntry conn = CreateConnection(sd.Username, sd.Password, sd.Server, sd.Secure);

            string primaryGroup = GetUserPrimaryGroup(groupID, (byte[])sidBytes.ToArray(typeof(byte)), conn);
            if (conn != null)
                conn.Close();

            return primaryGroup;
        }

        /// <summary>
        /// Returns the Primary Group that a user is a member of.  
        /// </summary>
        /// <remarks>
        /// The Primary Group is stored differently than all other group membership.  its membership is indicated by
        /// the primaryGroupID attribute on the user object in Active Directory.  More details about this 
        /// special group can be found here: http://support.microsoft.com/default.aspx?scid=kb;en-us;320187 .
        /// </remarks>
        /// <param name="primaryGroupID">The primary group ID.</param>
        /// <param name="objectSid">The SID of the user.</param>
        /// <param name="domain">The domain to search.</param>
        /// <returns>The distinct name of the Primary Group, or null when no group has its SID.</returns>
        private static string GetUserPrimaryGroup(int primaryGroupID, byte[] objectSid, DirectoryEntry domain)
        {
            // Convert the objectSid property to ADSI SID encoding.
            StringBuilder sb = new StringBuilder();
            // All SID bytes except the final four are written as \xx hex escapes, so the search
            // SID is the user's SID with its last four bytes replaced by the group ID.
            for (uint i = 0; i < objectSid.Length - 4; ++i)
            {
                sb.AppendFormat("\\{0:x2}", objectSid[i]);
            }
            // Convert the primaryGroupID property to ADSI SID encoding and append it
            // to the string "(objectSid=" + objectSid value of user + "-" + primary group ID + ")".
            for (uint i = 0; i < 4; ++i)
            {
                // The group ID is written low byte first, e.g. 258 (0x102) gives \02\01\00\00.
                sb.AppendFormat("\\{0:x2}", (primaryGroupID & 0xFF));
                primaryGroupID >>= 8;
            }

            DirectorySearcher ds = new DirectorySearcher();

            // Set the root of the directory search to the domain.
            if (null != domain)
            {
                // With a null domain the searcher keeps its default root.
                ds.SearchRoot = domain;
            }

            ds.Filter =
                "(&(objectCategory=Group)(objectSID=" + sb.ToString() + "))";

            ds.PropertiesToLoad.Add("distinguishedName");

            // No group with that SID: the user has no primary group to add.
            SearchResult group = ds.FindOne();
            // The first match's distinguishedName is returned; null when no group has that SID.
            return group == null ? null : (string)group.Properties["distinguishedName"][0];
        }

    }


}
