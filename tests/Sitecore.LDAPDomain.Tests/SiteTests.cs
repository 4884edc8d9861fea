// The jobs that start on a page of the running site (README: web/start first; a test fails while the site is down).
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Sitecore.Modules.LDAP.Tests
{
    public class SiteTests
    {
        /// <summary>
        /// The space is %20-encoded in request paths, but the Location headers checked below hold
        /// it unencoded.
        /// </summary>
        private const string Ldap = "/sitecore%20modules/shell/ldap/";

        /// <summary>
        /// With text, the file is written and then read back; without it, the file is only read.
        /// The content is returned either way.
        /// </summary>
        private static string Data(string file, string text = null)
        {
            if (text != null)
            {
                File.WriteAllText(Path.Combine(Browser.DataFolder, file), text);
            }
            return File.ReadAllText(Path.Combine(Browser.DataFolder, file));
        }

        private static string Group(string name)
        {
            // Builds a groups XML with one main group that is not nested and has a fresh braced
            // GUID as its ID.
            return "<Groups><AddedGroup isNested=\"False\"><ldapGroupaccount>" + name + "</ldapGroupaccount><ldapGroupfield /><ID>" + Guid.NewGuid().ToString("B") + "</ID></AddedGroup></Groups>";
        }

        [Fact]
        public void Job2_ExtranetLoginSublayouts()
        {
            Data("ldapExtranetGroups.xml", Group("Extranet Users"));
            // The form is a flat list of alternating field names and values.
            string[] carol = { "login$txtUsername", "cbrown", "login$txtPassword", Host.Password, "login$btnLogin", "Log in" };
            Browser browser = new Browser().Get("/layouts/ExtranetLogin.aspx");
            Assert.StartsWith("Success", browser.Post(carol).Body);
            // Fields appends a second password pair after carol's own, and the post must not
            // report Success.
            Assert.DoesNotContain("Success", browser.Post(Fields(carol, "login$txtPassword", "wrong")).Body);
            Assert.Contains("Logged in", new Browser().Get("/layouts/domainExtranetLogin.aspx", "EXAMPLE\\dmiller").Body);
            Browser domainLogin = new Browser().Get("/layouts/domainExtranetLogin.aspx", string.Empty);
            Assert.StartsWith("Success", domainLogin.Post(Fields(carol, "login$txtUsername", "clerk046")).Body);
            // The ampersand comes back HTML-encoded as &amp;, followed by a newline.
            Assert.StartsWith("Unknown user: jones &amp; co\n", domainLogin.Post(Fields(carol, "login$txtUsername", "jones & co")).Body);
        }

        [Fact]
        public void Job4_DirectLoginSendsTheWindowsUserToItsStartUrl()
        {
            Data("ldapClientGroups.xml", Group("Editors"));
            // The Location holds the directlogin path with a plain space, unlike the encoded Ldap
            // constant.
            Assert.Equal("/sitecore modules/shell/ldap/login/directlogin.aspx", new Browser().Get("/ldaplogin/Default.aspx").Location);
            foreach (string user in new[] { "jsmith", "mjones" })
            {
                Browser browser = new Browser().Get(Ldap + "login/directlogin.aspx", "EXAMPLE\\" + user);
                Assert.Equal("/sitecore/shell/default.aspx", browser.Location);
                // Following the redirect must show a page that names the user who logged in.
                Assert.Contains("Logged in: " + user, browser.Get(browser.Location).Body);
            }
            Assert.EndsWith("/sitecore/login", new Browser().Get(Ldap + "login/directlogin.aspx", "EXAMPLE\\nobody").Location);
            // a directory user in no group of the groups XML
            Assert.EndsWith("/sitecore/login", new Browser().Get(Ldap + "login/directlogin.aspx", "EXAMPLE\\cbrown").Location);
            // An unknown account and an empty account are both sent back to /sitecore/login.
            Assert.EndsWith("/sitecore/login", new Browser().Get(Ldap + "login/directlogin.aspx", string.Empty).Location);
        }

        [Fact]
        public void Job5_WelcomePageOpensTheEditorsAndRunsTheCleanup()
        {
            Browser browser = new Browser();
            // Posts __EVENTTARGET as the button's postback target; each button must redirect to
            // the editor for its security type.
            Assert.EndsWith("Edit.aspx?security=client", browser.Get(Ldap + "LDAP.aspx").Post("__EVENTTARGET", "welcome$btnClient").Location);
            Assert.EndsWith("Edit.aspx?security=extranet", browser.Get(Ldap + "LDAP.aspx").Post("__EVENTTARGET", "welcome$BtnExtranet").Location);
            // "<Users />" is first opened into a start and end tag, so the "</Users>" replace
            // finds a place to insert whatever form the file has.
            Data("ldapClientUsers.xml", Data("ldapClientUsers.xml").Replace("<Users />", "<Users></Users>").Replace("</Users>",
                "<AddedUser><ID>" + Guid.NewGuid().ToString("B") + "</ID><ldapUseraccount>gone</ldapUseraccount></AddedUser></Users>"));
            Data("ldapExtranetGroups.xml", Group("Gone"));
            // The update button must drop both the user and the group that were just added.
            browser.Get(Ldap + "LDAP.aspx").Post("__EVENTTARGET", "welcome$BtnUpdate");
            Assert.DoesNotContain("gone", Data("ldapClientUsers.xml"));
            Assert.DoesNotContain("Gone", Data("ldapExtranetGroups.xml"));
        }

        [Fact]
        public void Job6_EditPageAddsAndRemovesUsersAndGroups()
        {
            const string Edit = Ldap + "Edit.aspx?security=client";
            // Without a login, the edit page answers with the administrator notice.
            Assert.Contains("You have to be administrator", new Browser().Get(Edit).Body);
            Browser browser = new Browser().Get("/sitecore/login/default.aspx").Post("UserName", "admin", "Password", "admin", "LoginButton", "Log in").Get(Edit);
            string[] users = { "edit$Find", "RadioButtonUsers", "edit$BasedOn", "RadiobuttonAccount", "edit$txtLocation", "/ldap", "edit$txtSearch", "kw" };
            // The search text k*e must be echoed back in the search box.
            Assert.Contains("value=\"k*e\"", browser.Post(Fields(users, "edit$txtSearch", "k*e", "edit$BtnSearch", "Search")).Body);
            // A search on full name lists "Full Name (account)", while the account search below
            // lists "account (Full Name)".
            Assert.Contains(">Karen White (kwhite)<", browser.Post(Fields(users, "edit$BasedOn", "RadiobuttonFullname", "edit$txtSearch", "Kar", "edit$BtnSearch", "Search")).Body);
            Assert.Contains(">kwhite (Karen White)<", browser.Post(Fields(users, "edit$BtnSearch", "Search")).Body);
            // Options carry the value "account|", so kwhite is selected as "kwhite|".
            browser.Post(Fields(users, "edit$ListBoxFromDirectory", "kwhite|", "edit$BtnAdd", "Add"));
            Assert.Contains("<ldapUseraccount>kwhite<", Data("ldapClientUsers.xml"));
            browser.Post(Fields(users, "edit$ListboxAdded", "kwhite|", "edit$BtnRemove", "Remove"));
            Assert.DoesNotContain("<ldapUseraccount>kwhite<", Data("ldapClientUsers.xml"));

            string[] groups = { "edit$Find", "RadioButtonGroups", "edit$BasedOn", "RadiobuttonAccount", "edit$txtLocation", "/ldap", "edit$txtSearch", "" };
            // The first post switches to groups; the second searches with empty text.
            browser.Post(Fields(groups, "__EVENTTARGET", "edit$RadioButtonGroups")).Post(Fields(groups, "edit$BtnSearch", "Search"));
            browser.Post(Fields(groups, "edit$CheckBoxNestedGroups", "on", "edit$ListBoxFromDirectory", Option(browser, "Editors"), "edit$BtnAdd", "Add"));
            // Ticking group members adds Domain Admins, and its member Administrator then appears
            // in the users XML.
            browser.Post(Fields(groups, "edit$CheckBoxGroupMembers", "on", "edit$ListBoxFromDirectory", Option(browser, "Domain Admins"), "edit$BtnAdd", "Add"));
            Assert.Matches("(?s)>Editors<.*>Authors<", browser.Body);
            Assert.Matches("(?s)<ldapGroupaccount>Editors<.*<NestedGroup>\\s*<ldapGroupaccount>Authors<.*<ldapGroupaccount>Domain Admins<", Data("ldapClientGroups.xml"));
            Assert.Contains("<ldapUseraccount>Administrator<", Data("ldapClientUsers.xml"));
            // Ticking both tree nodes and removing them must leave no AddedGroup in the groups
            // XML.
            browser.Post(Fields(groups, "edit_TreeViewAdded_cs_0", "on", "edit_TreeViewAdded_cs_1", "on", "edit$BtnRemove", "Remove"));
            Assert.DoesNotContain("AddedGroup", Data("ldapClientGroups.xml"));

            browser.Post(Fields(users, "__EVENTTARGET", "edit$RadioButtonUsers")).Post(Fields(users, "edit$txtSearch", "Adm", "edit$BtnSearch", "Search"));
            browser.Post(Fields(users, "edit$txtSearch", "Adm", "edit$ListboxAdded", "Administrator|Domain Admins", "edit$BtnRemove", "Remove"));
            Assert.DoesNotContain("<ldapUseraccount>Administrator<", Data("ldapClientUsers.xml"));
            // Back must redirect to the welcome page.
            Assert.EndsWith("/LDAP.aspx", browser.Post(Fields(users, "edit$BtnBack", "Back")).Location);
        }

        [Fact]
        public void Job9_ErrorPageAndSettingsControl()
        {
            // The err value decodes from %26 to &, and the page must show it HTML-encoded.
            Assert.Contains("Error: Directory down &amp; out", new Browser().Get("/sitecore%20modules/core/ldap/ui/Error.aspx?err=Directory%20down%20%26%20out").Body);
            // The UID field, the server field and the Mixed radio value must appear in that order.
            Assert.Matches("(?s)settings\\$txtUID.*settings\\$txtLDAPServer.*value=\"RadioMixed\"", new Browser().Get("/sitecore%20modules/core/ldap/ui/Settings.aspx").Body);
        }

        private static string[] Fields(string[] form, params string[] more)
        {
            // Concat builds a new array, so the shared base form is left unchanged between posts.
            return form.Concat(more).ToArray();
        }

        private static string Option(Browser browser, string group)
        {
            // Finds the first option whose value starts with the group name and '|'; Value is
            // empty when nothing matches.
            return Regex.Match(browser.Body, "<option value=\"(" + group + "\\|[^\"]*)\"").Groups[1].Value;
        }
    }
}
