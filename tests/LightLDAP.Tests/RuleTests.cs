// The rules and error paths the jobs of part 003 rest on, and its own rules that need no host.
using System;
using System.Collections.Specialized;
using System.Configuration;
using System.Configuration.Provider;
using System.DirectoryServices;
using System.Linq;
using System.Reflection;
using System.Web.Profile;
using Xunit;

namespace LightLDAP.Tests
{
    /// <summary>
    /// Checks LightLDAP's rules without a running host: paging bounds, filter escaping,
    /// connection-string checks, primary and nested group resolution, DN parsing,
    /// directory-property typing and the merging of two profile records.
    /// </summary>
    public class RuleTests
    {
        /// <summary>
        /// Builds a new MembershipResolver on the test domain's root entry with the administrator's
        /// credentials; each call makes its own DirectoryEntry, so no resolver instance is shared
        /// between assertions.
        /// </summary>
        private static MembershipResolver Resolver()
        {
            return new MembershipResolver(new DirectoryEntry("LDAP://localhost/DC=example,DC=local", "EXAMPLE\\Administrator", "Passw0rd!"));
        }

        /// <summary>
        /// Gives a settings property named "Prop" whose CustomProviderData attribute holds the
        /// given text, which is what IsADProperty and the ADSettingsProperty constructor read in
        /// these tests.
        /// </summary>
        private static SettingsProperty Property(string customProviderData)
        {
            var property = new SettingsProperty("Prop");
            property.Attributes["CustomProviderData"] = customProviderData;
            return property;
        }

        /// <summary>
        /// Finds LightLDAP.DNParser by name in the assembly that holds MembershipResolver and
        /// invokes the static method whose single parameter matches the argument's runtime type, so
        /// a string picks the string overload; a null argument would throw at GetType before any
        /// call.
        /// </summary>
        private static object CallDNParser(string method, object argument)
        {
            Type parser = typeof(MembershipResolver).Assembly.GetType("LightLDAP.DNParser");
            return parser.GetMethod(method, new[] { argument.GetType() }).Invoke(null, new[] { argument });
        }

        /// <summary>
        /// Three requests the profile provider must refuse: a negative index, a zero page size, and
        /// an index for which (index + 1) × size, (214748364 + 1) × 10 = 2,147,483,650, passes
        /// Int32.MaxValue.
        /// </summary>
        [Theory]
        [InlineData(-1, 10)]
        [InlineData(0, 0)]
        [InlineData(214748364, 10)]
        public void ProfilePagingBoundsAreRefused(int pageIndex, int pageSize)
        {
            // Both paging entry points take the same bounds, so each case is checked against both;
            // total is only an out target and is never read.
            int total;
            Assert.Throws<ArgumentException>(() => new SitecoreADProfileProvider().GetAllProfiles(ProfileAuthenticationOption.All, pageIndex, pageSize, out total));
            Assert.Throws<ArgumentException>(() => new SitecoreADProfileProvider().FindProfilesByUserName(ProfileAuthenticationOption.All, "*", pageIndex, pageSize, out total));
        }

        /// <summary>
        /// Each value carries LDAP filter characters (*, parentheses, =). Once escaped they match
        /// only a literal name, so the wildcard role and the injected clause find nothing, and the
        /// lookups return false or an empty list. The fields after the call name are name/value
        /// pairs.
        /// </summary>
        [Theory]
        [InlineData("exists: False", "RoleExists", "role", "Edit*")]
        [InlineData("exists: False", "RoleExists", "role", "Editors)(sAMAccountName=*")]
        [InlineData("in role: False", "IsUserInRole", "user", "*", "role", "Editors")]
        [InlineData("roles: ", "GetRolesForUser", "user", "j*")]
        [InlineData("users: ", "FindUsersInRole", "role", "Domain Users", "pattern", "j(*")]
        public void FilterValuesAreEscaped(string result, string call, params string[] fields)
        {
            // The host runs with "do", the call name and the pairs, e.g. do RoleExists role Edit*,
            // and must print exactly the expected line followed by one newline.
            Assert.Equal(result + "\n", JobTests.Host(new[] { "do", call }.Concat(fields).ToArray()));
        }

        /// <summary>
        /// A null name and a name with no matching connection string give different messages, and
        /// both providers are checked the same way.
        /// </summary>
        [Theory]
        [InlineData(typeof(SitecoreADRoleProvider), null, "Missing or empty connection string")]
        [InlineData(typeof(SitecoreADRoleProvider), "Nope", "Missing connection string")]
        [InlineData(typeof(SitecoreADProfileProvider), null, "Missing or empty connection string")]
        [InlineData(typeof(SitecoreADProfileProvider), "Nope", "Missing connection string")]
        public void MissingConnectionStringIsRefused(Type providerType, string connectionStringName, string message)
        {
            // Providers are created through Activator so that one test body serves both types;
            // Initialize gets the provider name "ad".
            var provider = (ProviderBase)Activator.CreateInstance(providerType);
            var config = new NameValueCollection { { "connectionStringName", connectionStringName } };
            Assert.Equal(message, Assert.Throws<ProviderException>(() => provider.Initialize("ad", config)).Message);
        }

        [Fact]
        public void PrimaryGroupIsResolvedFromTheTokenGroups()
        {
            // A known user resolves to Domain Users and an unknown one to null, and the member
            // list of that primary group still holds the user, so primary membership counts from
            // both directions.
            Assert.Equal("Domain Users", Resolver().GetUserPrimaryGroup("jsmith"));
            Assert.Null(Resolver().GetUserPrimaryGroup("nobody"));
            Assert.Contains("jsmith", Resolver().GetRoleMembers("Domain Users"));
        }

        [Theory]
        [InlineData(false, false)]
        [InlineData(true, true)]
        public void NestedGroupCountsOnlyWithIndirectMembership(bool indirect, bool member)
        {
            // The second argument names the primary group, which is in the result either way;
            // Editors joins only through the indirect walk, because Authors is a member of
            // Editors.
            Assert.Equal(member, Resolver().IsUserInRole("agarcia", "Editors", indirect));
            Assert.Equal(indirect ? new[] { "Authors", "Domain Users", "Editors" } : new[] { "Authors", "Domain Users" },
                Resolver().GetUserMembership("agarcia", "Domain Users", indirect).OrderBy(name => name));
        }

        [Fact]
        public void NestedGroupsInACycleEnd()
        {
            // Authors is in Editors; putting Editors in Authors too closes the cycle
            var authors = new DirectoryEntry("LDAP://localhost/CN=Authors,OU=Groups,DC=example,DC=local", "EXAMPLE\\Administrator", "Passw0rd!");
            // ADSI's Add on a group entry takes the member's ADsPath and changes the live
            // directory, so the finally block has to undo it or later tests would see the cycle.
            authors.Invoke("Add", "LDAP://localhost/CN=Editors,OU=Groups,DC=example,DC=local");
            try
            {
                // The results are the same as without the cycle, which shows that the walk ends
                // and lists each group once.
                Assert.Equal(new[] { "Authors", "Domain Users", "Editors" }, Resolver().GetUserMembership("agarcia", "Domain Users", true).OrderBy(name => name));
                Assert.Equal(new[] { "agarcia", "bwilson", "jsmith", "mjones", "user8888" }, Resolver().GetRoleMembers("Editors", true).OrderBy(name => name));
                Assert.True(Resolver().IsUserInRole("agarcia", "Editors", true));
                // A user outside both groups stays outside even when the two groups contain each
                // other.
                Assert.False(Resolver().IsUserInRole("cbrown", "Editors", true));
            }
            finally
            {
                authors.Invoke("Remove", "LDAP://localhost/CN=Editors,OU=Groups,DC=example,DC=local");
            }
        }

        [Theory]
        [InlineData("LDAP://localhost/CN=Editors,OU=Groups,DC=example,DC=local", "CN=Editors,OU=Groups,DC=example,DC=local")]
        [InlineData("LDAP://localhost/OU=Groups,DC=example,DC=local", "OU=Groups,DC=example,DC=local")]
        [InlineData("LDAP://localhost/DC=example,DC=local", "DC=example,DC=local")]
        public void DNParserTakesTheDNFromAPath(string path, string dn)
        {
            // The server part of the ADsPath is dropped and the DN after it comes back unchanged,
            // down to the bare domain DN; Parse returns an object, so the comparison is made
            // through ToString.
            Assert.Equal(dn, CallDNParser("Parse", path).ToString());
        }

        [Theory]
        [InlineData("EXAMPLE\\jsmith", "jsmith")]
        [InlineData("jsmith", "jsmith")]
        public void DNParserTrimsTheDomain(string name, string trimmed)
        {
            // In a DOMAIN\name form everything up to and including the backslash is removed; a
            // bare name comes back as it is.
            Assert.Equal(trimmed, CallDNParser("TrimDomain", name));
        }

        /// <summary>
        /// "ad|type|name" splits into the directory type and the attribute. A bare "ad" falls back
        /// to type "unicode string" and the property's own name, Prop. The type then picks the
        /// value class.
        /// </summary>
        [Theory]
        [InlineData("ad|integer|countryCode", "integer", "countryCode", typeof(IntegerSettingsPropertyValue))]
        [InlineData("ad|boolean|msNPAllowDialin", "boolean", "msNPAllowDialin", typeof(BooleanSettingsPropertyValue))]
        [InlineData("ad", "unicode string", "Prop", typeof(StringSettingsPropertyValue))]
        public void ADPropertyIsParsedAndTyped(string customProviderData, string adType, string adName, Type valueType)
        {
            Assert.True(ADSettingsProperty.IsADProperty(Property(customProviderData)));
            var property = new ADSettingsProperty(Property(customProviderData));
            Assert.Equal(new[] { adType, adName }, new[] { property.ADType, property.ADName });
            Assert.IsType(valueType, SettingsPropertyValueFactory.CreateSettingsPropertyValue(property));
        }

        [Theory]
        [InlineData("AD|integer|countryCode")]
        [InlineData("sql|x")]
        [InlineData("")]
        public void OnlyAdMarksADirectoryProperty(string customProviderData)
        {
            // The marker is case-sensitive and must be exactly "ad", so "AD", another prefix and
            // empty text are all rejected.
            Assert.False(ADSettingsProperty.IsADProperty(Property(customProviderData)));
        }

        [Fact]
        public void UnknownDirectoryTypeIsRefused()
        {
            // A type that has no value class, such as date, makes the factory throw
            // ProviderException.
            Assert.Throws<ProviderException>(() => SettingsPropertyValueFactory.CreateSettingsPropertyValue(new ADSettingsProperty(Property("ad|date|whenCreated"))));
        }

        [Fact]
        public void SwitchingProviderMergesTwoRecordsOfAUser()
        {
            var early = new DateTime(2020, 1, 1);
            var late = new DateTime(2021, 1, 1);
            // GetMergedProfile is non-public, so it is fetched by reflection and invoked on a new
            // provider.
            MethodInfo merge = typeof(ADSwitchingProfileProvider).GetMethod("GetMergedProfile", BindingFlags.NonPublic | BindingFlags.Instance);
            // The first record has the later activity date; the second has the later update date
            // and IsAnonymous true. The merge keeps the later of each date, the second record's
            // true and the summed size, 100 + 40 = 140.
            var merged = (ProfileInfo)merge.Invoke(new ADSwitchingProfileProvider(),
                new object[] { new ProfileInfo("jsmith", false, late, early, 100), new ProfileInfo("jsmith", true, early, late, 40) });
            Assert.Equal(new object[] { "jsmith", true, late, late, 140 },
                new object[] { merged.UserName, merged.IsAnonymous, merged.LastActivityDate, merged.LastUpdatedDate, merged.Size });
        }
    }
}
