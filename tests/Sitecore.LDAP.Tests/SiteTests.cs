// Jobs that start on a page of the site ./test.sh runs (http://127.0.0.1:8080). Pages behind the licence check end on
// error.aspx when they render; their handlers run before that. Hand-made postbacks send an empty __VIEWSTATE.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Xml;
using Xunit;

namespace Sitecore.Modules.LDAP.Tests
{
	public class SiteTests
	{
		/// <summary>
		/// The space in the folder name is percent-encoded for request paths; Licence is the
		/// decoded Location that a licence-checked page redirects to.
		/// </summary>
		const string Module = "/sitecore%20modules/LDAP/";
		const string Licence = "/sitecore modules/LDAP/gui/error.aspx?errtext=You must have a license for LDAP Module for Sitecore";

		static string Service(string method, params string[] fields)
		{
			// Posts the fields to the web service method and returns the HTML-decoded text of the
			// first string element; when nothing matches, the group value is an empty string.
			return WebUtility.HtmlDecode(Regex.Match(new Browser().Post(Module + "LDAP.asmx/" + method, fields).Body, ">([^<]*)</string>").Groups[1].Value);
		}

		static string[] Settings(string mode)
		{
			// Name/value pairs in a fixed order: index 1 is the directory flag and index 7 the
			// password, and callers overwrite those slots by index.
			return new[] { "bDirectory", "true", "strServer", "localhost", "strUser", Setup.Admin, "strPw", Setup.Password, "bRememberPwd", "true",
				"sMode", mode, "sAuthorization", "Xml", "tFields", "Full name,displayName|Email,mail|" };
		}

		/// <summary>Clears the selection and saves the settings through LDAP.asmx as ConfigureMain's script does, then
		/// checks the given nodes ("Type|CheckBox|Expanded|ID|Text") in the picker's tree and presses OK.</summary>
		static void Configure(string side, string mode, params string[] nodes)
		{
			// Clearing first empties the side's selection, so each test starts only from the
			// groups and users it picks.
			Service("ClearSettings", "securityType", side);
			Assert.Equal("Your settings have been saved.", Service("Save" + side + "Settings", Settings(mode)));
			// With no nodes, only the settings are saved and the picker is never posted.
			if (nodes.Length > 0)
				Pick(new Browser(), side, mode, nodes, "bntOK", "OK");
		}

		static Browser Pick(Browser browser, string side, string mode, string[] nodes, params string[] fields)
		{
			// An empty view state and tree field stand in for a real postback. Node i adds
			// TreeViewList$node plus i with its descriptor, and TreeViewList$ plus i = on, a
			// checked box. So "groupFalse|1|0||Editors" posts a checked group called Editors.
			List<string> form = new List<string>(fields) { "__VIEWSTATE", "", "TreeViewList", "" };
			for (int i = 0; i < nodes.Length; i++)
				form.AddRange(new[] { "TreeViewList$node" + i, nodes[i], "TreeViewList$" + i, "on" });
			// Side and mode travel in the query string, the same way the picker page is opened.
			return browser.Post(Module + "gui/Configure.aspx?Configure=" + side + "&Mode=" + mode, form.ToArray());
		}

		/// <summary>The user's password in the userlist.xml that ConfigureMain's btnGetUserList hands out.</summary>
		static string ListedPassword(string side, string user)
		{
			// This is the module-level Configure.aspx, not the gui picker. Its download button
			// returns the list as an attachment, and the header is checked before parsing.
			Browser download = new Browser().Post(Module + "Configure.aspx?Configure=" + side, "__VIEWSTATE", "", "txtLDAPServer", "localhost",
				"txtUID", Setup.Admin, "txtPassword", Setup.Password, "btnGetUserList", "Download user list");
			Assert.Equal("attachment; Filename=userlist.xml", download.Headers["Content-Disposition"]);
			// The XPath picks the Password attribute of the user's entry for that side, or gives
			// null when there is none.
			return Xml(download.Body, "//User[@Username='" + user + "' and @Securitytype='" + side + "']/@Password");
		}

		static string Xml(string xml, string path)
		{
			XmlDocument document = new XmlDocument();
			// A null document means the site's settings file, read from the data folder four
			// levels above the test binaries.
			document.LoadXml(xml ?? File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../.site/data/LDAPsettings.xml")));
			XmlNode node = document.SelectSingleNode(path);
			return node == null ? null : node.InnerText;
		}

		[Fact]
		public void WebService_verifies_the_connection_and_saves_the_settings_with_an_encrypted_password()
		{
			string[] connection = { "strServer", "localhost", "strUser", Setup.Admin, "bIsActiveDirectory", "true", "strPw", Setup.Password };
			// VerifyLDAPConn answers success or failed; index 7 is the password, so the second
			// call uses a wrong one.
			Assert.Equal("success", Service("VerifyLDAPConn", connection));
			connection[7] = "wrong";
			Assert.Equal("failed", Service("VerifyLDAPConn", connection));
			string[] eDirectory = Settings("LiveValidation");
			// Index 1 is the directory flag, so this saves with it false; Configure below
			// overwrites that save.
			eDirectory[1] = "false";
			Service("SaveSitecoreSettings", eDirectory);
			string[] extranet = new[] { "securityType", "Extranet" }.Concat(Settings("LiveValidation")).ToArray();
			// With the two securityType fields in front, index 7 is the user name, so the extranet
			// check runs as an ordinary directory user.
			extranet[7] = "jsmith";
			Assert.Equal("success", Service("VerifySettings", extranet));
			Configure("Sitecore", "LiveValidation");
			string stored = Xml(null, "//Client/AdminPw");
			// The stored admin password has to be present but must not hold the plain password.
			Assert.NotEqual("", stored);
			Assert.DoesNotContain(Setup.Password, stored);
			string[] verify = new[] { "securityType", "Client" }.Concat(Settings("LiveValidation")).ToArray();
			// The Client check runs as the administrator, whose missing mail attribute is reported
			// by its field label.
			Assert.StartsWith("The following fields didn't validate against the administrator user in AD/eDir:\n\nEmail\n", Service("VerifySettings", verify));
		}

		[Fact]
		public void Configure_picker_search_select_and_OK_write_the_groups_into_the_settings_file()
		{
			Configure("Sitecore", "LiveValidation");
			// The same Browser keeps the picker's session cookie across the search post and the OK
			// post.
			Browser picker = new Browser().Get(Module + "gui/Configure.aspx?Configure=Sitecore&Mode=LiveValidation");
			// The search posts a placeholder node with no group. Its handler runs, but the render
			// ends on the licence page, and no group is saved yet.
			Assert.Equal(Licence, Pick(picker, "Sitecore", "LiveValidation", new[] { "noNodes|1|0||" }, "TextBoxSearch", "Edi", "bntSearch", "Search").Location);
			Assert.Null(Xml(null, "//Client/Groups/Group/@group_name"));
			Pick(picker, "Sitecore", "LiveValidation", new[] { "groupFalse|1|0||Editors" }, "bntOK", "OK");
			Assert.Equal("Editors", Xml(null, "//Client/Groups/Group/@group_name"));
		}

		[Fact]
		public void ConfigureMain_hands_the_decrypted_user_list_and_doorway_frames_the_picker()
		{
			// One user is selected for replication, and Sync then has to write it.
			Configure("Sitecore", "Replicate", "userFalse|1|0|edavis|Edward Davis");
			Assert.StartsWith("Synchronization finished. Users written: 1", Service("Sync", "securityType", "Sitecore"));
			string listed = ListedPassword("Sitecore", "edavis");
			// The listed password has to be the plain form, ten letters or digits.
			Assert.Matches("^[A-Za-z0-9]{10}$", listed);
			// The password is changed to new1 and then back, so it ends as it was listed.
			foreach (string[] change in new[] { new[] { listed, "new1" }, new[] { "new1", listed } })
				Assert.Equal("Your password have been changed", Service("changePassword", "strUID", "edavis", "strOldPw", change[0], "strNewPw", change[1], "strConfirmPw", change[1]));
			// Either order of the query parameters gives the same frame source; when Mode is
			// absent it is empty in the source.
			foreach (string query in new[] { "Configure=Extranet&Mode=Mixed", "Mode=Mixed&Configure=Extranet" })
				Assert.Contains("src='Configure.aspx?Configure=Extranet&amp;Mode=Mixed'", new Browser().Get(Module + "gui/doorway.aspx?" + query).Body);
			Assert.Contains("src='Configure.aspx?Configure=Sitecore&amp;Mode='", new Browser().Get(Module + "gui/doorway.aspx?Configure=Sitecore").Body);
		}

		[Fact]
		public void Client_login_pages_log_in_directory_users_of_the_selected_groups()
		{
			Configure("Sitecore", "LiveValidation", "groupFalse|1|0||Editors");
			// An image button posts its click as .x and .y coordinates along with its name.
			string[] button = { "__VIEWSTATE", "", "loginButton", "", "loginButton.x", "1", "loginButton.y", "1" };
			// Each login uses a new Browser, so no cookie carries over between tries.
			Func<string, string> login = typed => new Browser().Post(Module + "client/LoginWithPassword.aspx", button.Concat(new[] { "txtUser", "mjones", "txtPw", typed }).ToArray()).Location;
			Assert.Equal(Licence, login("wrong"));
			Assert.Equal("/sitecore/client/default.aspx", login(Setup.Password));
			// The X-Logon-User header carries a domain-qualified Windows name. A member of the
			// selected group is sent to the client, and a user outside it goes back to the Windows
			// login page with an error.
			Assert.Equal("/sitecore/client/default.aspx", new Browser().Get("/login/default.aspx", @"EXAMPLE\jsmith").Location);
			Assert.Equal("/sitecore modules/ldap/client/WindowsAuthorizationLogin.aspx?error=Could not authorize you.", new Browser().Get("/login/default.aspx", @"EXAMPLE\cbrown").Location);
			// Pressing the Windows login page's button sends the visitor to /login/default.aspx.
			Assert.Equal("/login/default.aspx", new Browser().Post(Module + "client/WindowsAuthorizationLogin.aspx", button).Location);
		}

		[Fact]
		public void Extranet_login_controls_password_page_and_module_log_in_replicated_users()
		{
			// The extranet side replicates one selected user, and Sync writes it before its listed
			// password is read.
			Configure("Extranet", "Replicate", "userFalse|1|0|cbrown|Carol Brown");
			Service("Sync", "securityType", "Extranet");
			string listed = ListedPassword("Extranet", "cbrown");
			// password posts the password control's form, login the login control's image button
			// and change the change-password page's form; each does a GET first, so PostBack has
			// that page's hidden fields.
			Func<Browser, string, string> password = (browser, typed) => browser.Get(Module + "client/Password.aspx")
				.PostBack("Password1$txtUsername", "cbrown", "Password1$txtPassword", typed, "Password1$btnLogin", "Log in").Body;
			Func<string, string> login = typed => new Browser().Get(Module + "client/ExtranetLogin.aspx")
				.PostBack("ExtranetLogin1$txtUID", "cbrown", "ExtranetLogin1$txtPW", typed, "ExtranetLogin1$btnLogin.x", "1", "ExtranetLogin1$btnLogin.y", "1").Body;
			Func<string, string, string> change = (old, typed) => new Browser().Get(Module + "client/ChangeExtranetPassword.aspx")
				.PostBack("txtUID", "cbrown", "txtPW", old, "txtNewPW", typed, "txtConfirm", typed, "btnOK", "OK").Body;
			// The password control accepts the directory password and refuses a wrong one.
			Assert.Contains("alert(\"Logged in\")", password(new Browser(), Setup.Password));
			Assert.Contains("Authorization not given", password(new Browser(), "wrong"));
			// The changed password logs in and the listed one is then rejected; changing back
			// restores the listed password.
			Assert.DoesNotContain("lblError", change(listed, "new1"));
			Assert.DoesNotContain("lblError", login("new1"));
			Assert.Contains("forkert brugernavn eller adgangskode", login(listed));
			Assert.DoesNotContain("lblError", change("new1", listed));
			// the module logs the Windows user in, so the password control has nothing left to do
			Assert.DoesNotContain("Authorization not given", password(new Browser().Get(Module + "client/ExtranetLogin.aspx", @"EXAMPLE\cbrown"), "wrong"));
			// A Windows user who was not replicated gets a page that names the attempted user.
			Assert.Contains("Attempted username: dmiller", new Browser().Get(Module + "client/ExtranetLogin.aspx", @"EXAMPLE\dmiller").Body);
		}
	}

	/// <summary>Pages of the site with a session cookie: GET, POST fields, or post back the last page's hidden fields with more.</summary>
	sealed class Browser
	{
		/// <summary>
		/// One cookie container per Browser keeps the session across its requests; path remembers
		/// the last address for PostBack.
		/// </summary>
		readonly CookieContainer cookies = new CookieContainer();
		string path;
		public string Body;
		public string Location;
		public WebHeaderCollection Headers;

		public Browser Get(string path, string logonUser = null)
		{
			return Send(path, null, logonUser);
		}

		public Browser Post(string path, params string[] fields)
		{
			// Fields pair up in order; an odd last field is dropped because only Length / 2 pairs
			// are taken.
			return Send(path, string.Join("&", Enumerable.Range(0, fields.Length / 2).Select(i => Uri.EscapeDataString(fields[2 * i]) + "=" + Uri.EscapeDataString(fields[2 * i + 1]))), null);
		}

		public Browser PostBack(params string[] fields)
		{
			// Hidden inputs match only when their attributes come in type, name, id, value order.
			// They are sent first, so a field that is also given here is sent twice.
			IEnumerable<string> hidden = Regex.Matches(Body, "type=\"hidden\" name=\"([^\"]*)\" id=\"[^\"]*\" value=\"([^\"]*)\"").Cast<Match>()
				.SelectMany(input => new[] { input.Groups[1].Value, WebUtility.HtmlDecode(input.Groups[2].Value) });
			return Post(path, hidden.Concat(fields).ToArray());
		}

		Browser Send(string path, string form, string logonUser)
		{
			HttpWebRequest request = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:8080" + path);
			// Redirects are not followed, so Location can be checked.
			request.AllowAutoRedirect = false;
			request.CookieContainer = cookies;
			// No timeouts nor idle time: Mono keeps the timer of each, even a disposed one, for its whole span, and a
			// test domain full of them can hang the runner when it unloads the domain.
			request.Timeout = request.ReadWriteTimeout = request.ServicePoint.MaxIdleTime = System.Threading.Timeout.Infinite;
			if (logonUser != null)
				request.Headers["X-Logon-User"] = logonUser;
			if (form != null)
			{
				request.Method = "POST";
				request.ContentType = "application/x-www-form-urlencoded";
				using (StreamWriter writer = new StreamWriter(request.GetRequestStream()))
					writer.Write(form);
			}
			// GetResponse throws a WebException for error statuses, so a failing page fails the
			// test.
			using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
			{
				// path, headers and body change only after a response has arrived.
				this.path = path;
				Headers = response.Headers;
				Location = Headers["Location"];
				Body = new StreamReader(response.GetResponseStream()).ReadToEnd();
			}
			return this;
		}
	}
}
