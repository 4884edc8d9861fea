using System;
using System.ComponentModel;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.Security;
using Sitecore;

namespace Sitecore.Modules.LDAP
{
	///<summary>
	///  Summary description for Password.
	///</summary>
	public abstract class Password : System.Web.UI.UserControl
	{
		#region Designer stuff....
		protected System.Web.UI.WebControls.TextBox txtUsername;
		protected System.Web.UI.WebControls.TextBox txtPassword;
		protected System.Web.UI.WebControls.Button btnLogin;
		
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
			btnLogin.Click += new System.EventHandler(btnLogin_Click);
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
		private void btnLogin_Click(object sender, System.EventArgs e)
		{
			// The form is only processed while ExtranetSecurity.IsLoggedIn is false; otherwise the
			// click does nothing.
			if(!ExtranetSecurity.IsLoggedIn)
			{
				// Any exception thrown during the login gives the same alert as a rejected login.
				try
				{
			
					if (Security.Login(this.txtUsername.Text, this.txtPassword.Text))
					{
						string script = "<script language='javascript'>alert(\""+Localization.ls("Logged in")+"\");</script>"; 
						// On success the script is written straight into the response, ahead of
						// the rendered page. On failure it is registered as a startup script
						// instead.
						Response.Write(script);
					}
					else
					{
						string script = "<script language='javascript'>alert(\""+Localization.ls("Authorization not given")+"\");</script>"; 
						this.Page.RegisterStartupScript("error",script);
					}
				}
				catch
				{
					string script = "<script language='javascript'>alert(\""+Localization.ls("Authorization not given")+"\");</script>"; 
					this.Page.RegisterStartupScript("error",script);			
				}
			}
		}		
		#endregion
	}
}
