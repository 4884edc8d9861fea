using System;
using System.ComponentModel;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
namespace melnobex.LDAP.sitecore_modules.LDAP.GUI
{
    public class doorway : System.Web.UI.Page
    {
        protected System.Web.UI.WebControls.Literal Literal1;
        private void Page_Load(object sender, System.EventArgs e)
        {
            // Each value is URL-encoded so an & or = in it cannot add or split parameters; a
            // missing value becomes empty.
            string frameSource = "Configure.aspx?Configure=" + HttpUtility.UrlEncode(Request.QueryString["Configure"]) + "&Mode=" + HttpUtility.UrlEncode(Request.QueryString["Mode"]);
            // Attribute-encoding keeps the URL from breaking out of the quoted src, since the
            // Literal writes its text unencoded.
            Literal1.Text = "<iframe name='embeddedFrame' width='100%' height='100%' src='" + HttpUtility.HtmlAttributeEncode(frameSource) + "'  />";
        }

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
    }
}
