using System;
using System.ComponentModel;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.IO;

using Sitecore.Web.UI;
using Sitecore.Web.UI.HtmlControls;

namespace Sitecore.Modules.LDAP {
    public class SavePasswordList : System.Web.UI.Page {
        private void Page_Load(object sender, System.EventArgs e) {
            PasswordList pl = new PasswordList();
            // Clearing headers and buffered output leaves only the XML in the downloaded file.
            Response.ClearHeaders();
            Response.Clear();
            pl.GetNodes(Response.Output);

            // These headers are set after writing; that works because the output stays buffered
            // until Flush sends it.
            Response.ContentType = "text/xml";
            Response.AddHeader("Content-Disposition", "attachment; Filename=userlist.xml");
            Response.Flush();
            // Closing the connection stops any later page output from being added after the XML.
            Response.Close();
        }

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
            this.Load += new System.EventHandler(this.Page_Load);
        }
    }
}
