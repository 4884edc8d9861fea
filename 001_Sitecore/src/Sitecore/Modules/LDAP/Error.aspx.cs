namespace Sitecore.Modules.LDAP 
{
  using System;
  using Sitecore;
  using Sitecore.Web;
  using Sitecore.Web.UI;
  using Sitecore.Web.UI.HtmlControls;

  public class Error : System.Web.UI.Page
  {
    protected Sitecore.ClientControls.ThemedStylesheet Themedstylesheet1;
    protected Sitecore.ClientControls.Img Img1;
    protected Sitecore.ClientControls.LocalText errortext;
    
    private void Page_Load(object sender, System.EventArgs e) {        
        // Encoding makes any markup in errtext show as literal text instead of being rendered into
        // the page.
        errortext.Text = System.Web.HttpUtility.HtmlEncode(Request.QueryString.Get("errtext"));
    }
    /// <summary>
    /// InitializeComponent attaches Page_Load during Init, so the handler is in place before the
    /// Load event is raised.
    /// </summary>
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
    private void InitializeComponent() {
      this.Load += new System.EventHandler(this.Page_Load);
    }
  }
}
