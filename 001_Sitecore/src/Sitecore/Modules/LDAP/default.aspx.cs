using System;
using System.ComponentModel;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.DirectoryServices;
using Sitecore.Web;

namespace Sitecore.Modules.LDAP
{
	/// <summary>
	/// Summary description for _default.
	/// </summary>
	public class _default : System.Web.UI.Page
	{
		protected Sitecore.Web.UI.HtmlControls.StateChecker StateChecker1;

		/// <summary>
		/// Handles the Load event of the Page control.
		/// </summary>
		/// <param name="sender">The source of the event.</param>
		/// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
		private void Page_Load(object sender, System.EventArgs e)
		{
			string logon_user = Request.ServerVariables["LOGON_USER"];
			// This drops a DOMAIN\ prefix. With no backslash, the whole name stays.
			logon_user = logon_user.Substring(logon_user.LastIndexOf("\\")+1);

			if (Security.LoginToClient(logon_user, false))
			{
				// The cookie keeps the login name for three months after each successful login.
				HttpCookie cookie = new HttpCookie("sitecore_userlogin", logon_user);
				cookie.Expires = DateTime.Now.AddMonths(3);
				Response.AppendCookie(cookie);

				// The start page is shown only when another session is allowed. Otherwise
				// administrators, or a second login with true, go to the users page.
				if (SitecoreClient.UserSessions.AllowLogin())
					UserSettings.GotoStartPage();
				else if (State.User.IsAdministrator || Security.LoginToClient(logon_user, true))
					Response.Redirect("/sitecore/client/login/users.aspx");
				else 
				{
					string error = Localization.ls("There are to many users logged on the system. Please contact your administrator.");
					// The localized text goes straight into the query string for the login page to
					// show.
					Response.Redirect("/sitecore modules/ldap/client/WindowsAuthorizationLogin.aspx?error=" + error);
				}
			}
			else Response.Redirect("/sitecore modules/ldap/client/WindowsAuthorizationLogin.aspx?error=" + Localization.ls("Could not authorize you."));
		}

		/// <summary>
		/// Raises OnInit event.
		/// </summary>
		/// <param name="e">A <see cref="System.EventArgs"/> that contains the event data.</param>
		protected override void OnInit(EventArgs e)
		{
			//
			// CODEGEN: This call is required by the ASP.NET Web Form Designer.
			//
			InitializeComponent();
			// The Load handler is attached before base.OnInit runs.
			base.OnInit(e);
		}
		
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{    
			this.Load += new EventHandler(this.Page_Load);
		}
	}
}
