// Stand-in for the CMS host's account API of the Accounts generation: the switching profile provider
// and its wrappers, the user profile base class and the membership user wrapper.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Web.Configuration;
using System.Web.Profile;
using System.Web.Security;

namespace Sitecore.Security
{
    /// <summary>
    /// Profile provider that works across the other profile providers of the profile section (its
    /// wrappers): lists hold every provider's records, deletes go to all. Reading and writing the
    /// property values is left to the derived provider.
    /// </summary>
    public abstract class SwitchingProfileProvider : ProfileProvider
    {
        private List<ProfileProviderWrapper> wrappers;

        public override string ApplicationName { get; set; }

        protected IEnumerable<ProfileProviderWrapper> Wrappers
        {
            get
            {
                if (this.wrappers == null)
                {
                    // the profile schema (see UserProfile) is in place before a provider reads it
                    RuntimeHelpers.RunClassConstructor(typeof(UserProfile).TypeHandle);
                    this.wrappers = ProfileManager.Providers.Cast<ProfileProvider>().Where(provider => provider != this)
                        .Select(provider => new ProfileProviderWrapper(provider)).ToList();
                }

                return this.wrappers;
            }
        }

        public override int DeleteProfiles(ProfileInfoCollection profiles)
        {
            return this.Wrappers.Sum(wrapper => wrapper.Provider.DeleteProfiles(profiles));
        }

        public override int DeleteProfiles(string[] usernames)
        {
            return this.Wrappers.Sum(wrapper => wrapper.Provider.DeleteProfiles(usernames));
        }

        public override int DeleteInactiveProfiles(ProfileAuthenticationOption authenticationOption, DateTime userInactiveSinceDate)
        {
            return this.Wrappers.Sum(wrapper => wrapper.Provider.DeleteInactiveProfiles(authenticationOption, userInactiveSinceDate));
        }

        public override ProfileInfoCollection GetAllProfiles(ProfileAuthenticationOption authenticationOption, int pageIndex, int pageSize, out int totalRecords)
        {
            return this.GetPage(provider => provider.GetAllProfiles(authenticationOption, 0, int.MaxValue, out _), pageIndex, pageSize, out totalRecords);
        }

        public override ProfileInfoCollection GetAllInactiveProfiles(ProfileAuthenticationOption authenticationOption, DateTime userInactiveSinceDate, int pageIndex, int pageSize, out int totalRecords)
        {
            return this.GetPage(provider => provider.GetAllInactiveProfiles(authenticationOption, userInactiveSinceDate, 0, int.MaxValue, out _), pageIndex, pageSize, out totalRecords);
        }

        public override ProfileInfoCollection FindProfilesByUserName(ProfileAuthenticationOption authenticationOption, string usernameToMatch, int pageIndex, int pageSize, out int totalRecords)
        {
            return this.GetPage(provider => provider.FindProfilesByUserName(authenticationOption, usernameToMatch, 0, int.MaxValue, out _), pageIndex, pageSize, out totalRecords);
        }

        public override ProfileInfoCollection FindInactiveProfilesByUserName(ProfileAuthenticationOption authenticationOption, string usernameToMatch, DateTime userInactiveSinceDate, int pageIndex, int pageSize, out int totalRecords)
        {
            return this.GetPage(provider => provider.FindInactiveProfilesByUserName(authenticationOption, usernameToMatch, userInactiveSinceDate, 0, int.MaxValue, out _), pageIndex, pageSize, out totalRecords);
        }

        /// <summary>
        /// One page of every wrapper's records in provider order, one record per user name (the first
        /// provider's: a ProfileInfoCollection refuses a second one); totalRecords counts them all.
        /// </summary>
        private ProfileInfoCollection GetPage(Func<ProfileProvider, ProfileInfoCollection> list, int pageIndex, int pageSize, out int totalRecords)
        {
            var records = this.Wrappers.SelectMany(wrapper => list(wrapper.Provider).Cast<ProfileInfo>()).ToList();
            totalRecords = records.Count;
            var page = new ProfileInfoCollection();
            foreach (var record in records.Skip((int)Math.Min((long)pageIndex * pageSize, int.MaxValue)).Take(pageSize))
            {
                if (page[record.UserName] == null)
                {
                    page.Add(record);
                }
            }

            return page;
        }
    }

    /// <summary>
    /// A profile provider the switching provider works through.
    /// </summary>
    public class ProfileProviderWrapper
    {
        public ProfileProviderWrapper(ProfileProvider provider)
        {
            this.Provider = provider;
        }

        public ProfileProvider Provider { get; private set; }

        /// <summary>
        /// The context as the wrapped provider sees it: its own copy, with the user name without a
        /// "domain\" prefix.
        /// </summary>
        public SettingsContext Localize(SettingsContext context)
        {
            var result = new SettingsContext();
            foreach (DictionaryEntry entry in context)
            {
                result[entry.Key] = entry.Value;
            }

            var userName = context["UserName"] as string;
            if (userName != null)
            {
                result["UserName"] = userName.Substring(userName.IndexOf('\\') + 1);
            }

            return result;
        }
    }

    /// <summary>
    /// The user profile: properties of the profile section, and custom properties kept beside them.
    /// </summary>
    public class UserProfile : ProfileBase
    {
        private readonly Dictionary<string, string> customProperties = new Dictionary<string, string>();

        private SettingsPropertyValueCollection values;

        // Mono's ProfileBase builds its property schema without the customProviderData of
        // <profile><properties> and adds each property of the profile class once per class declaring it
        // (an overridden one twice, which fails); the .NET Framework keeps customProviderData and counts
        // a property once. So the schema is set here, before Mono builds one: the configured properties.
        static UserProfile()
        {
            var section = (ProfileSection)WebConfigurationManager.GetSection("system.web/profile");
            var properties = new SettingsPropertyCollection();
            foreach (ProfilePropertySettings setting in section.PropertySettings)
            {
                var attributes = new SettingsAttributeDictionary { { "AllowAnonymous", setting.AllowAnonymous }, { "CustomProviderData", setting.CustomProviderData } };
                properties.Add(new SettingsProperty(setting.Name, Type.GetType(setting.Type), ProfileManager.Provider, setting.ReadOnly,
                    setting.DefaultValue, (SettingsSerializeAs)setting.SerializeAs, attributes, false, true));
            }

            properties.SetReadOnly();
            typeof(ProfileBase).GetField("_properties", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, properties);
        }

        public virtual string ProfileItemId
        {
            get { return this.GetPropertyValueCore("ProfileItemId") as string ?? string.Empty; }
            set { this.SetPropertyValueCore("ProfileItemId", value); }
        }

        public virtual string FullName
        {
            get { return this.GetCustomProperty("FullName"); }
            set { this.SetCustomProperty("FullName", value); }
        }

        public virtual string GetCustomProperty(string propertyName)
        {
            string value;
            return this.customProperties.TryGetValue(propertyName, out value) ? value : string.Empty;
        }

        public virtual void SetCustomProperty(string propertyName, string value)
        {
            this.customProperties[propertyName] = value;
        }

        // Mono's ProfileBase hands the provider its static read-only property collection on load and
        // its live value collection on save (a provider removes from them what it handled, which Mono
        // then fails on), and fails reading a property no provider gave a value for. The .NET
        // Framework hands providers copies: this profile loads and saves its values itself, on copies.
        public override SettingsPropertyValueCollection PropertyValues
        {
            get
            {
                if (this.values == null)
                {
                    var properties = new SettingsPropertyCollection();
                    foreach (SettingsProperty property in Properties)
                    {
                        properties.Add(property);
                    }

                    this.values = ProfileManager.Provider.GetPropertyValues(this.CreateContext(), properties);
                }

                return this.values;
            }
        }

        public override object this[string propertyName]
        {
            get { return this.GetPropertyValueCore(propertyName); }
            set { this.SetPropertyValueCore(propertyName, value); }
        }

        public override void Save()
        {
            var changed = new SettingsPropertyValueCollection();
            foreach (SettingsPropertyValue value in this.PropertyValues)
            {
                if (value.IsDirty)
                {
                    changed.Add(value);
                }
            }

            ProfileManager.Provider.SetPropertyValues(this.CreateContext(), changed);
        }

        private SettingsContext CreateContext()
        {
            return new SettingsContext { ["UserName"] = this.UserName, ["IsAuthenticated"] = !this.IsAnonymous };
        }

        /// <summary>The value of a property of the profile section; null for an undeclared one.</summary>
        protected object GetPropertyValueCore(string propertyName)
        {
            var value = Properties[propertyName] == null ? null : this.PropertyValues[propertyName];
            return value == null ? null : value.PropertyValue;
        }

        /// <summary>Throws SettingsPropertyNotFoundException for an undeclared property.</summary>
        protected void SetPropertyValueCore(string propertyName, object value)
        {
            if (Properties[propertyName] == null)
            {
                throw new SettingsPropertyNotFoundException(propertyName);
            }

            if (this.PropertyValues[propertyName] == null)
            {
                this.PropertyValues.Add(new SettingsPropertyValue(Properties[propertyName]));
            }

            this.PropertyValues[propertyName].PropertyValue = value;
        }
    }
}

namespace Sitecore.Security.Accounts
{
    /// <summary>
    /// A membership user as the host hands it out, wrapping the user of the provider that holds it.
    /// </summary>
    public class MembershipUserWrapper : MembershipUser
    {
        public MembershipUserWrapper(MembershipUser innerUser, string providerName)
            : base(providerName, innerUser.UserName, innerUser.ProviderUserKey, innerUser.Email, innerUser.PasswordQuestion, innerUser.Comment,
                innerUser.IsApproved, innerUser.IsLockedOut, innerUser.CreationDate, innerUser.LastLoginDate, innerUser.LastActivityDate,
                innerUser.LastPasswordChangedDate, innerUser.LastLockoutDate)
        {
            this.InnerUser = innerUser;
        }

        public MembershipUser InnerUser { get; private set; }
    }

    /// <summary>
    /// The host's membership provider: does the work through the provider named by realProviderName
    /// and hands out its users as MembershipUserWrapper.
    /// </summary>
    public class WrappingMembershipProvider : MembershipProvider
    {
        private string realProviderName;

        private MembershipProvider RealProvider
        {
            get { return Membership.Providers[this.realProviderName]; }
        }

        public override void Initialize(string name, NameValueCollection config)
        {
            this.realProviderName = config["realProviderName"];
            config.Remove("realProviderName");
            base.Initialize(name, config);
        }

        private MembershipUser Wrap(MembershipUser user)
        {
            return user == null ? null : new MembershipUserWrapper(user, this.Name);
        }

        private MembershipUserCollection Wrap(MembershipUserCollection users)
        {
            var result = new MembershipUserCollection();
            foreach (MembershipUser user in users)
            {
                result.Add(this.Wrap(user));
            }

            return result;
        }

        public override string ApplicationName
        {
            get { return this.RealProvider.ApplicationName; }
            set { this.RealProvider.ApplicationName = value; }
        }

        public override bool EnablePasswordReset => this.RealProvider.EnablePasswordReset;

        public override bool EnablePasswordRetrieval => this.RealProvider.EnablePasswordRetrieval;

        public override int MaxInvalidPasswordAttempts => this.RealProvider.MaxInvalidPasswordAttempts;

        public override int MinRequiredNonAlphanumericCharacters => this.RealProvider.MinRequiredNonAlphanumericCharacters;

        public override int MinRequiredPasswordLength => this.RealProvider.MinRequiredPasswordLength;

        public override int PasswordAttemptWindow => this.RealProvider.PasswordAttemptWindow;

        public override MembershipPasswordFormat PasswordFormat => this.RealProvider.PasswordFormat;

        public override string PasswordStrengthRegularExpression => this.RealProvider.PasswordStrengthRegularExpression;

        public override bool RequiresQuestionAndAnswer => this.RealProvider.RequiresQuestionAndAnswer;

        public override bool RequiresUniqueEmail => this.RealProvider.RequiresUniqueEmail;

        public override bool ChangePassword(string username, string oldPassword, string newPassword) =>
            this.RealProvider.ChangePassword(username, oldPassword, newPassword);

        public override bool ChangePasswordQuestionAndAnswer(string username, string password, string newPasswordQuestion, string newPasswordAnswer) =>
            this.RealProvider.ChangePasswordQuestionAndAnswer(username, password, newPasswordQuestion, newPasswordAnswer);

        public override MembershipUser CreateUser(string username, string password, string email, string passwordQuestion, string passwordAnswer,
            bool isApproved, object providerUserKey, out MembershipCreateStatus status) =>
            this.Wrap(this.RealProvider.CreateUser(username, password, email, passwordQuestion, passwordAnswer, isApproved, providerUserKey, out status));

        public override bool DeleteUser(string username, bool deleteAllRelatedData) => this.RealProvider.DeleteUser(username, deleteAllRelatedData);

        public override MembershipUserCollection FindUsersByEmail(string emailToMatch, int pageIndex, int pageSize, out int totalRecords) =>
            this.Wrap(this.RealProvider.FindUsersByEmail(emailToMatch, pageIndex, pageSize, out totalRecords));

        public override MembershipUserCollection FindUsersByName(string usernameToMatch, int pageIndex, int pageSize, out int totalRecords) =>
            this.Wrap(this.RealProvider.FindUsersByName(usernameToMatch, pageIndex, pageSize, out totalRecords));

        public override MembershipUserCollection GetAllUsers(int pageIndex, int pageSize, out int totalRecords) =>
            this.Wrap(this.RealProvider.GetAllUsers(pageIndex, pageSize, out totalRecords));

        public override int GetNumberOfUsersOnline() => this.RealProvider.GetNumberOfUsersOnline();

        public override string GetPassword(string username, string answer) => this.RealProvider.GetPassword(username, answer);

        public override MembershipUser GetUser(string username, bool userIsOnline) => this.Wrap(this.RealProvider.GetUser(username, userIsOnline));

        public override MembershipUser GetUser(object providerUserKey, bool userIsOnline) => this.Wrap(this.RealProvider.GetUser(providerUserKey, userIsOnline));

        public override string GetUserNameByEmail(string email) => this.RealProvider.GetUserNameByEmail(email);

        public override string ResetPassword(string username, string answer) => this.RealProvider.ResetPassword(username, answer);

        public override bool UnlockUser(string userName) => this.RealProvider.UnlockUser(userName);

        /// <summary>Writes the wrapper's e-mail, comment and approval through its inner user.</summary>
        public override void UpdateUser(MembershipUser user)
        {
            var innerUser = ((MembershipUserWrapper)user).InnerUser;
            innerUser.Email = user.Email;
            innerUser.Comment = user.Comment;
            innerUser.IsApproved = user.IsApproved;
            this.RealProvider.UpdateUser(innerUser);
        }

        public override bool ValidateUser(string username, string password) => this.RealProvider.ValidateUser(username, password);
    }
}
