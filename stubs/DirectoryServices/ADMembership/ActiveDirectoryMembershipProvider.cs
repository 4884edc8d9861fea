// Stands in for System.Web.Security.ActiveDirectoryMembershipProvider, whose members all throw under Mono.
// It keeps users in the directory named by its connection string and does all its work through the directory
// stand-in (DirectoryEntry/DirectorySearcher): ValidateUser binds with the password; GetUser finds a user by
// name (attributeMapUsername) or by SID; FindUsersByName/FindUsersByEmail (with *) and GetAllUsers return one
// page ordered by name with the count of all matches; CreateUser and UpdateUser write the user entry (mail,
// comment, approval as the disabled bit of userAccountControl). Compiled into part 003's assembly (see
// LightLDAP.csproj), so the type keeps its framework name. Members no part calls throw NotSupportedException.
using System.Collections.Specialized;
using System.Configuration;
using System.Configuration.Provider;
using System.DirectoryServices;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;

namespace System.Web.Security
{
    public class ActiveDirectoryMembershipProvider : MembershipProvider
    {
        private string connectionString;
        private string connectionUsername;
        private string connectionPassword;
        private string attributeMapUsername;
        private bool enableSearchMethods;
        private bool requiresQuestionAndAnswer;
        private bool requiresUniqueEmail;
        private string applicationName;
        private int minRequiredPasswordLength;
        private int minRequiredNonAlphanumericCharacters;

        /// <summary>
        /// Configuration attributes this Initialize does not know are ignored, whereas the
        /// framework provider throws a ProviderException naming the first unrecognized attribute.
        /// </summary>
        public override void Initialize(string name, NameValueCollection config)
        {
            if (config == null)
            {
                throw new ArgumentNullException("config");
            }
            base.Initialize(string.IsNullOrEmpty(name) ? "AspNetActiveDirectoryMembershipProvider" : name, config);

            string connectionStringName = config["connectionStringName"];
            if (string.IsNullOrEmpty(connectionStringName))
            {
                throw new ProviderException("The attribute 'connectionStringName' is missing or empty.");
            }
            ConnectionStringSettings settings = ConfigurationManager.ConnectionStrings[connectionStringName];
            if (settings == null || string.IsNullOrEmpty(settings.ConnectionString))
            {
                throw new ProviderException(string.Format("The connection name '{0}' was not found in the applications configuration or the connection string is empty.", connectionStringName));
            }
            connectionString = settings.ConnectionString;
            connectionUsername = config["connectionUsername"];
            connectionPassword = config["connectionPassword"];
            attributeMapUsername = config["attributeMapUsername"] ?? "userPrincipalName";
            enableSearchMethods = bool.Parse(config["enableSearchMethods"] ?? "false");
            requiresQuestionAndAnswer = bool.Parse(config["requiresQuestionAndAnswer"] ?? "false");
            requiresUniqueEmail = bool.Parse(config["requiresUniqueEmail"] ?? "false");
            applicationName = config["applicationName"] ?? "/";
            minRequiredPasswordLength = int.Parse(config["minRequiredPasswordLength"] ?? "7");
            minRequiredNonAlphanumericCharacters = int.Parse(config["minRequiredNonalphanumericCharacters"] ?? "1");
        }

        private DirectoryEntry Container()
        {
            return new DirectoryEntry(connectionString, connectionUsername, connectionPassword);
        }

        private SearchResultCollection Search(string term)
        {
            return new DirectorySearcher(Container(), "(&(objectCategory=person)(objectClass=user)" + term + ")").FindAll();
        }

        private SearchResult FindUser(string username)
        {
            SearchResultCollection results = Search("(" + attributeMapUsername + "=" + Escape(username, false) + ")");
            return results.Count == 0 ? null : results[0];
        }

        private static string Escape(string value, bool keepWildcards)
        {
            var escaped = new StringBuilder();
            foreach (char c in value)
            {
                escaped.Append(c == '\\' || c == '(' || c == ')' || c == '\0' || (c == '*' && !keepWildcards) ? string.Format("\\{0:x2}", (int)c) : c.ToString());
            }
            return escaped.ToString();
        }

        private static string First(SearchResult result, string name)
        {
            return result.Properties[name].Count == 0 ? null : result.Properties[name][0].ToString();
        }

        private MembershipUser ToUser(SearchResult result)
        {
            object control = result.Properties["userAccountControl"].Count == 0 ? 0 : result.Properties["userAccountControl"][0];
            // IsLockedOut is always false here and every date is DateTime.MinValue, whereas the
            // framework provider reads the lock-out state and the creation time from the user's
            // directory attributes.
            return new ActiveDirectoryMembershipUser(Name, First(result, attributeMapUsername), new SecurityIdentifier((byte[])result.Properties["objectSid"][0], 0),
                First(result, "mail"), null, First(result, "comment"), ((int)control & 2) == 0, false,
                DateTime.MinValue, DateTime.MinValue, DateTime.MinValue, DateTime.MinValue, DateTime.MinValue);
        }

        private MembershipUserCollection Page(string term, int pageIndex, int pageSize, out int totalRecords)
        {
            if (!enableSearchMethods)
            {
                throw new NotSupportedException("The provider was not configured to support search methods.");
            }
            if (pageIndex < 0)
            {
                throw new ArgumentException("The pageIndex must be greater than or equal to zero.", "pageIndex");
            }
            if (pageSize < 1)
            {
                throw new ArgumentException("The pageSize must be greater than zero.", "pageSize");
            }
            if ((long)pageIndex * pageSize + pageSize - 1 > int.MaxValue)
            {
                throw new ArgumentException("The combination of pageIndex and pageSize cannot exceed the maximum value of System.Int32.", "pageIndex");
            }
            var users = Search(term).Cast<SearchResult>().Select(ToUser).OrderBy(u => u.UserName, StringComparer.OrdinalIgnoreCase).ToList();
            totalRecords = users.Count;
            var page = new MembershipUserCollection();
            foreach (MembershipUser user in users.Skip(pageIndex * pageSize).Take(pageSize))
            {
                page.Add(user);
            }
            return page;
        }

        public override bool ValidateUser(string username, string password)
        {
            if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
            {
                return false;
            }
            SearchResult found = FindUser(username);
            if (found == null)
            {
                return false;
            }
            try
            {
                object bound = new DirectoryEntry(found.Path, username, password).NativeObject;
                return true;
            }
            catch (COMException)
            {
                return false;
            }
        }

        public override MembershipUser GetUser(string username, bool userIsOnline)
        {
            if (username == null)
            {
                throw new ArgumentNullException("username");
            }
            SearchResult found = FindUser(username);
            return found == null ? null : ToUser(found);
        }

        public override MembershipUser GetUser(object providerUserKey, bool userIsOnline)
        {
            if (providerUserKey == null)
            {
                throw new ArgumentNullException("providerUserKey");
            }
            SecurityIdentifier sid = providerUserKey as SecurityIdentifier;
            if (sid == null)
            {
                throw new ArgumentException("The providerUserKey must be a SecurityIdentifier.", "providerUserKey");
            }
            byte[] bytes = new byte[sid.BinaryLength];
            sid.GetBinaryForm(bytes, 0);
            SearchResultCollection found = Search("(objectSid=" + string.Concat(bytes.Select(b => string.Format("\\{0:x2}", b))) + ")");
            return found.Count == 0 ? null : ToUser(found[0]);
        }

        public override MembershipUserCollection FindUsersByName(string usernameToMatch, int pageIndex, int pageSize, out int totalRecords)
        {
            if (string.IsNullOrEmpty(usernameToMatch))
            {
                throw new ArgumentException("The usernameToMatch must not be empty.", "usernameToMatch");
            }
            return Page("(" + attributeMapUsername + "=" + Escape(usernameToMatch, true) + ")", pageIndex, pageSize, out totalRecords);
        }

        public override MembershipUserCollection FindUsersByEmail(string emailToMatch, int pageIndex, int pageSize, out int totalRecords)
        {
            return Page(emailToMatch == null ? "(!(mail=*))" : "(mail=" + Escape(emailToMatch, true) + ")", pageIndex, pageSize, out totalRecords);
        }

        public override MembershipUserCollection GetAllUsers(int pageIndex, int pageSize, out int totalRecords)
        {
            return Page("", pageIndex, pageSize, out totalRecords);
        }

        public override MembershipUser CreateUser(string username, string password, string email, string passwordQuestion, string passwordAnswer,
            bool isApproved, object providerUserKey, out MembershipCreateStatus status)
        {
            // No ValidatingPassword event is raised before these checks, unlike the framework
            // provider, which calls OnValidatingPassword and gives InvalidPassword when a handler
            // cancels. The question and answer are only checked for presence and never written,
            // where the framework provider stores them in mapped attributes.
            status = providerUserKey != null ? MembershipCreateStatus.InvalidProviderUserKey
                : string.IsNullOrEmpty(username) || username.IndexOfAny("\\/\"[]:|<>+=;,?*".ToCharArray()) >= 0 ? MembershipCreateStatus.InvalidUserName
                : password == null || password.Length < minRequiredPasswordLength || password.Count(c => !char.IsLetterOrDigit(c)) < minRequiredNonAlphanumericCharacters ? MembershipCreateStatus.InvalidPassword
                : requiresQuestionAndAnswer && string.IsNullOrEmpty(passwordQuestion) ? MembershipCreateStatus.InvalidQuestion
                : requiresQuestionAndAnswer && string.IsNullOrEmpty(passwordAnswer) ? MembershipCreateStatus.InvalidAnswer
                : FindUser(username) != null ? MembershipCreateStatus.DuplicateUserName
                : requiresUniqueEmail && (string.IsNullOrEmpty(email) || Search("(mail=" + Escape(email, false) + ")").Count > 0) ? MembershipCreateStatus.DuplicateEmail
                : MembershipCreateStatus.Success;
            if (status != MembershipCreateStatus.Success)
            {
                return null;
            }

            try
            {
                DirectoryEntry entry = (DirectoryEntry)Container().Invoke("Create", "user", "CN=" + username);
                entry.Properties["sAMAccountName"].Value = username.Split('@')[0];
                entry.Properties[attributeMapUsername].Value = username;
                entry.Properties["mail"].Value = string.IsNullOrEmpty(email) ? null : email;
                // The password goes into the userPassword attribute, whereas the framework
                // provider sets it through the directory's SetPassword method once the entry
                // exists.
                entry.Properties["userPassword"].Value = password;
                entry.Properties["userAccountControl"].Value = isApproved ? 512 : 514;
                entry.CommitChanges();
            }
            catch (DirectoryServicesCOMException ex) when ((uint)ex.ErrorCode == 0x80071392 || (uint)ex.ErrorCode == 0x800708B0)
            {
                status = MembershipCreateStatus.DuplicateUserName;
                return null;
            }
            return GetUser(username, false);
        }

        public override void UpdateUser(MembershipUser user)
        {
            if (user == null)
            {
                throw new ArgumentNullException("user");
            }
            SearchResult found = FindUser(user.UserName);
            if (found == null)
            {
                throw new ProviderException("The user was not found.");
            }
            DirectoryEntry entry = found.GetDirectoryEntry();
            entry.Properties["mail"].Value = string.IsNullOrEmpty(user.Email) ? null : user.Email;
            entry.Properties["comment"].Value = string.IsNullOrEmpty(user.Comment) ? null : user.Comment;
            int control = (int)(entry.Properties["userAccountControl"].Value ?? 512);
            entry.Properties["userAccountControl"].Value = user.IsApproved ? control & ~2 : control | 2;
            entry.CommitChanges();
        }

        public override string ApplicationName { get { return applicationName; } set { applicationName = value; } }
        public override bool RequiresQuestionAndAnswer { get { return requiresQuestionAndAnswer; } }
        public override bool RequiresUniqueEmail { get { return requiresUniqueEmail; } }
        public override int MinRequiredPasswordLength { get { return minRequiredPasswordLength; } }
        public override int MinRequiredNonAlphanumericCharacters { get { return minRequiredNonAlphanumericCharacters; } }

        // not called by any part
        public override bool EnablePasswordRetrieval { get { throw new NotSupportedException(); } }
        /// <summary>
        /// These members throw in this stub. The framework provider returns its configured settings
        /// here and changes passwords, resets, unlocks and deletes users in the directory, though
        /// it too refuses GetNumberOfUsersOnline and GetPassword.
        /// </summary>
        public override bool EnablePasswordReset { get { throw new NotSupportedException(); } }
        public override int MaxInvalidPasswordAttempts { get { throw new NotSupportedException(); } }
        public override int PasswordAttemptWindow { get { throw new NotSupportedException(); } }
        public override MembershipPasswordFormat PasswordFormat { get { throw new NotSupportedException(); } }
        public override string PasswordStrengthRegularExpression { get { throw new NotSupportedException(); } }
        public override bool ChangePassword(string username, string oldPassword, string newPassword) { throw new NotSupportedException(); }
        public override bool ChangePasswordQuestionAndAnswer(string username, string password, string newPasswordQuestion, string newPasswordAnswer) { throw new NotSupportedException(); }
        public override bool DeleteUser(string username, bool deleteAllRelatedData) { throw new NotSupportedException(); }
        public override int GetNumberOfUsersOnline() { throw new NotSupportedException(); }
        public override string GetPassword(string username, string answer) { throw new NotSupportedException(); }
        public override string GetUserNameByEmail(string email) { throw new NotSupportedException(); }
        public override string ResetPassword(string username, string answer) { throw new NotSupportedException(); }
        public override bool UnlockUser(string userName) { throw new NotSupportedException(); }
    }
}
