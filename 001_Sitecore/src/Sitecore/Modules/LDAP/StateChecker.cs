using System;
using Sitecore;
using Sitecore.Web;
using Sitecore.Web.UI;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.ComponentModel;
// Define the right localization class depending on the sitecore_version
#if SC_PRE_50 || SC_41_to_48
using Localization = Sitecore.Globalization.Translate;
#elif SC_NEW_LOCALIZATION
using Localization = Sitecore.GuidelinesForUrlLanguagesApollo.Localization;
#else
#endif

/********************************************************************/
/*       This class handles licensing, state and such               */
/********************************************************************/
namespace Sitecore.Modules.LDAP{
	[DefaultProperty("AdminPage"), ToolboxData("<{0}:StateChecker runat=server></{0}:StateChecker>")]
	public class StateChecker : WebControl {
		bool bAdminPage = true;
		string sLicenseName = "MelnoBex.LDAP";
    public StateChecker(){
		}
		[Description("Is the page an administrators page?"), DefaultValue("true")]
    public string AdminPage{
			get { return bAdminPage.ToString(); }
			set { bAdminPage = Boolean.Parse(value);}
		}
		protected override void Render(System.Web.UI.HtmlTextWriter writer){
			bool bLicensed = License.HasModule(sLicenseName);
			bool bLoggedIn = false;
			bool bAdmin = false;
			try {bLoggedIn = Sitecore.Security.IsLoggedIn;}catch{}
			try {bAdmin = State.User.IsAdministrator;}catch{}
			
			string sRedirectError = "";
			if (bLicensed){
				if (bAdminPage == true && !bAdmin)
					sRedirectError = Localization.ls("You must be an administrator in Sitecore to use this page in the LDAP Module");
			}else
				sRedirectError = Localization.ls("You must have a license for LDAP Module for Sitecore");
			if (sRedirectError != "")
        this.Page.Response.Redirect("/sitecore modules/LDAP/gui/error.aspx?errtext=" + sRedirectError);		
		}
	}//class
}//namespace
