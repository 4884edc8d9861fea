/*
 * Sends every request straight on: Page_Load, wired in OnInit, redirects to the LDAP module's
 * directlogin.aspx, whose path is resolved relative to this page's folder, so this page shows
 * nothing of its own.
 */
using System;
using Sitecore.Data.Items;

namespace login
{
    public class _default : System.Web.UI.Page
    {
        
        #region Webform Designer generated code

        override protected void OnInit(EventArgs e)

        {

            InitializeComponent();

            base.OnInit(e);

        }

        private void InitializeComponent()
        {    

            this.Load += new System.EventHandler(this.Page_Load);

        }

        #endregion
        
        private void Page_Load(object sender, System.EventArgs e)
        {
            Response.Redirect("../sitecore modules/shell/ldap/login/directlogin.aspx");
        }
        #region constructor

        public _default()
        {
        }
        #endregion
    }
}
