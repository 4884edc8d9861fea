namespace layouts {
	using System;
	using System.Web;
	using System.Web.UI.WebControls;
	using System.Web.UI.HtmlControls;
	using Sitecore.SecurityModel;

	public class ldap_ExtranetLogin : System.Web.UI.UserControl {
		protected System.Web.UI.WebControls.Label lblUsername;
		protected System.Web.UI.WebControls.TextBox txtUsername;
		protected System.Web.UI.WebControls.Label lblPassword;
		protected System.Web.UI.WebControls.TextBox txtPassword;
		protected System.Web.UI.WebControls.Button btnLogin;

		private void Page_Load(object sender, System.EventArgs e) {
		}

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
			btnLogin.Click += new System.EventHandler(btnLogin_Click);
			this.Load += new System.EventHandler(this.Page_Load);
		}
		#endregion

		/// <summary>
		/// Logs into whichever domain is current for the request; the result is written straight
		/// into the response.
		/// </summary>
		private void btnLogin_Click(object sender, System.EventArgs e) {
			DomainAccessResult result;

			result = Sitecore.Context.Domain.Login (txtUsername.Text,txtPassword.Text ); 
  
			if(result .Success ) 
			{
				Response.Write ("Success");
			} 
			else 
			{
				// The message is HTML-encoded because it can echo user input.
				Response.Write (HttpUtility.HtmlEncode(result.Message));
			}
		}
	}
}
