using System;
using System.ComponentModel;
using System.Web;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

namespace Sitecore.Modules.LDAP.sitecore_modules.core.ldap.ui
{
	/// <summary>
	///		Summary description for ldapSettings.
	/// </summary>
	public class ldapSettings : System.Web.UI.UserControl
	{
		/// <summary>
		/// These fields bind by ID to server controls in the markup. The code here reads none of
		/// them.
		/// </summary>
		protected System.Web.UI.WebControls.TextBox txtUID;
		protected System.Web.UI.WebControls.RadioButton RadioReplication;
		protected System.Web.UI.WebControls.RadioButton RadioLive;
		protected System.Web.UI.WebControls.RadioButton RadioMixed;
		protected System.Web.UI.WebControls.TextBox txtLDAPServer;

		/// <summary>
		/// Settings are read and written elsewhere; loading this control does nothing itself.
		/// </summary>
		private void Page_Load(object sender, System.EventArgs e)
		{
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
			this.Load += new System.EventHandler(this.Page_Load);
		}
		#endregion
	}
}
