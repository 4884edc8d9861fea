namespace Sitecore.Modules.LDAP {
	using System;
	using System.DirectoryServices;
	using System.Web;
	using System.Web.UI;
	using System.Web.UI.HtmlControls;
	using System.Web.UI.WebControls;
	using Sitecore.Configuration;
	using Sitecore.Data;
	using Sitecore.Data.Items;
	using Sitecore.Diagnostics;
	using Sitecore.Modules.LDAP;
	using Sitecore.SecurityModel;

	public class DirectLogin : System.Web.UI.Page {

		private SettingsData sd = null;
		private DirectoryEntry conn = null;

		#region Event Handling
		private void Page_Load(object sender, System.EventArgs e) {

			#region User Loging

			try {
				//Get the logged in user
				string username = Request.ServerVariables["LOGON_USER"];
				// Strips any domain prefix, so "DOMAIN\name" becomes "name"; a null LOGON_USER
				// throws before the check below.
				username = username.Substring((username.LastIndexOf("\\") + 1));
				if ((username != null) && (username != "")) {

					//If a logged in user exist, log him in

					//Setup for sitecore settings
					LDAPDomain sitecoreDomain = new LDAPDomain("sitecore", "security");
					BaseSecurity security = new BaseSecurity();
					// One login at a time: the shared settings' User is filled by LoginUser and read below.
					lock (AbstractSecurity.LoginLock) {
						//Gets the client settings
						sd = AbstractSecurity.ldapSettings.ClientSettings;
						conn = security.CreateConnection(sd.Username, sd.Password, sd.Server, sd.Secure);
						// Redirect ends the response by throwing a ThreadAbortException, which the
						// catch below also intercepts.
						if (conn == null)
							GotoStartPage();

						LdapAuthentication authResult = security.LoginUser(username, conn, true);
						if (conn != null)
							conn.Close();
						if (authResult.result) {
							//HttpCookie in effect to identify user next time around
							HttpCookie userCookie = new HttpCookie("sitecore_userlogin", username);
							// The cookie stays valid for three months and is not marked HttpOnly or
							// Secure.
							userCookie.Expires = DateTime.Now.AddMonths(3);
							Response.AppendCookie(userCookie);
							// The user is looked up by the ID held in the settings' User, not by the
							// name just authenticated.
							UserItem user = sitecoreDomain.GetUser(sd.User.ID);

							// The shell site must be active before Login, so the session belongs to
							// the editing shell.
							Sitecore.Context.SetActiveSite("shell");
							DomainAccessResult result = sitecoreDomain.Login(user);
							if (result.Success) {
								string pathToTheShell = "/sitecore/shell/default.aspx";
								// An empty StartUrl falls back to the default shell page.
								if (!string.Equals(user.StartUrl, string.Empty)) {
									pathToTheShell = user.StartUrl;
								}
								user.StartClient(pathToTheShell);
							}
						} else {
							GotoStartPage();
						}
					}
				} else {
					GotoStartPage();
				}
			} catch (Exception ex) {
				// Only the HTML-encoded message is written, which prevents markup injection into
				// the page.
				Response.Write("An error occured: " + HttpUtility.HtmlEncode(ex.Message));
			}

			#endregion
		}

		/// <summary>
		/// Redirects the user to the start page.
		/// </summary>
		private void GotoStartPage() {
			string localPath = Request.Url.LocalPath.Replace(" ", "%20");
			string root = Request.Url.GetLeftPart(UriPartial.Path).Replace(" ", "%20");

			// Removing the local path from the URI without its query leaves the scheme, host and port.
			string loginUrl = root.Replace(localPath, "");
			if (Sitecore.Context.Site.LoginPage == "")
				loginUrl += "/sitecore/login";
			else
				loginUrl += Sitecore.Context.Site.LoginPage;

			Response.Redirect(loginUrl);
		}
	#endregion

		#region Web Form Designer generated code
		override protected void OnInit(EventArgs e) {
			//
			// CODEGEN: This call is required by the ASP.NET Web Form Designer.
			//
			InitializeComponent();
			base.OnInit(e);
		}

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent() {
			this.Load += new System.EventHandler(this.Page_Load);

		}
		#endregion
	}
}
