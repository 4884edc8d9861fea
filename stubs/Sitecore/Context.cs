// Stand-in for the CMS host's context and configuration of the SecurityModel generation (part 002):
// Factory (databases, domains and sites loaded from the plain XML content files named by the appSetting
// "ContentFiles", a pipe separated list of paths from the web root, e.g. "~/App_Data/content.xml"),
// the request's site and domain (Context), values kept per session (ClientContext), MainUtil.MapPath
// and the IDs of the User and Role templates. Content file format: see content.xml.
using System;
using System.Collections.Generic;
using System.IO;
using System.Web;
using System.Web.SessionState;
using System.Xml;
using Sitecore.Configuration;
using Sitecore.Data;
using Sitecore.Data.Items;
using Sitecore.SecurityModel;
using Sitecore.Web;

namespace Sitecore
{
    public static class TemplateIDs
    {
        public static readonly ID User = ID.Parse("{C22D3DFD-43C3-4F8C-B2A2-CA705FC449A3}");
        public static readonly ID Role = ID.Parse("{10C25415-C063-400E-A573-84D78AFBA33F}");
    }

    public static class MainUtil
    {
        /// <summary>Maps a path from the web root ("/data", "~/App_Data/x") to a file path: the application's
        /// base folder is the web root (the site is the application at "/").</summary>
        public static string MapPath(string path)
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path.TrimStart('~', '/'));
        }
    }

    public static class Context
    {
        [ThreadStatic]
        private static string activeSite;

        /// <summary>The site set active for this request, else the site whose virtual folder holds the request path.</summary>
        public static SiteInfo Site
        {
            get
            {
                HttpContext http = HttpContext.Current;
                string name = http != null ? http.Items["SC_SITE"] as string : activeSite;
                if (name != null)
                {
                    return Factory.GetSite(name);
                }
                string path = http != null ? http.Request.Path : "/";
                SiteInfo found = null;
                foreach (SiteInfo site in Factory.Sites)
                {
                    string folder = site.VirtualFolder.TrimEnd('/') + "/";
                    if ((path + "/").StartsWith(folder, StringComparison.OrdinalIgnoreCase) && (found == null || folder.Length > found.VirtualFolder.Length))
                    {
                        found = site;
                    }
                }
                return found;
            }
        }

        public static Domain Domain
        {
            get { return Site == null ? null : Factory.GetDomain(Site.Domain); }
        }

        public static void SetActiveSite(string name)
        {
            if (HttpContext.Current != null)
            {
                HttpContext.Current.Items["SC_SITE"] = name;
            }
            else
            {
                activeSite = name;
            }
        }
    }
}

namespace Sitecore.Web
{
    public class SiteInfo
    {
        internal SiteInfo(XmlElement definition)
        {
            this.Name = definition.GetAttribute("name");
            this.VirtualFolder = definition.GetAttribute("virtualFolder");
            this.Domain = definition.GetAttribute("domain");
            this.LoginPage = definition.GetAttribute("loginPage");
        }

        public string Name { get; private set; }

        public string VirtualFolder { get; private set; }

        /// <summary>Name of the site's domain.</summary>
        public string Domain { get; private set; }

        public string LoginPage { get; private set; }
    }
}

namespace Sitecore.Configuration
{
    public static class ClientContext
    {
        private static readonly Dictionary<string, string> processValues = new Dictionary<string, string>();

        /// <summary>
        /// Keeps a value for the current session (for the process when there is no HTTP session): its text,
        /// e.g. a user's ID, the form that lasts across requests. A null text removes it.
        /// </summary>
        public static void SetValue(string key, object value, string text)
        {
            HttpSessionState session = HttpContext.Current == null ? null : HttpContext.Current.Session;
            if (session != null)
            {
                session[key] = text;
                return;
            }
            lock (processValues)
            {
                if (text == null)
                {
                    processValues.Remove(key);
                }
                else
                {
                    processValues[key] = text;
                }
            }
        }

        internal static string GetValue(string key)
        {
            HttpSessionState session = HttpContext.Current == null ? null : HttpContext.Current.Session;
            if (session != null)
            {
                return session[key] as string;
            }
            lock (processValues)
            {
                string text;
                return processValues.TryGetValue(key, out text) ? text : null;
            }
        }
    }

    public static class Factory
    {
        private static readonly object sync = new object();
        private static Dictionary<string, Database> databases;
        private static Dictionary<string, XmlElement> domainDefinitions;
        private static readonly Dictionary<string, Domain> domains = new Dictionary<string, Domain>(StringComparer.OrdinalIgnoreCase);
        private static List<SiteInfo> sites;

        public static Database GetDatabase(string name)
        {
            return GetDatabase(name, true);
        }

        /// <summary>The named database; a missing one throws when assert is true, else gives null.</summary>
        public static Database GetDatabase(string name, bool assert)
        {
            Load();
            Database database;
            if (!databases.TryGetValue(name, out database) && assert)
            {
                throw new InvalidOperationException("Could not find database: " + name);
            }
            return database;
        }

        /// <summary>The named domain, made once from its definition: new Type(name, databaseName).</summary>
        public static Domain GetDomain(string name)
        {
            Load();
            lock (sync)
            {
                Domain domain;
                XmlElement definition;
                if (!domains.TryGetValue(name, out domain) && domainDefinitions.TryGetValue(name, out definition))
                {
                    Type type = definition.HasAttribute("type") ? Type.GetType(definition.GetAttribute("type"), true) : typeof(Domain);
                    domain = (Domain)Activator.CreateInstance(type, definition.GetAttribute("name"), definition.GetAttribute("database"));
                    domains[name] = domain;
                }
                return domain;
            }
        }

        internal static IEnumerable<SiteInfo> Sites
        {
            get
            {
                Load();
                return sites;
            }
        }

        internal static SiteInfo GetSite(string name)
        {
            return new List<SiteInfo>(Sites).Find(site => string.Equals(site.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        private static void Load()
        {
            lock (sync)
            {
                if (databases != null)
                {
                    return;
                }
                databases = new Dictionary<string, Database>(StringComparer.OrdinalIgnoreCase);
                domainDefinitions = new Dictionary<string, XmlElement>(StringComparer.OrdinalIgnoreCase);
                sites = new List<SiteInfo>();
                foreach (string file in Settings.GetSetting("ContentFiles").Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    XmlDocument document = new XmlDocument();
                    document.Load(MainUtil.MapPath(file.Trim()));
                    LoadContent(document.DocumentElement);
                }
            }
        }

        /// <summary>
        /// Reads one content file: &lt;site&gt;, &lt;domain&gt;, &lt;template id name&gt; with &lt;section name&gt;&lt;field name/&gt;,
        /// and &lt;database name&gt; holding nested &lt;item name template [id]&gt; with &lt;field name&gt;value&lt;/field&gt;.
        /// Items already loaded (same path) are reused, so a later file adds to an earlier one.
        /// </summary>
        private static void LoadContent(XmlElement content)
        {
            foreach (XmlElement element in content.SelectNodes("site"))
            {
                sites.Add(new SiteInfo(element));
            }
            foreach (XmlElement element in content.SelectNodes("domain"))
            {
                domainDefinitions[element.GetAttribute("name")] = element;
            }
            foreach (XmlElement element in content.SelectNodes("template"))
            {
                List<TemplateFieldItem> fields = new List<TemplateFieldItem>();
                foreach (XmlElement section in element.SelectNodes("section"))
                {
                    TemplateSectionItem sectionItem = new TemplateSectionItem(section.GetAttribute("name"));
                    foreach (XmlElement field in section.SelectNodes("field"))
                    {
                        fields.Add(new TemplateFieldItem(field.GetAttribute("name"), sectionItem));
                    }
                }
                ID id = ID.Parse(element.GetAttribute("id"));
                DatabaseTemplates.All[id] = new TemplateItem(id, element.GetAttribute("name"), fields.ToArray());
            }
            foreach (XmlElement element in content.SelectNodes("database"))
            {
                string name = element.GetAttribute("name");
                Database database;
                if (!databases.TryGetValue(name, out database))
                {
                    databases[name] = database = new Database(name);
                }
                foreach (XmlElement item in element.SelectNodes("item"))
                {
                    LoadItem(database, item, null);
                }
            }
        }

        private static void LoadItem(Database database, XmlElement element, Item parent)
        {
            string name = element.GetAttribute("name");
            Item item = parent == null ? database.Items["/" + name] : database.Items[ParentPath(parent) + "/" + name];
            if (item == null)
            {
                ID id = element.HasAttribute("id") ? ID.Parse(element.GetAttribute("id")) : ID.NewID;
                item = new Item(database, id, name, FindTemplate(element.GetAttribute("template")), parent);
                if (parent == null)
                {
                    database.Root = item;
                }
            }
            foreach (XmlElement field in element.SelectNodes("field"))
            {
                item.LoadValue(field.GetAttribute("name"), field.InnerText);
            }
            foreach (XmlElement child in element.SelectNodes("item"))
            {
                LoadItem(database, child, item);
            }
        }

        private static string ParentPath(Item item)
        {
            return item == null ? string.Empty : ParentPath(item.Parent) + "/" + item.Name;
        }

        private static TemplateItem FindTemplate(string nameOrId)
        {
            foreach (TemplateItem template in DatabaseTemplates.All.Values)
            {
                if (string.Equals(template.Name, nameOrId, StringComparison.OrdinalIgnoreCase) || template.ID.ToString() == nameOrId.ToUpperInvariant())
                {
                    return template;
                }
            }
            throw new InvalidOperationException("Unknown template: " + nameOrId);
        }
    }
}
