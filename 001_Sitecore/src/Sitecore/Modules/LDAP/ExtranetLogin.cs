using System;
using System.Web;

namespace Sitecore.Modules.LDAP
{
	/// <summary>
	/// Summary description for ExtranetLogin.
	/// </summary>
	public class ExtranetLogin: IHttpModule
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="ExtranetLogin"/> class.
		/// </summary>
		public ExtranetLogin()
		{
		}

		/// <summary>
		/// Inits the specified http application: each request's Windows user is logged in once its session is there.
		/// </summary>
		/// <param name="app">The http application.</param>
		public void Init(HttpApplication app)
		{
			// PostAcquireRequestState runs after session state is acquired, so Security.Login sees
			// the request's session.
			app.PostAcquireRequestState += new EventHandler(LoginLogonUser);
		}

		private void LoginLogonUser(object sender, EventArgs e)
		{
			HttpApplication app = (HttpApplication)sender;
			string logon_user = app.Request.ServerVariables["LOGON_USER"];
			if (logon_user == null || logon_user == "")
				return;
			// This drops a DOMAIN\ prefix, so "DOMAIN\name" becomes "name". With no backslash,
			// LastIndexOf gives -1 and the whole name stays.
			logon_user = logon_user.Substring(logon_user.LastIndexOf("\\")+1);
			// Slashes become underscores, so "a/b" gives "a_b".
			logon_user = logon_user.Replace("/", "_");

			if (!Security.Login(logon_user))
			{
				string js = "<script language='javascript'>alert(\"" + Localization.ls("For some reason you are not allowed to enter Sitecore.") + Localization.ls("Attempted username: ") + logon_user + "\");</script>";
				app.Response.Write(js);
			}
		}
		
		/// <summary>
		/// Dispose HTTP Module
		/// </summary>
		public void Dispose() 
		{
		}
	}
}
