namespace layouts
{
	using System;
	using System.ComponentModel;
	using System.Web;
	using System.Web.UI.WebControls;
	using System.Web.UI.HtmlControls;
	using System.DirectoryServices;
	using Sitecore.Modules.LDAP;
	using Sitecore.SecurityModel;

	/// <summary>
	///		Summary description for ldap_domainExtranetLogin.
	/// </summary>
	public class ldap_domainExtranetLogin : System.Web.UI.UserControl
	{
		protected System.Web.UI.WebControls.Label lblUsername;
		protected System.Web.UI.WebControls.TextBox txtUsername;
		protected System.Web.UI.WebControls.Label lblPassword;
		protected System.Web.UI.WebControls.TextBox txtPassword;
		protected System.Web.UI.WebControls.Button btnLogin;

		private void Page_Load(object sender, System.EventArgs e)
		{
			if(!Page.IsPostBack)
			{
				// LOGON_USER holds DOMAIN\name under Windows authentication, and only the part
				// after the last backslash is kept. With no backslash, LastIndexOf gives -1 and
				// Substring(0) keeps the whole name.
				string username = Request.ServerVariables["LOGON_USER"];
				username = username.Substring(username.LastIndexOf(@"\") + 1);
				ExtranetDirectLogin extranetLogin = new ExtranetDirectLogin();
				// Runs only on first load and logs in by account name alone.
				DomainAccessResult result = extranetLogin.Login(username); 
				if(result.Success)
				{
					Response.Write("Logged in");
				}
				
				
				
			}
		}
		
		#region Web Form Designer generated code
		override protected void OnInit(EventArgs e)
		{
			//
			// CODEGEN: This call is required by the ASP.NET Web Form Designer.
			//
			InitializeComponent();
			base.OnInit(e);
		}
		
		/// <summary>
		///		Required method for Designer support - do not modify
		///		the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{    
			this.btnLogin.Click += new System.EventHandler(this.btnLogin_Click);
			this.Load += new System.EventHandler(this.Page_Load);
		}
		#endregion

		private void btnLogin_Click(object sender, System.EventArgs e)
		{
			// The button path uses the configured extranet domain with the typed password.
			Domain domain = Sitecore.Configuration.Factory.GetDomain("extranet");
			DomainAccessResult result = domain.Login(txtUsername.Text, txtPassword.Text);

			if(result.Success)
			{
				Response.Write("Success");
			}
			else
			{
				// The message is HTML-encoded because it can echo the typed user name.
				Response.Write(HttpUtility.HtmlEncode(result.Message));
			}

		}

	}
}
