using System;
using System.Configuration;
using System.Configuration.Provider;
using System.Web;
using System.Web.Configuration;
using System.Web.Security;
using System.Web.Hosting;
using System.DirectoryServices;
using System.Collections.Specialized;
using System.Collections.Generic;
using System.Diagnostics;
using System.Web.Profile;

using Sitecore.Security.Accounts;

namespace LightLDAP
{
    /// <summary>
    /// Profile provider that keeps selected profile properties as attributes on the user's
    /// directory object. Only properties whose customProviderData starts with "ad|" are handled
    /// here; users are resolved through the membership provider registered under this provider's
    /// own name.
    /// </summary>
    public class SitecoreADProfileProvider : ProfileProvider
    {
        private DirectoryEntry root;
        private ADTypeMapper typeMapper;
        private List<string> propertyNames;
        private string applicationName;

        /// <summary>
        /// Connection string name, username and password are consumed and removed from config
        /// before base.Initialize, so the base class does not see them as unrecognized attributes.
        /// </summary>
        public override void Initialize(string name, NameValueCollection config)
        {
            #region Parameters validation
            if (config == null)
            {
                throw new ArgumentNullException("config");
            }

            // An empty provider name falls back to "ad", which also becomes the key used to look
            // up the matching membership provider.
            if (String.IsNullOrEmpty(name))
            {
                name = "ad";
                ConditionLog.Debug("SitecoreADProfileProvider.Initialize - Name has been changed: {0}", name);
            }
            #endregion

            #region Get / remove the connection string parameters
            var connectionStringName = config["connectionStringName"];

            if (String.IsNullOrEmpty(connectionStringName))
            {
                throw new ProviderException("Missing or empty connection string");
            }

            // Both checks are needed: a name that is present but unknown is reported separately
            // from a name that is missing.
            if (WebConfigurationManager.ConnectionStrings[connectionStringName] == null)
            {
                throw new ProviderException("Missing connection string");
            }
            config.Remove("connectionStringName");
            #endregion

            #region Connect to LDAP
            var connectionString = WebConfigurationManager.ConnectionStrings[connectionStringName].ConnectionString;
            if (String.IsNullOrEmpty(connectionString))
            {
                throw new ProviderException("Empty connection string");
            }

            var username = config["username"];
            var password = config["password"];

            // The root entry is bound with the configured credentials; every search in this
            // provider starts from it.
            this.root = new DirectoryEntry(connectionString, username, password);

            config.Remove("username");
            config.Remove("password");
            #endregion

            // Must run before SetupCustomPropertyNames, which relies on the initialized base
            // state.
            base.Initialize(name, config);
            SetupCustomPropertyNames(); // should be after base.Initialize to have a right application
        }

        /// <summary>
        /// Rebuilds the list of directory-backed property names from the profile section, in schema
        /// order. A property with empty customProviderData, or one without the "ad|" prefix, is
        /// skipped and left to other providers.
        /// </summary>
        private void SetupCustomPropertyNames()
        {
            this.typeMapper = ADTypeMapper.Mapper;
            this.propertyNames = new List<string>();
            // Reads the profile schema from the "/aspnet" configuration path, not from the current
            // request path.
            var configuration = WebConfigurationManager.OpenWebConfiguration("/aspnet");
            var profileSection = (ProfileSection)configuration.GetSection("system.web/profile");
            foreach (ProfilePropertySettings property in profileSection.PropertySettings)
            {
                if (String.IsNullOrEmpty(property.CustomProviderData) || !property.CustomProviderData.StartsWith("ad|"))
                {
                    ConditionLog.Debug("SitecoreADProfileProvider.SetupCustomPropertyNames - the property {0} is not AD property", property.Name);
                    continue;
                }

                ConditionLog.Debug("SitecoreADProfileProvider.SetupCustomPropertyNames - adding the AD property {0}", property.Name);
                this.propertyNames.Add(property.Name);
            }
        }

        /// <summary>
        /// The inactivity test always compares DateTime.Now against the cutoff, so only a cutoff at
        /// or after the current time matches any profile. The authentication option is ignored.
        /// </summary>
        public override int DeleteInactiveProfiles(ProfileAuthenticationOption authenticationOption, DateTime userInactiveSinceDate)
        {
            int profilesCount = 0;

            int numberOfUsers;
            // Loads every user in one page of size Int32.MaxValue, so cost grows with directory
            // size times the number of directory properties.
            var users = Membership.Providers[this.Name].GetAllUsers(0, Int32.MaxValue, out numberOfUsers);

            foreach (MembershipUser user in users)
            {
                if (this.HasProfile(user) && this.GetLastUpdatedDate(user) <= userInactiveSinceDate)
                {
                    ConditionLog.Debug("SitecoreADProfileProvider.DeleteInactiveProfiles - deleting the profile of a user {0}", user.UserName);
                    profilesCount += this.DeleteProfile(user.UserName);
                }
            }

            ConditionLog.Debug("SitecoreADProfileProvider.DeleteInactiveProfiles - the number of inactive profiles deleted: {0}", profilesCount);

            return profilesCount;
        }

        public override int DeleteProfiles(string[] usernames)
        {
            // Deleting AD profiles of all users from the usernames list
            int profilesCount = 0;

            foreach (string username in usernames)
            {
                ConditionLog.Debug("SitecoreADProfileProvider.DeleteProfiles - deleting the profile of a user {0}", username);
                profilesCount += this.DeleteProfile(username);
            }

            ConditionLog.Debug("SitecoreADProfileProvider.DeleteProfiles - the number of profiles deleted: {0}", profilesCount);

            return profilesCount;
        }

        public override int DeleteProfiles(ProfileInfoCollection profiles)
        {
            // Deleting AD profiles of all users from the profiles list
            int profilesCount = 0;

            foreach (ProfileInfo profile in profiles)
            {
                ConditionLog.Debug("SitecoreADProfileProvider.DeleteProfiles - deleting the profile of a user {0}", profile.UserName);
                profilesCount += this.DeleteProfile(profile.UserName);
            }

            ConditionLog.Debug("SitecoreADProfileProvider.DeleteProfiles - the number of profiles deleted: {0}", profilesCount);

            return profilesCount;
        }

        /// <summary>
        /// Returns 1 if at least one attribute was cleared and 0 if the user is unknown or every
        /// write failed. Failures are logged per property and do not stop the loop.
        /// </summary>
        private int DeleteProfile(string username)
        {
            // A user's profile is set of AD properties. When profile is being deleted these properties are being cleaned in AD:
            // all values are NULL (even bool type properties)

            int profilesCount = 0;

            var user = Membership.Providers[this.Name].GetUser(username, false);

            // Getting all user's property from AD        
            if (user != null)
            {                
                ConditionLog.Debug("SitecoreADProfileProvider.DeleteProfile - the user {0} was found", user.UserName);

                // The account name is escaped so that characters such as '*' or '(' in a username
                // cannot widen or break the LDAP filter.
                var searcher = new DirectorySearcher(this.root, string.Format("(&(objectCategory=person)({0}={1}))", Constants.ENTITY_NAME, EscapeFilterValue(user.UserName)));
                var userResult = searcher.FindOne();

                // A user known to membership but missing from the directory fails this assertion
                // and throws rather than returning 0.
                Sitecore.Diagnostics.Assert.IsNotNull(userResult, "The user is no longer present in a storage");
                               
                var adUser = userResult.GetDirectoryEntry();

                // iterating properties of the user's profile
                foreach (var propertyName in this.propertyNames)
                {    
                    var property = new ADSettingsProperty(ProfileBase.Properties[propertyName]);

                    // cleaning AD property of the user's profile                                            
                    try
                    {                        
                        ConditionLog.Debug("SitecoreADProfileProvider.DeleteProfile - trying to \"delete\" a property {0} from the user's {1} profile", propertyName, username);
                                                
                        // InvokeSet with a single null clears the attribute whatever its type,
                        // booleans included; the cleared attributes are committed below.
                        adUser.InvokeSet(property.ADName, new object[] { null });
                        profilesCount = 1;
                    }
                    catch
                    {
                        Sitecore.Diagnostics.Log.Fatal(string.Format("Failed to set property {0}", propertyName), this);
                    }
                }

                adUser.CommitChanges();
                adUser.Close();
            }

            return profilesCount;
        }

        /// <summary>
        /// Filters the full list in memory and then slices out the page. totalRecords is the match
        /// count before paging.
        /// </summary>
        public override ProfileInfoCollection FindInactiveProfilesByUserName(ProfileAuthenticationOption authenticationOption, string usernameToMatch, DateTime userInactiveSinceDate, int pageIndex, int pageSize, out int totalRecords)
        {
            #region Parameters validation

            if (pageIndex < 0)
            {
                throw new ArgumentException("The pageIndex parameter can't be negative");
            }

            if (pageSize < 1)
            {
                throw new ArgumentException("The pageSize parameter can't be less than 1");
            }

            // Guards pageIndex * pageSize + pageSize against overflow. For example, with pageSize
            // 10 the largest allowed pageIndex is (2147483647 - 9) / 10 = 214748363.
            if ((Int32.MaxValue - pageSize + 1) / pageSize < pageIndex)
            {
                throw new ArgumentException("The pageIndex or pageSize parameters exceed the upper limit");
            }

            #endregion

            // getting all users in AD that match usernameToMatch pattern and checking if they have AD profiles

            totalRecords = 0;

            var profiles = new ProfileInfoCollection();

            int numberOfUsers;
            var users = Membership.Providers[this.Name].FindUsersByName(usernameToMatch, 0, Int32.MaxValue, out numberOfUsers);
            foreach (MembershipUser user in users)
            {
                if (this.HasProfile(user) && this.GetLastUpdatedDate(user) <= userInactiveSinceDate)
                {
                    // if the user has AD profile we'll return info about this profile (creating an entry in the collection)
                    ConditionLog.Debug("SitecoreADProfileProvider.FindInactiveProfileByUserName - searching for a profile of a user {0}", user.UserName);

                    // Both the last-updated date and the size come from helpers that do not depend
                    // on the user: the date is always "now" and the size is the schema total.
                    var profileInfo = new ProfileInfo(user.UserName, false, user.LastActivityDate, this.GetLastUpdatedDate(user), this.GetProfileSize());

                    if (profileInfo != null)
                    {
                        ConditionLog.Debug("SitecoreADProfileProvider.FindInactiveProfilesByUserName - the profile of a user {0} was found", user.UserName);

                        profiles.Add(profileInfo);
                    }
                }
            }

            totalRecords += profiles.Count;

            ConditionLog.Debug("SitecoreADProfileProvider.FindInactiveProfilesByUserName - the number of profiles found: {0}", totalRecords);

            // returning the collection with a requested number of AD profiles
            return this.GetRequestedPage(profiles, pageIndex, pageSize);
        }

        public override ProfileInfoCollection FindProfilesByUserName(ProfileAuthenticationOption authenticationOption, string usernameToMatch, int pageIndex, int pageSize, out int totalRecords)
        {
            #region Parameters validation

            if (pageIndex < 0)
            {
                throw new ArgumentException("The pageIndex parameter can't be negative");
            }

            if (pageSize < 1)
            {
                throw new ArgumentException("The pageSize parameter can't be less than 1");
            }

            if ((Int32.MaxValue - pageSize + 1) / pageSize < pageIndex)
            {
                throw new ArgumentException("The pageIndex or pageSize parameters exceed the upper limit");
            }

            #endregion

            // getting all users in AD that match usernameToMatch pattern and checking if they have AD profiles

            totalRecords = 0;

            var profiles = new ProfileInfoCollection();

            int numberOfUsers;
            var users = Membership.Providers[this.Name].FindUsersByName(usernameToMatch, 0, Int32.MaxValue, out numberOfUsers);
            foreach (MembershipUser user in users)
            {
                if (this.HasProfile(user))
                {
                    // if the user has AD profile we'll return info about this profile (creating an entry in the collection)
                    ConditionLog.Debug("SitecoreADProfileProvider.FindProfileByUserName - searching for a profile of a user {0}", user.UserName);

                    var profileInfo = new ProfileInfo(user.UserName, false, user.LastActivityDate, this.GetLastUpdatedDate(user), this.GetProfileSize());

                    if (profileInfo != null)
                    {
                        ConditionLog.Debug("SitecoreADProfileProvider.FindProfilesByUserName - the profile of a user {0} was found", user.UserName);

                        profiles.Add(profileInfo);
                    }
                }
            }

            totalRecords += profiles.Count;

            ConditionLog.Debug("SitecoreADProfileProvider.FindProfilesByUserName - the number of profiles found: {0}", totalRecords);

            // returning the collection with a requested number of AD profiles
            return this.GetRequestedPage(profiles, pageIndex, pageSize);
        }

        public override ProfileInfoCollection GetAllInactiveProfiles(ProfileAuthenticationOption authenticationOption, DateTime userInactiveSinceDate, int pageIndex, int pageSize, out int totalRecords)
        {
            #region Parameters validation

            if (pageIndex < 0)
            {
                throw new ArgumentException("The pageIndex parameter can't be negative");
            }

            if (pageSize < 1)
            {
                throw new ArgumentException("The pageSize parameter can't be less than 1");
            }

            if ((Int32.MaxValue - pageSize + 1) / pageSize < pageIndex)
            {
                throw new ArgumentException("The pageIndex or pageSize parameters exceed the upper limit");
            }

            #endregion

            // getting all users in the AD then checking if they have AD profiles

            totalRecords = 0;

            var profiles = new ProfileInfoCollection();

            int numberOfUsers;
            var users = Membership.Providers[this.Name].GetAllUsers(0, Int32.MaxValue, out numberOfUsers);
            foreach (MembershipUser user in users)
            {
                if (this.HasProfile(user) && this.GetLastUpdatedDate(user) <= userInactiveSinceDate)
                {
                    // if the user has AD profile we'll return info about this profile (creating an entry in the collection)
                    ConditionLog.Debug("SitecoreADProfileProvider.GetAllInactiveProfiles - searching for a profile of a user {0}", user.UserName);

                    var profileInfo = new ProfileInfo(user.UserName, false, user.LastActivityDate, this.GetLastUpdatedDate(user), this.GetProfileSize());

                    if (profileInfo != null)
                    {
                        ConditionLog.Debug("SitecoreADProfileProvider.GetAllInactiveProfiles - the profile of a user {0} was found", user.UserName);

                        profiles.Add(profileInfo);
                    }
                }
            }

            totalRecords += profiles.Count;

            ConditionLog.Debug("SitecoreADProfileProvider.GetAllInactiveProfiles - the number of profiles found: {0}", totalRecords);

            // returning the collection with a requested number of AD profiles
            return this.GetRequestedPage(profiles, pageIndex, pageSize);
        }

        /// <summary>
        /// Returns items [pageIndex*pageSize, min(that + pageSize, Count)). A start past the end
        /// yields an empty collection. For example, 25 profiles with pageIndex 2 and pageSize 10
        /// give indices 20 to 24.
        /// </summary>
        private ProfileInfoCollection GetRequestedPage(ProfileInfoCollection profiles, int pageIndex, int pageSize)
        {
            int startIndex = pageIndex * pageSize;

            ConditionLog.Debug("SitecoreADProfileProvider.GetRequestedPage - startIndex: {0}", startIndex);

            int afterLastIndex = ((startIndex + pageSize) > profiles.Count) ? profiles.Count : (startIndex + pageSize);

            ConditionLog.Debug("SitecoreADProfileProvider.GetRequestedPage - afterLastIndex: {0}", afterLastIndex);

            // The collection is copied into an array because ProfileInfoCollection is keyed by
            // username and has no positional indexer.
            var profileArray = new ProfileInfo[profiles.Count];

            int j = 0;
            foreach (ProfileInfo profile in profiles)
            {
                profileArray[j] = profile;
                j++;
            }

            var result = new ProfileInfoCollection();

            for (int i = startIndex; i < afterLastIndex; i++)
            {
                ConditionLog.Debug("SitecoreADProfileProvider.GetRequestedPage - adding profile to a page; index: {0}  username: {1}", i, profileArray[i].UserName);
                result.Add(profileArray[i]);
            }

            return result;
        }

        public override ProfileInfoCollection GetAllProfiles(ProfileAuthenticationOption authenticationOption, int pageIndex, int pageSize, out int totalRecords)
        {
            #region Parameters validation

            if (pageIndex < 0)
            {
                throw new ArgumentException("The pageIndex parameter can't be negative");
            }

            if (pageSize < 1)
            {
                throw new ArgumentException("The pageSize parameter can't be less than 1");
            }

            if ((Int32.MaxValue - pageSize + 1) / pageSize < pageIndex)
            {
                throw new ArgumentException("The pageIndex or pageSize parameters exceed the upper limit");
            }

            #endregion

            // getting all users in the AD then checking if they have AD profiles

            totalRecords = 0;

            var profiles = new ProfileInfoCollection();

            int numberOfUsers;
            var users = Membership.Providers[this.Name].GetAllUsers(0, Int32.MaxValue, out numberOfUsers);
            foreach (MembershipUser user in users)
            {

                if (this.HasProfile(user))
                {
                    // if the user has AD profile we'll return info about this profile (creating an entry in the collection)
                    ConditionLog.Debug("SitecoreADProfileProvider.GetAllProfiles - searching for a profile of a user {0}", user.UserName);

                    var profileInfo = new ProfileInfo(user.UserName, false, user.LastActivityDate, this.GetLastUpdatedDate(user), this.GetProfileSize());

                    if (profileInfo != null)
                    {
                        ConditionLog.Debug("SitecoreADProfileProvider.GetAllProfiles - the profile of a user {0} was found", user.UserName);

                        profiles.Add(profileInfo);
                    }
                }
            }

            totalRecords += profiles.Count;

            ConditionLog.Debug("SitecoreADProfileProvider.GetAllProfiles - the number of profiles found: {0}", totalRecords);

            // returning the collection with a requested number of AD profiles
            return this.GetRequestedPage(profiles, pageIndex, pageSize);
        }

        /// <summary>
        /// Sum of the declared sizes of all directory properties from the schema; the stored values
        /// are not measured.
        /// </summary>
        private int GetProfileSize()
        {
            int size = 0;

            foreach (var propertyName in this.propertyNames)
            {
                var property = new ADSettingsProperty(ProfileBase.Properties[propertyName]);
                size += property.Size;
            }

            ConditionLog.Debug("SitecoreADProfileProvider.GetProfileSize - size: {0}", size);

            return size;
        }

        /// <summary>
        /// Always returns the current time, so any cutoff earlier than now makes a profile count as
        /// active.
        /// </summary>
        private DateTime GetLastUpdatedDate(MembershipUser user)
        {
            // The problem: AD doesn't have an attribute that could store the last updating date/time of a user's profile; that's why
            // we don't support the LastUpdatedDate profile property by default.

            return DateTime.Now;
        }

        /// <summary>
        /// True as soon as any directory property holds a non-null value that is not an empty
        /// string. The user is searched again for each property, so a user without data costs one
        /// search per property.
        /// </summary>
        private bool HasProfile(MembershipUser user)
        {
            // getting an AD profile of the user we have the username for
            bool hasProfile = false;

            foreach (var propertyName in this.propertyNames)
            {
                var property = new ADSettingsProperty(ProfileBase.Properties[propertyName]);

                using var searcher = new DirectorySearcher(this.root, string.Format("(&(objectCategory=person)({0}={1}))", Constants.ENTITY_NAME, EscapeFilterValue(user.UserName)));
                var userResult = searcher.FindOne();
                if (userResult != null)
                {
                    using var adUser = userResult.GetDirectoryEntry();

                    try
                    {
                        var propertyValue = adUser.InvokeGet(property.ADName);

                        // Strings need a separate test so that an empty string counts as no data,
                        // while other non-null values such as false or 0 count as data.
                        if (propertyValue as string != null)
                        {
                            hasProfile = !string.IsNullOrEmpty(propertyValue as string);
                        }
                        else
                        {
                            hasProfile = (propertyValue != null);
                        }
                    }
                    catch
                    {
                        Sitecore.Diagnostics.Log.Error(string.Format("Failed to get the property {0}", property.Name), this);
                    }
                }

                if (hasProfile)
                {
                    ConditionLog.Debug("SitecoreADProfileProvider.HasProfile - the user {0} has AD profile", user.UserName);
                    break;
                }
            }

            return hasProfile;
        }

        /// <summary>
        /// Escapes the RFC 4515 special characters as \xx hex. Backslash must become \5c so that
        /// existing escapes are not read as filter syntax. A null input is returned unchanged.
        /// </summary>
        private static string EscapeFilterValue(string value)
        {
            // escaping the characters that have a special meaning in an LDAP search filter
            if (value == null)
            {
                return value;
            }

            var builder = new System.Text.StringBuilder();
            foreach (char character in value)
            {
                switch (character)
                {
                    case '\\':
                        builder.Append("\\5c");
                        break;
                    case '*':
                        builder.Append("\\2a");
                        break;
                    case '(':
                        builder.Append("\\28");
                        break;
                    case ')':
                        builder.Append("\\29");
                        break;
                    case '\0':
                        builder.Append("\\00");
                        break;
                    default:
                        builder.Append(character);
                        break;
                }
            }

            return builder.ToString();
        }

        public override int GetNumberOfInactiveProfiles(ProfileAuthenticationOption authenticationOption, DateTime userInactiveSinceDate)
        {
            int totalRecords = 0;

            // Requests a single page of Int32.MaxValue entries. The bounds check allows this
            // because (MaxValue - MaxValue + 1) / MaxValue = 0.
            return this.GetAllInactiveProfiles(authenticationOption, userInactiveSinceDate, 0, Int32.MaxValue, out totalRecords).Count;
        }

        #region Properties

        public override string ApplicationName
        {
            get
            {
                return applicationName;
            }
            set
            {
                applicationName = value;
            }
        }


        #endregion

        #region .NET profile core members

        /// <summary>
        /// Only users whose membership object is a SitecoreADMembershipUser are read. For anyone
        /// else an empty collection is returned and the properties stay in the collection for other
        /// providers.
        /// </summary>
        public override SettingsPropertyValueCollection GetPropertyValues(SettingsContext context, SettingsPropertyCollection collection)
        {
            var username = context["UserName"] as string;
            var values = new SettingsPropertyValueCollection();

            // if there's no username passed in it doesn't make sense to get any profile values, username usually is NULL when the browser is a search engine crawler
            if (username != null)
            {
                // if an AD profile was requested for a user
                if (Membership.Providers[this.Name].GetUser(username, false) is SitecoreADMembershipUser user)
                {
                    ConditionLog.Debug("SitecoreADProfileProvider.GetPropertyValues - the user {0} is AD user", user.UserName);

                    // searching for a user in AD by his name
                    var searcher = new DirectorySearcher(this.root, string.Format("(&(objectCategory=person)({0}={1}))", Constants.ENTITY_NAME, EscapeFilterValue(user.UserName)));
                    var userResult = searcher.FindOne();

                    Sitecore.Diagnostics.Assert.IsNotNull(userResult, "The user is no longer present in a storage");

                    var adUser = userResult.GetDirectoryEntry();

                    // for each AD-based property of the user we want to get a value from AD
                    foreach (ADSettingsProperty property in this.GetRelevantProperties(collection))
                    {

                        try
                        {
                            ConditionLog.Debug("SitecoreADProfileProvider.GetPropertyValues - trying to get a value of a property {0} ({1})", property.Name, property.ADName);

                            // creating a value of the proper type
                            var value = SettingsPropertyValueFactory.CreateSettingsPropertyValue(property);
                            // added before reading, so an unset attribute (InvokeGet throws) keeps the
                            // default value and the property can still be written
                            values.Add(value);

                            // setting the value
                            value.PropertyValue = adUser.InvokeGet(property.ADName);

                            // removing the property from the collection in case other providers will be used
                            collection.Remove(property.Name);
                        }
                        catch
                        {
                            Sitecore.Diagnostics.Log.Fatal(string.Format("Failed to get a property {0}", property.Name), this);
                        }
                    }

                    // The entry is closed only on the normal path; an assertion failure above
                    // leaves nothing open, because the entry is not yet obtained.
                    adUser.Close();
                }
            }

            return values;
        }

        /// <summary>
        /// Each property is written and committed separately, so one failure does not roll back
        /// properties already committed.
        /// </summary>
        public override void SetPropertyValues(SettingsContext context, SettingsPropertyValueCollection collection)
        {
            var username = context["UserName"] as string;

            // if there's no username passed in it doesn't make sense to set any profile values, username usually is NULL when the browser is a search engine crawler
            if (username != null)
            {
                // if an AD profile was requested for a user
                if (Membership.Providers[this.Name].GetUser(username, false) is SitecoreADMembershipUser user)
                {
                    ConditionLog.Debug("SitecoreADProfileProvider.SetPropertyValues - the user {0} is AD user", user.UserName);

                    // searching for a user in AD by his name
                    var searcher = new DirectorySearcher(this.root, string.Format("(&(objectCategory=person)({0}={1}))", Constants.ENTITY_NAME, EscapeFilterValue(user.UserName)));
                    var userResult = searcher.FindOne();

                    Sitecore.Diagnostics.Assert.IsNotNull(userResult, "The user is no longer present in a storage");

                    var adUser = userResult.GetDirectoryEntry();

                    // for each AD-based property value we want to set a value to AD
                    foreach (ADSettingsPropertyValue value in this.GetRelevantPropertyValues(collection))
                    {
                        try
                        {
                            // ToParamArray may throw on a null value (for example, unboxing null
                            // to bool); that lands in the catch and the property stays in the
                            // collection.
                            ConditionLog.Debug("SitecoreADProfileProvider.SetPropertyValues - trying to set a value to a property {0} ({1})", value.Property.Name, (value.Property as ADSettingsProperty).ADName);
                            // setting the property value
                            adUser.Properties[((ADSettingsProperty)value.Property).ADName].Value = value.ToParamArray();

                            // commit changes to AD
                            adUser.CommitChanges();
                            // removing the property from the collection in case other providers will be used
                            collection.Remove(value.Name);
                        }
                        catch
                        {
                            Sitecore.Diagnostics.Log.Fatal(string.Format("Failed to set property {0}", value.Property.Name), this);
                        }
                    }

                    adUser.Close();
                }
            }
        }

        /// <summary>
        /// Wraps each matching property as an ADSettingsProperty, so callers can read ADName and
        /// ADType.
        /// </summary>
        private SettingsPropertyCollection GetRelevantProperties(SettingsPropertyCollection inputProperties)
        {
            // from the input property collection we are interested in any AD properties
            var outputProperties = new SettingsPropertyCollection();
            foreach (SettingsProperty property in inputProperties)
            {
                if (ADSettingsProperty.IsADProperty(property))
                {
                    outputProperties.Add(new ADSettingsProperty(property));
                }
            }
            return outputProperties;
        }

        private SettingsPropertyValueCollection GetRelevantPropertyValues(SettingsPropertyValueCollection inputValues)
        {
            // from the input property values collection we are only interested in any property values that origin from AD
            var outputValues = new SettingsPropertyValueCollection();
            foreach (SettingsPropertyValue value in inputValues)
            {
                if (ADSettingsProperty.IsADProperty(value.Property))
                {
                    outputValues.Add(value);
                }
            }
            return outputValues;
        }

        #endregion
    }
}
