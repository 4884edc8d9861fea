/*
 * Handles the client login form. Page_Load shows the change-password area only when the configured
 * security mode is "Replicate". The image button's click handler checks the typed user name and
 * password through Security.LoginToClient, and the mode decides how many checks are made and with
 * which flag. On success a user-name cookie is set and the start page opens if
 * UserSessions.AllowLogin permits it. If it does not, an administrator or a user whose "Can boost"
 * field is "1" is sent to users.aspx, and anyone else sees a localized error in lblError.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Web.Security;
using Sitecore;
using System.Security.Principal;

namespace Sitecore.Modules.LDAP
{
	///<summary>
	///  Summary description for LoginWithPassword.
	///</summary>
	public class LoginWithPassword : System.Web.UI.Page
	{
		#region Designer stuff...
		protected System.Web.UI.WebControls.TextBox txtUsername;
		protected System.Web.UI.WebControls.Button btnLogin;
		protected System.Web.UI.WebControls.Label LabelErr;
		protected System.Web.UI.WebControls.LinkButton LinkButton1;
		protected Sitecore.ClientControls.ThemedStylesheet Themedstylesheet1;
		protected System.Web.UI.WebControls.Label lblError;
		protected System.Web.UI.WebControls.TextBox txtUser;
		protected System.Web.UI.WebControls.Panel focusscript;
		protected System.Web.UI.HtmlControls.HtmlForm login;
		protected System.Web.UI.HtmlControls.HtmlTableRow errorrow;
		protected System.Web.UI.HtmlControls.HtmlTableRow userrow;
		protected System.Web.UI.HtmlControls.HtmlTableRow passrow;
		protected System.Web.UI.WebControls.ImageButton loginButton;
		protected System.Web.UI.WebControls.TextBox txtPw;
		protected System.Web.UI.WebControls.HyperLink HyperLink1;
		protected System.Web.UI.HtmlControls.HtmlGenericControl divChange;
		protected StateChecker StateChecker1;
		protected System.Web.UI.WebControls.TextBox txtPassword;
		
		#region Web Form Designer generated code
		
		///<summary>
		///  Raises the Init event.
		///</summary>
		///<remarks>
		///  This call is required by the ASP.NET Web Form Designer.
		///</remarks>
		///<param name='e'>The EventArgs object that contains the event data.</param>
		protected override void OnInit(EventArgs e)
		{
			//
			// CODEGEN: This call is required by the ASP.NET Web Form Designer.
			//
			InitializeComponent();
			base.OnInit(e);
		}
		
		///<summary>
		///  Required method for Designer support.
		///</summary>
		///<remarks>
		///  Modify the contents of this method using the Code Editor.
		///</remarks>
		private void InitializeComponent()
		{    
			this.loginButton.Click += new System.Web.UI.ImageClickEventHandler(this.loginButton_Click);
			this.Load += new System.EventHandler(this.Page_Load);
		}
		#endregion 
		#endregion

		#region "\\"
		/// <summary>
		/// Any mode other than the exact string "Replicate", including a different casing, hides
		/// divChange.
		/// </summary>
		private void Page_Load(object sender, System.EventArgs e)
		{
			if (Security.Settings.SitecoreSettings.Mode != "Replicate")		
				this.divChange.Visible=false;
		}
		#endregion

		#region Code
		private void loginButton_Click(object sender, System.Web.UI.ImageClickEventArgs e)
		{
			string UserName = this.txtUser.Text;
			
			// In "Replicate" mode one check is made, with the flag true; other modes first try
			// false and fall back to true.
			if (Security.Settings.SitecoreSettings.Mode == "Replicate")
			{
				if (Sitecore.Security.LoginToClient(UserName, this.txtPw.Text, true)) 
				{
					// The cookie holds the typed user name and expires three months from now. It
					// is appended before the session check, so it is set even when the session
					// limit then blocks entry.
					HttpCookie cookie = new HttpCookie("sitecore_userlogin", this.txtUser.Text);
					cookie.Expires = System.DateTime.Now.AddMonths(3);
					Response.AppendCookie(cookie);
					if (SitecoreClient.UserSessions.AllowLogin())
						UserSettings.GotoStartPage();
					else 
					{
						// When AllowLogin refuses, the user's item is fetched through
						// MasterFactory. The "Can boost" field of its latest version, or
						// administrator rights on State.User, decides whether the redirect to
						// users.aspx is allowed.
						IMasterItem user = MasterFactory.GetUser(UserName);
						IMasterVersion version = user.GetLatestVersion();
						string boost = version.GetFieldValue("Can boost");
						if ((State.User.IsAdministrator)||(boost=="1")) 
							Response.Redirect("/sitecore/client/login/users.aspx");
						else 
							lblError.Text = Localization.ls("There are to many users logged on the system. Please contact your administrator.");
					}
				}
				else
					lblError.Text = Localization.ls("Could not authorize you.");
				
			}
			else
			{
				if (Security.LoginToClient(UserName, this.txtPw.Text, false))
				{
					HttpCookie cookie = new HttpCookie("sitecore_userlogin", this.txtUser.Text);
					cookie.Expires = System.DateTime.Now.AddMonths(3);
					Response.AppendCookie(cookie);
					// If the session check refuses after the false-flag login, LoginToClient is
					// called again with true. A success sends the user to users.aspx without the
					// "Can boost" test.
					if (SitecoreClient.UserSessions.AllowLogin()) 
						UserSettings.GotoStartPage();
					else if (Security.LoginToClient(UserName, this.txtPw.Text, true)) 
						Response.Redirect("/sitecore/client/login/users.aspx");
					else 
						lblError.Text = Localization.ls("There are to many users logged on the system. Please contact your administrator.");
				}
				else if (Sitecore.Security.LoginToClient(UserName, this.txtPw.Text, true))
				{
					// This branch is reached when the false-flag login failed but the true-flag
					// one succeeded; from here the handling matches the "Replicate" branch.
					if (SitecoreClient.UserSessions.AllowLogin()) 
						UserSettings.GotoStartPage();
					else 
					{
						IMasterItem boostUser = MasterFactory.GetUser(UserName);
						IMasterVersion boostVersion = boostUser.GetLatestVersion();
						string canBoost = boostVersion.GetFieldValue("Can boost");
						if ((State.User.IsAdministrator)||(canBoost=="1")) 
							Response.Redirect("/sitecore/client/login/users.aspx");
						else 
							lblError.Text = Localization.ls("There are to many users logged on the system. Please contact your administrator.");
					}
				}
				else
					lblError.Text = Localization.ls("Could not authorize you.");
			}
		}
		#endregion
	}
}
