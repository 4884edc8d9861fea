/*
 * Serves as the LDAP module's start screen, where image buttons and link buttons come in pairs
 * that act alike: two open the editor for client security, two for extranet security, and two run
 * the update task in place. On the first, non-postback request the shared
 * AbstractSecurity.ldapSettings is replaced with a fresh Settings, so client and extranet settings
 * are reread from the master database before either editor is opened.
 */
using System;
using System.Drawing;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using Sitecore;
using Sitecore.Web;
using Sitecore.Configuration;
using Sitecore.Collections;
using Sitecore.Sites;
using Sitecore.SecurityModel;
using Sitecore.Data.Items;
using Sitecore.Data;
using Sitecore.Data.Fields;

namespace Sitecore.Modules.LDAP
{
	public class ldapWelcome : System.Web.UI.UserControl
	{
        protected System.Web.UI.WebControls.ImageButton ImageButtonClient;
        protected System.Web.UI.WebControls.LinkButton BtnExtranet;
        protected System.Web.UI.WebControls.LinkButton btnClient;
        protected System.Web.UI.WebControls.ImageButton ImagebuttonExtranet;
        protected System.Web.UI.WebControls.Image Image1;
        protected System.Web.UI.WebControls.ImageButton ImageUpdate;
        protected System.Web.UI.WebControls.LinkButton BtnUpdate;
        protected System.Web.UI.WebControls.ImageButton ImageButton1;

#region Webform Designer generated code

		/// <summary>
		/// Handlers are attached here, during init, so they are in place before Load and the
		/// postback click events fire.
		/// </summary>
		protected override void OnInit(EventArgs e)
		{
			InitializeComponent();
			base.OnInit(e);
		}

		private void InitializeComponent()
		{    
            this.ImageButtonClient.Click += new System.Web.UI.ImageClickEventHandler(this.ImageButtonClient_Click);
            this.btnClient.Click += new System.EventHandler(this.btnClient_Click);
            this.ImagebuttonExtranet.Click += new System.Web.UI.ImageClickEventHandler(this.ImagebuttonExtranet_Click);
            this.BtnExtranet.Click += new System.EventHandler(this.BtnExtranet_Click);
            this.ImageUpdate.Click += new System.Web.UI.ImageClickEventHandler(this.ImageUpdate_Click);
            this.BtnUpdate.Click += new System.EventHandler(this.BtnUpdate_Click);
            this.Load += new System.EventHandler(this.Page_Load);
		}
#endregion

        private void Page_Load(object sender, System.EventArgs e)
        {
            if (!Page.IsPostBack)
            {
                // Postbacks skip this and use whatever Settings the shared field holds then, which
                // LDAPDomain.Login may also have replaced.
                AbstractSecurity.ldapSettings = new Settings();
            }
        }

        private void ImageButtonClient_Click(object sender, System.Web.UI.ImageClickEventArgs e)
        {
            Response.Redirect("Edit.aspx?security=client");
        }

        private void btnClient_Click(object sender, System.EventArgs e)
        {
            Response.Redirect("Edit.aspx?security=client");
        }

        private void ImagebuttonExtranet_Click(object sender, System.Web.UI.ImageClickEventArgs e)
        {
            Response.Redirect("Edit.aspx?security=extranet");
        }

        private void BtnExtranet_Click(object sender, System.EventArgs e)
        {
            Response.Redirect("Edit.aspx?security=extranet");
        }

        private void BtnUpdate_Click(object sender, System.EventArgs e)
        {
            // The update runs within the postback itself, and the page is not redirected
            // afterwards.
            CleanupTask ct = new CleanupTask();
            ct.ldapUpdate(false);
        }

        private void ImageUpdate_Click(object sender, System.Web.UI.ImageClickEventArgs e)
        {
            CleanupTask ct = new CleanupTask();
            ct.ldapUpdate(false);

        }
	}
}
