using System;
using Sitecore;

namespace Sitecore.Modules.LDAP
{
	/// <summary>
	/// Client page that focuses the user id field on load; all other behaviour comes from the
	/// markup and the base class.
	/// </summary>
	public class ChangePassword : SitecoreClient.ClientPage
	{
		protected System.Web.UI.HtmlControls.HtmlInputText txtUID;
		protected System.Web.UI.HtmlControls.HtmlInputText txtOldPw;
		protected System.Web.UI.HtmlControls.HtmlInputText txtNewPw;
		protected System.Web.UI.HtmlControls.HtmlForm Form1;
		protected StateChecker StateChecker1;
		protected System.Web.UI.HtmlControls.HtmlInputText txtConfirmPw;
		
		private void Page_Load(object sender, System.EventArgs e)
		{
			// The script looks the field up by the client id "txtUID", so that id must stay
			// unchanged in the markup.
			this.Page.RegisterStartupScript("focus","<script>document.getElementById('txtUID').focus();</script>");
		}

		#region Du må ikke ændre koden i proceduren InitializeComponent
		///<summary>
		/// Krævet metode til designerunderstøttelse - ret ikke indholdet af metoden
		/// med kodeeditoren.
		///</summary>
		override protected void OnInit(EventArgs e)
		{
			//
			// CODEGEN: Dette kald er påkrævet af ASP.NET Web Form-designeren.
			//
			InitializeComponent();
			base.OnInit(e);
		}

		private void InitializeComponent()
		{
			this.Load += new System.EventHandler(this.Page_Load);
		}
		#endregion
	}

}
