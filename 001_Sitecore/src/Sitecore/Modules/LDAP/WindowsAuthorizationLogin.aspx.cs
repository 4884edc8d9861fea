using System;
using System.ComponentModel;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Web.Security;
using Sitecore;

namespace Sitecore.Modules.LDAP
{
	///<summary>
	///  Summary description for WindowsAuthorizationLogin.
	///</summary>
	///
	///
	public class WindowsAuthorizationLogin : System.Web.UI.Page
	{
		#region Designer stuff.......	
		protected System.Web.UI.WebControls.Panel focusscript;
		protected Sitecore.ClientControls.ThemedStylesheet Themedstylesheet1;
		protected StateChecker StateChecker1;
		protected System.Web.UI.WebControls.Label lblError;
		protected System.Web.UI.WebControls.TextBox txtUser;
		protected System.Web.UI.HtmlControls.HtmlTableRow errorrow;
		protected System.Web.UI.WebControls.ImageButton loginButton;
		
		#region Web Form Designer generated code
		
		///<summary>
		///  Raises the Init event.
		///</summary>
		///<remarks>
		///  This call is required by the ASP.NET Web Form Designer.
		///</remarks>
		///<param name="e">The EventArgs object that contains the event data.</param>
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
		private void Page_Load(object sender, System.EventArgs e)
		{
			if (!Page.IsPostBack)	//First pass
			{
				// LOGON_USER has the form DOMAIN\name under Windows authentication, and only the
				// part after the last backslash is kept. Example: "DOMAIN\name" gives "name". A
				// value with no backslash is kept whole, because LastIndexOf returns -1 and the
				// start becomes 0.
				string logonUser = Request.ServerVariables["LOGON_USER"];
				logonUser = logonUser.Substring(logonUser.LastIndexOf("\\")+1);
				txtUser.Text = logonUser;
				// The field is filled and disabled only on the first request; postbacks keep the
				// value it already holds.
				txtUser.Enabled = false;
			}		
			
			try
			{
				// A missing error parameter ends the method. An empty one leaves the label
				// unchanged, and a non-empty one is HTML-encoded before display.
				if (Request.QueryString["error"] == null) return;
				if (Request.QueryString["error"] != "") lblError.Text = Server.HtmlEncode(Request.QueryString["error"]);
			}
			catch (Exception ex)
			{
				lblError.Text = ex.ToString();
			}

		}
		#endregion

		#region Code
		private void loginButton_Click(object sender, System.Web.UI.ImageClickEventArgs e)
		{
			// The button only redirects, and the shown user name is not passed along.
			Response.Redirect("/login/default.aspx");
		}
		#endregion
	}
}
