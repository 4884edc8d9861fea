using System;
using System.ComponentModel;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using Sitecore;

namespace Sitecore.Modules.LDAP.sitecore_modules.core.ldap.ui
{
	/// <summary>
	///		Summary description for Error.
	/// </summary>
	public class Error : Page
	{
		protected Label lblHeadline;
		protected DropDownList DropDownList1;
		protected Label lblErr;

		/// <summary>
		/// The err value is HTML-encoded and appended, so any label text set in the markup stays as
		/// a prefix.
		/// </summary>
		private void Page_Load(object sender, System.EventArgs e)
		{
			lblErr.Text += Server.HtmlEncode(Request.QueryString["err"]);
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
