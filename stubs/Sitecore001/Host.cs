// Stand-in for the oldest generation of the CMS host API (part 001): settings, paths, XML helpers,
// logging, the licence check, the scheduler's task interface and the client/extranet login state.
// Settings come from the site's <appSettings>. Login state is kept per HTTP session (per process
// where there is no session). Users are the items under /sitecore/Security/{Sitecore|Extranet}/Users.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.IO;
using System.Web;
using System.Web.Hosting;
using System.Xml;

namespace Sitecore
{
    public static class Settings
    {
        public static string GetSetting(string name)
        {
            if (HostingEnvironment.IsHosted)
                return ConfigurationManager.AppSettings[name] ?? string.Empty;
            // Outside a site, System.Web (once used) hides the program's own config file from
            // ConfigurationManager.AppSettings, so the file is read directly.
            ExeConfigurationFileMap file = new ExeConfigurationFileMap { ExeConfigFilename = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile };
            KeyValueConfigurationElement setting = ConfigurationManager.OpenMappedExeConfiguration(file, ConfigurationUserLevel.None).AppSettings.Settings[name];
            return setting == null ? string.Empty : setting.Value;
        }
    }

    public static class MainUtil
    {
        /// <summary>Maps a site path to the web root (the base directory outside a site).</summary>
        public static string MapPath(string path)
        {
            string root = HostingEnvironment.IsHosted ? HostingEnvironment.MapPath("/") : AppDomain.CurrentDomain.BaseDirectory;
            return Path.Combine(root, path.Replace('\\', '/').TrimStart('/'));
        }
    }

    public static class XmlUtil
    {
        /// <summary>Loads a file given as a file system path or as a site path.</summary>
        public static XmlDocument LoadXmlFile(string path)
        {
            XmlDocument document = new XmlDocument();
            document.Load(File.Exists(path) ? path : MainUtil.MapPath(path));
            return document;
        }

        public static string GetChildValue(string name, XmlNode node)
        {
            XmlNode child = node.SelectSingleNode(name);
            return child == null ? string.Empty : child.InnerText;
        }

        public static void SetValue(string value, XmlNode node)
        {
            node.InnerText = value ?? string.Empty;
        }
    }

    public static class Error
    {
        public static void LogError(string message)
        {
            System.Diagnostics.Trace.TraceError(message);
        }
    }

    public static class License
    {
        /// <summary>No module licence is installed on this host.</summary>
        public static bool HasModule(string name)
        {
            return false;
        }
    }

    [Flags]
    public enum UserFlags
    {
        None = 0,
        /// <summary>The caller has already authenticated the user: no password check.</summary>
        Authenticated = 4
    }

    public class User
    {
        private readonly IMasterItem item;

        internal User(IMasterItem item)
        {
            this.item = item;
        }

        public bool IsAdministrator
        {
            get { return item != null && item.GetFieldValue("Administrator") == "1"; }
        }
    }

    public static class State
    {
        public static User User
        {
            get
            {
                string name = LoginState.Get("client");
                return new User(name == null ? null : MasterFactory.GetUser(name));
            }
        }
    }

    public static class UserSettings
    {
        public static void GotoStartPage()
        {
            HttpContext.Current.Response.Redirect("/sitecore/client/default.aspx");
        }
    }

    /// <summary>Client (back office) login.</summary>
    public class Security
    {
        public static bool IsLoggedIn
        {
            get { return LoginState.Get("client") != null; }
        }

        public static bool Login(string name, string password, UserFlags flags, string domain, string ticket)
        {
            IMasterItem user = MasterFactory.GetUser(name);
            if (user == null || ((flags & UserFlags.Authenticated) == 0 && !LoginState.PasswordMatches(user, password)))
                return false;
            LoginState.Set("client", user.Name);
            return true;
        }

        /// <summary>Logs in with the user's own password; without boost only while the client sessions
        /// stay within the limit (with boost the caller decides what to do past it).</summary>
        public static bool LoginToClient(string name, string password, bool boost)
        {
            IMasterItem user = MasterFactory.GetUser(name);
            if (user == null || !LoginState.PasswordMatches(user, password) || (!boost && !SitecoreClient.UserSessions.AllowLogin()))
                return false;
            LoginState.Set("client", user.Name);
            return true;
        }

        public static bool VerifyPassword(ref string name, string password)
        {
            IMasterItem user = MasterFactory.GetUser(name);
            if (user == null)
                return false;
            name = user.Name;
            return LoginState.PasswordMatches(user, password);
        }
    }

    /// <summary>Extranet (web site visitor) login.</summary>
    public class ExtranetSecurity
    {
        public static bool IsLoggedIn
        {
            get { return LoginState.Get("extranet") != null; }
        }

        public static bool Login(string name, string password)
        {
            IMasterItem user = MasterFactory.GetItem("/sitecore/Security/Extranet/Users/" + name);
            return user != null && LoginState.PasswordMatches(user, password) && Login(name);
        }

        public static bool Login(string name)
        {
            IMasterItem user = MasterFactory.GetItem("/sitecore/Security/Extranet/Users/" + name);
            if (user == null)
                return false;
            LoginState.Set("extranet", user.Name);
            return true;
        }
    }

    internal static class LoginState
    {
        private static readonly Dictionary<string, string> local = new Dictionary<string, string>();
        internal static readonly Dictionary<string, string> ClientSessions = new Dictionary<string, string>();

        internal static string Get(string kind)
        {
            HttpContext context = HttpContext.Current;
            if (context != null && context.Session != null)
                return (string)context.Session["login." + kind];
            lock (local)
            {
                string name;
                return local.TryGetValue(kind, out name) ? name : null;
            }
        }

        internal static void Set(string kind, string name)
        {
            HttpContext context = HttpContext.Current;
            string session = "local";
            if (context != null && context.Session != null)
            {
                context.Session["login." + kind] = name;
                session = context.Session.SessionID;
            }
            else
                lock (local)
                    local[kind] = name;
            if (kind == "client")
                lock (ClientSessions)
                    ClientSessions[session] = name;
        }

        /// <summary>A stored password must match; a user marked for a blank password logs in with none.</summary>
        internal static bool PasswordMatches(IMasterItem user, string password)
        {
            string stored = user.GetFieldValue("Password");
            if (user.GetFieldValue("Blank password") == "1")
                return string.IsNullOrEmpty(password);
            return stored != string.Empty && stored == password;
        }
    }
}

namespace Sitecore.Tasks
{
    public interface IScheduledTask
    {
        void Execute(NameValueCollection parameters);
    }
}

namespace SitecoreClient
{
    /// <summary>Base class of the host's back-office pages.</summary>
    public class ClientPage : System.Web.UI.Page
    {
    }

    public static class UserSessions
    {
        /// <summary>True while the client sessions logged in stay within the licensed number
        /// (setting MaxClientSessions; no limit when it is not set).</summary>
        public static bool AllowLogin()
        {
            int limit;
            if (!int.TryParse(Sitecore.Settings.GetSetting("MaxClientSessions"), out limit))
                return true;
            lock (Sitecore.LoginState.ClientSessions)
                return Sitecore.LoginState.ClientSessions.Count <= limit;
        }
    }
}
