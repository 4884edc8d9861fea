using System;
using System.ComponentModel;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using Sitecore;

namespace melnobex.LDAP.sitecore_modules.LDAP.Client
{
	///<summary>
	///  Summary description for ExtranetLogin.
	///</summary>
	public class ExtranetLogin : System.Web.UI.UserControl
	{
		#region Designer stuff.....
		protected System.Web.UI.WebControls.TextBox txtUID;
		protected System.Web.UI.WebControls.TextBox txtPW;
		protected System.Web.UI.WebControls.Label lblError;
		protected System.Web.UI.WebControls.LinkButton lnkChangePassword;
		protected System.Web.UI.WebControls.ImageButton btnLogin;
		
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
			btnLogin.Click += new System.Web.UI.ImageClickEventHandler(this.btnLogin_Click);
			this.lnkChangePassword.Click += new System.EventHandler(this.lnkChangePassword_Click);
			this.Load += new System.EventHandler(this.Page_Load);
		}
		#endregion 
		#endregion

		#region "\\"
		private void Page_Load(object sender, System.EventArgs e)
		{
		}
		#endregion

		#region Code
		private void btnLogin_Click(object sender, System.Web.UI.ImageClickEventArgs e)
		{
			// The id is lowercased and the password trimmed for the credential check. The item
			// lookup below uses the raw entered id, so the two can differ in case.
			string uid = txtUID.Text.ToLower();
			string pw = txtPW.Text.Trim();
			IMasterItem user = Sitecore.MasterFactory.GetItem("/sitecore/Security/Extranet/Users/" + txtUID.Text); 
			if (user != null)
			{
				if (Sitecore.ExtranetSecurity.Login(uid, pw))
				{
					// This runs only after the two-argument check succeeds, and it uses the same
					// lowercased id.
					Sitecore.ExtranetSecurity.Login(uid);
				}
				else
				{
					lblError.Visible = true;
					lblError.Text = "Du har indtastet et forkert brugernavn eller adgangskode!";
				}
			}
			else
			{
				lblError.Visible = true;
				// Reached when no user item exists at the path built from the entered id.
				lblError.Text = "Brugeren med dette brugernavn eksisterer har ikke extranet adgang.";
			}
		}

		private void lnkChangePassword_Click(object sender, System.EventArgs e)
		{
			string url = "/sitecore modules/ldap/client/ChangeExtranetPassword.aspx";
			string script = "<script language =javascript> ";
			// The popup is opened by script written straight into the response, at a fixed 450 by
			// 200 size with browser toolbars, menus and resizing turned off.
			script = script+"window.open('"+ url +"',null,'toolbar=0,scrollbars=0,location=0,statusbar=0,menubar=0,resizable=0,width=450,height=200,left=100,top=100');";
			script+= "</script> ";
			Response.Write(script);
		}
		
		#endregion
	}
}
