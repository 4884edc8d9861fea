  namespace Sitecore.Modules.LDAP 
{
  using System;
  using Sitecore;
  using Sitecore.Web;
  using Sitecore.Web.UI;
  using Sitecore.Web.UI.HtmlControls;

  /// <summary>
  /// Code-behind for the LDAP welcome page; the protected fields bind to the markup controls whose
  /// IDs match their names.
  /// </summary>
  public class LDAPWelcome : System.Web.UI.Page
  {
    protected Sitecore.ClientControls.TaskHeadline Taskheadline1;
    protected Sitecore.ClientControls.TaskMenuButton Taskbutton1;
    protected Sitecore.ClientControls.ThemedStylesheet Themedstylesheet1;
    protected System.Web.UI.HtmlControls.HtmlGenericControl pageMenu;
    protected Sitecore.ClientControls.TaskOptions Taskoptions1;
    protected Sitecore.ClientControls.TaskBackground Taskbackground1;
    protected Sitecore.ClientControls.TaskMenuButton Taskbutton2;
    protected Sitecore.ClientControls.TaskHeadline Taskheadline2;
    protected StateChecker StateChecker1;
    protected Sitecore.ClientControls.TaskPanel Taskpanel1;
    
    /// <summary>
    /// Nothing runs on load; everything shown comes from the controls declared in the markup.
    /// </summary>
    private void Page_Load(object sender, System.EventArgs e)
    {
     
    }
    /// <summary>
    /// InitializeComponent must run here so Page_Load is hooked before Load fires.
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
    private void InitializeComponent()
    {    
      this.Load += new System.EventHandler(this.Page_Load);
    }
  }
}
