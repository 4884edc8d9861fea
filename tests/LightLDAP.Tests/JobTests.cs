// One test per job of parts 003 and 004, each from its start over HTTP against the running site (web/start,
// fresh sample directory): the host page calling Membership, Roles and the profile the way the host does
// (Mono's System.Web reads no provider configuration outside a hosted site), and the ADTest page's button.
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using Xunit;

namespace LightLDAP.Tests
{
    /// <summary>
    /// Drives the running site over HTTP and checks the text its pages print. Post sends a form
    /// given as name, value pairs in turn. Host posts to ldap-host.aspx and returns the decoded
    /// contents of its result element, which most tests compare with expected lines ending in a
    /// newline. The expected values rest on the sample directory's users and roles. Names created
    /// by a test get a random suffix, but Job6_ChangeRoles deletes the sample role Sales, so its
    /// checks on Sales hold only once per directory.
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// Base address of the site; request paths are appended to it, so they carry no leading
        /// slash.
        /// </summary>
        private const string Site = "http://127.0.0.1:8080/";

        /// <summary>
        /// Requests without timeouts nor idle time: Mono keeps the timer of each, even a disposed one, for its whole
        /// span, and a test domain full of them can hang the runner when it unloads the domain.
        /// </summary>
        private class Client : WebClient
        {
            protected override WebRequest GetWebRequest(Uri address)
            {
                HttpWebRequest request = (HttpWebRequest)base.GetWebRequest(address);
                request.Timeout = request.ReadWriteTimeout = request.ServicePoint.MaxIdleTime = System.Threading.Timeout.Infinite;
                return request;
            }
        }

        /// <summary>
        /// Fields alternate name and value: Post(p, "a", "1", "b", "2") sends a=1 and b=2, and an
        /// odd count throws on the missing value; the response bytes are read as UTF-8.
        /// </summary>
        private static string Post(string path, params string[] fields)
        {
            var values = new NameValueCollection();
            for (int i = 0; i < fields.Length; i += 2)
            {
                values.Add(fields[i], fields[i + 1]);
            }

            using (var client = new Client())
            {
                return Encoding.UTF8.GetString(client.UploadValues(Site + path, values));
            }
        }

        /// <summary>Calls the host page and returns what it printed.</summary>
        internal static string Host(params string[] fields)
        {
            string page = Post("ldap-host.aspx", fields);
            // Singleline lets the lazy group span newlines up to the first closing pre tag; when
            // the page has no such element, the group is empty and Host returns an empty string.
            return HttpUtility.HtmlDecode(Regex.Match(page, "<pre id=\"result\">(.*?)</pre>", RegexOptions.Singleline).Groups[1].Value);
        }

        private static string[] Names(string users)
        {
            // Takes the word after each "user: " in printed order, e.g. "user: a x\nuser: b y"
            // gives { "a", "b" }.
            return Regex.Matches(users, "user: (\\S+)").Cast<Match>().Select(match => match.Groups[1].Value).ToArray();
        }

        [Fact]
        public void Job1_ADTestButtonListsEachPageOfEachFilter()
        {
            // The first GET supplies the form, whose view state and event validation values are
            // posted back so that ASP.NET accepts the button click.
            string form = new Client().DownloadString(Site + "sitecore/admin/ADTest.aspx");
            // Reads the value attribute right after id="name" in the form; an absent field gives
            // an empty string.
            Func<string, string> hidden = name => Regex.Match(form, "id=\"" + name + "\" value=\"([^\"]*)\"").Groups[1].Value;
            string page = Post("sitecore/admin/ADTest.aspx", "__VIEWSTATE", hidden("__VIEWSTATE"), "__EVENTVALIDATION", hidden("__EVENTVALIDATION"), "Button1", "Run");

            // Each block is a filter and method heading, the total line and any run of user
            // paragraphs, with the wording matched as the page prints it. Key is "filter method"
            // and Text is the total, a colon and each user name followed by a space, e.g.
            // "3:sales8888 support8888 user8888 ".
            var blocks = Regex.Matches(page, "<p>Filter: ([^,]*), Method: (\\w+)</p><p[^>]*>Total Recors: (\\d+)</p>((?:<p[^>]*>User: [^<]*</p>)*)")
                .Cast<Match>().Select(m => new { Key = m.Groups[1].Value + " " + m.Groups[2].Value, Text = m.Groups[3].Value + ":" + Regex.Replace(m.Groups[4].Value, "<p[^>]*>User: ([^<]*)</p>", "$1 ") }).ToList();
            // 45 blocks in groups of exactly 5 means 9 distinct filter and method pairs, each
            // listed 5 times.
            Assert.Equal(45, blocks.Count);
            Assert.All(blocks.GroupBy(block => block.Key), group => Assert.Equal(5, group.Count()));
            Assert.All(blocks.Where(block => block.Key == "*8888* FirstPage"), block => Assert.Equal("3:sales8888 support8888 user8888 ", block.Text));
            // "3:" means a total of 3 but no user on that page.
            Assert.All(blocks.Where(block => block.Key == "*046* SecondPage"), block => Assert.Equal("3:", block.Text));
            // For the match-all filter only the total's digits and the first two users of the
            // second page are fixed.
            Assert.All(blocks.Where(block => block.Key == "* SecondPage"), block => Assert.Matches("^\\d+:mjones nmartin ", block.Text));
        }

        [Theory]
        [InlineData("jsmith", "Passw0rd!", "True")]
        [InlineData("jsmith", "wrong", "False")]
        [InlineData("tlee", "Passw0rd!", "False")]
        public void Job2_SignIn(string user, string password, string valid)
        {
            // The host prints "valid: True" or "valid: False"; tlee is refused even with the
            // password that works for jsmith.
            Assert.Equal("valid: " + valid + "\n", Host("do", "ValidateUser", "user", user, "password", password));
        }

        [Fact]
        public void Job3_Users()
        {
            string user = Host("do", "GetUser", "user", "jsmith");
            // The key is printed as a Windows security identifier, whose domain accounts start
            // with S-1-5-21-.
            Assert.StartsWith("user: jsmith key=S-1-5-21-", user);
            Assert.Contains("email=john.smith@example.local", user);
            // Looking the user up by the printed key must print exactly the same text.
            Assert.Equal(user, Host("do", "GetUserByKey", "key", Regex.Match(user, "key=(\\S+)").Groups[1].Value));
            // The first 24 characters are "total: 3\n" (9) and "user: user8888 " (15). Page 1 of
            // size 2 starting with the third of the three names ADTest lists for *8888* means
            // pages count from 0.
            Assert.Equal("total: 3\nuser: user8888 ", Host("do", "FindUsersByName", "pattern", "*8888*", "page", "1", "size", "2").Substring(0, 24));
            Assert.Equal(new[] { "jsmith" }, Names(Host("do", "FindUsersByEmail", "pattern", "john*", "page", "0", "size", "10")));
            // With pages of 2, page 1 holds the third and fourth users.
            Assert.Equal(new[] { "bwilson", "cbrown" }, Names(Host("do", "GetAllUsers", "page", "1", "size", "2")));
        }

        [Fact]
        public void Job4_CreateAndUpdateUser()
        {
            // "u" plus 8 random hex digits, so each run creates a user that does not exist yet.
            string name = "u" + Guid.NewGuid().ToString("N").Substring(0, 8);
            Assert.StartsWith("status: Success\nuser: " + name, Host("do", "CreateUser", "user", name, "password", "Str0ng!Pass", "email", name + "@example.local"));
            Assert.Equal("valid: True\n", Host("do", "ValidateUser", "user", name, "password", "Str0ng!Pass"));
            string updated = Host("do", "UpdateUser", "user", name, "email", "changed@example.local", "comment", "");
            // An empty comment comes back as Constants.DEFAULT_COMMENT.
            Assert.Contains("email=changed@example.local comment=" + Constants.DEFAULT_COMMENT + " approved=True", updated);
        }

        [Fact]
        public void Job5_ReadRoles()
        {
            // Only the first four roles are checked, in the order printed.
            Assert.StartsWith("roles: Domain Users, Domain Admins, Editors, Authors", Host("do", "GetAllRoles"));
            Assert.Equal("exists: True\n", Host("do", "RoleExists", "role", "Editors"));
            Assert.Equal("roles: Editors, Domain Users\n", Host("do", "GetRolesForUser", "user", "jsmith"));
            Assert.Equal("users: jsmith, mjones\n", Host("do", "GetUsersInRole", "role", "Editors"));
            Assert.Equal("users: jsmith, jjackson\n", Host("do", "FindUsersInRole", "role", "Domain Users", "pattern", "j*"));
            Assert.Equal("in role: True\n", Host("do", "IsUserInRole", "user", "agarcia", "role", "Editors"));
            Assert.Equal("in role: False\n", Host("do", "IsUserInRole", "user", "agarcia", "role", "Domain Admins"));
        }

        [Fact]
        public void Job6_ChangeRoles()
        {
            string role = "r" + Guid.NewGuid().ToString("N").Substring(0, 8);
            Assert.Equal("exists: True\n", Host("do", "CreateRole", "role", role));
            // Sales exists (in the fresh sample directory) in another container than the one new groups go to
            Assert.StartsWith("System.Configuration.Provider.ProviderException: ", Host("do", "CreateRole", "role", "Sales"));
            // a name the directory refuses as the new group's relative name
            Assert.StartsWith("System.Configuration.Provider.ProviderException: ", Host("do", "CreateRole", "role", "Sales, North"));

            Host("do", "AddUsersToRoles", "users", "bwilson,cbrown", "roles", role);
            // bwilson is added a second time and still appears once, next to the new dmiller.
            Assert.Equal(role + ": bwilson, cbrown, dmiller\n", Host("do", "AddUsersToRoles", "users", "bwilson,dmiller", "roles", role));
            // Removing a user who is not a member leaves the list as it was and raises no error.
            Assert.Equal(role + ": bwilson, cbrown, dmiller\n", Host("do", "RemoveUsersFromRoles", "users", "edavis", "roles", role));
            // none of them is in Sales
            Assert.StartsWith(role + ": \nSales: ", Host("do", "RemoveUsersFromRoles", "users", "bwilson,cbrown,dmiller", "roles", role + ",Sales"));
            Assert.Equal("deleted: True\n", Host("do", "DeleteRole", "role", role));
            Assert.Equal("exists: False\n", Host("do", "RoleExists", "role", role));

            // a group in a container below the root
            Host("do", "RemoveUsersFromRoles", "users", "mjones,sales8888,office046", "roles", "Sales");
            // The call above removes these three users from Sales before the role is deleted.
            Assert.Equal("deleted: True\n", Host("do", "DeleteRole", "role", "Sales"));
        }

        [Fact]
        public void Job6_RoleWithParenthesesInItsName()
        {
            // Parentheses are special characters in LDAP search filters (written \28 and \29
            // inside a value), and every step below looks this role up by its name.
            string role = "Staff (" + Guid.NewGuid().ToString("N").Substring(0, 8) + ")";
            Assert.Equal("exists: True\n", Host("do", "CreateRole", "role", role));
            Assert.Equal(role + ": bwilson\n", Host("do", "AddUsersToRoles", "users", "bwilson", "roles", role));
            // The new role is listed between Authors and Domain Users.
            Assert.Equal("roles: Authors, " + role + ", Domain Users\n", Host("do", "GetRolesForUser", "user", "bwilson"));
            Assert.Equal("in role: True\n", Host("do", "IsUserInRole", "user", "bwilson", "role", role));
            Assert.Equal(role + ": \n", Host("do", "RemoveUsersFromRoles", "users", "bwilson", "roles", role));
            Assert.Equal("deleted: True\n", Host("do", "DeleteRole", "role", role));
        }

        [Fact]
        public void Job7_ProfilesThroughTheHost()
        {
            string name = "Henry " + Guid.NewGuid().ToString("N").Substring(0, 6);
            string written = Host("do", "WriteProfile", "user", "handerson", "fullName", name, "dialIn", "false", "countryCode", "276");
            Assert.Contains("FullName: " + name + "\nProfileItemId: {", written);
            Assert.EndsWith("DialInAllowed: False\nCountryCode: 276\n", written);
            // The item id printed when none is given is kept, to be compared after the profile is
            // deleted.
            string defaultItem = Regex.Match(written, "ProfileItemId: (.*)").Groups[1].Value;

            // An uppercase GUID in braces, the same form as the printed default id.
            string item = "{" + Guid.NewGuid().ToString().ToUpperInvariant() + "}";
            Assert.Contains("ProfileItemId: " + item, Host("do", "WriteProfile", "user", "handerson", "fullName", name, "dialIn", "true", "countryCode", "40", "profileItemId", item));
            Assert.Contains("profile: handerson", Host("do", "FindProfilesByUserName", "pattern", "hand*", "page", "0", "size", "10"));
            Assert.Contains("profile: handerson", Host("do", "GetAllInactiveProfiles", "page", "0", "size", "100"));

            Assert.Equal("deleted: 1\n", Host("do", "DeleteProfiles", "users", "handerson"));
            // After deletion, the full name reads empty and the item id falls back to the one from
            // the first write.
            Assert.StartsWith("FullName: \nProfileItemId: " + defaultItem + "\n", Host("do", "ReadProfile", "user", "handerson"));
            Assert.DoesNotContain("profile: handerson", Host("do", "GetAllProfiles", "page", "0", "size", "100"));
            // A last write gives the user a full name again, with country code 0.
            Assert.StartsWith("FullName: " + name + "\n", Host("do", "WriteProfile", "user", "handerson", "fullName", name, "dialIn", "false", "countryCode", "0"));
        }
    }
}
