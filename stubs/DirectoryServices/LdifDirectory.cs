// Stands in for an Active Directory domain controller: the in-memory directory that DirectoryEntry and
// DirectorySearcher work on. Loaded once per process from the LDIF file named by the appSetting LDAP.Ldif
// (relative and ~/ paths resolve against the application base directory; unset: sample.ldif beside this
// assembly). Changes live in memory for the process. One lock guards everything (Sync).
// It answers for this machine only (localhost, 127.0.0.1, the host name, the domain's DNS name, or no host);
// it keeps AD's computed attributes: distinguishedName, adspath, memberOf (from the groups' member lists),
// objectCategory, primaryGroupToken and tokenGroups (the last two only when asked for by name).
// Values are typed as AD returns them: int (primaryGroupID, userAccountControl, groupType, countryCode),
// byte[] (objectSid, objectGUID: base64 in the LDIF), bool (TRUE/FALSE), strings otherwise.
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace System.DirectoryServices
{
    /// <summary>
    /// The LDIF file is parsed lazily on first lookup into one flat list of objects, and the
    /// shortest DN becomes the domain root. Lookups scan that list and compare normalized DNs.
    /// Computed attributes are rebuilt from stored ones on each Values call, and Create, Delete and
    /// Write change the list in place.
    /// </summary>
    internal sealed class DirectoryObject
    {
        public string DN;
        public readonly Dictionary<string, List<object>> Attributes = new Dictionary<string, List<object>>(StringComparer.OrdinalIgnoreCase);

        public List<object> Stored(string name)
        {
            List<object> values;
            return Attributes.TryGetValue(name, out values) ? values : new List<object>();
        }

        public bool IsClass(string objectClass)
        {
            return Stored("objectClass").Any(c => objectClass.Equals(c as string, StringComparison.OrdinalIgnoreCase));
        }
    }

    internal static class LdifDirectory
    {
        public static readonly object Sync = new object();

        /// <summary>
        /// Only these four attributes load as int. Other integer-syntax attributes that AD returns
        /// as numbers, such as sAMAccountType, stay strings here, and any value written as TRUE or
        /// FALSE becomes a bool whatever its attribute.
        /// </summary>
        private static readonly string[] IntegerAttributes = { "primaryGroupID", "userAccountControl", "groupType", "countryCode" };
        private static readonly string[] BinaryAttributes = { "objectSid", "objectGUID" };
        private static readonly string[] DNAttributes = { "distinguishedName", "member", "memberOf", "manager", "objectCategory" };
        // worked out by the directory: never stored, never written
        private static readonly string[] ComputedAttributes = { "distinguishedName", "memberOf", "adspath", "primaryGroupToken", "tokenGroups", "objectCategory" };
        private static readonly Dictionary<string, string> Categories = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "user", "Person" }, { "group", "Group" }
        };

        private static List<DirectoryObject> objects;
        private static string rootDN;

        public static string RootDN { get { Load(); return rootDN; } }

        private static string DnsDomain
        {
            get { return string.Join(".", Normalize(rootDN).Split(',').Where(p => p.StartsWith("dc=")).Select(p => p.Substring(3))); }
        }

        private static void Load()
        {
            if (objects != null)
            {
                return;
            }
            string path = ConfigurationManager.AppSettings["LDAP.Ldif"];
            if (string.IsNullOrEmpty(path))
            {
                path = Path.Combine(Path.GetDirectoryName(new Uri(typeof(LdifDirectory).Assembly.CodeBase).LocalPath), "sample.ldif");
            }
            else if (!Path.IsPathRooted(path) || path.StartsWith("~"))
            {
                path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path.TrimStart('~', '/', '\\'));
            }

            var lines = new List<string>();
            foreach (string line in File.ReadAllLines(path).Where(l => !l.StartsWith("#")))
            {
                if (line.StartsWith(" ") && lines.Count > 0)
                    lines[lines.Count - 1] += line.Substring(1);
                else
                    lines.Add(line);
            }
            var loaded = new List<DirectoryObject>();
            DirectoryObject current = null;
            foreach (string line in lines)
            {
                if (line.Trim().Length == 0)
                {
                    current = null;
                    continue;
                }
                int colon = line.IndexOf(':');
                string name = line.Substring(0, colon).Split(';')[0];
                bool base64 = line.Length > colon + 1 && line[colon + 1] == ':';
                string text = line.Substring(colon + (base64 ? 2 : 1)).Trim();
                object value = text;
                if (base64)
                    value = BinaryAttributes.Contains(name, StringComparer.OrdinalIgnoreCase) ? (object)Convert.FromBase64String(text) : Encoding.UTF8.GetString(Convert.FromBase64String(text));
                else if (IntegerAttributes.Contains(name, StringComparer.OrdinalIgnoreCase))
                    value = int.Parse(text);
                else if (text == "TRUE" || text == "FALSE")
                    value = text == "TRUE";

                if (name.Equals("dn", StringComparison.OrdinalIgnoreCase))
                    loaded.Add(current = new DirectoryObject { DN = (string)value });
                else if (current != null)
                    Add(current, name, value);
            }
            objects = loaded;
            rootDN = loaded.OrderBy(o => o.DN.Length).First().DN;
        }

        private static void Add(DirectoryObject o, string name, object value)
        {
            List<object> values;
            if (!o.Attributes.TryGetValue(name, out values))
                o.Attributes[name] = values = new List<object>();
            values.Add(value);
        }

        /// <summary>Lower-cases a DN and drops the blanks around its separators, so equal DNs compare equal.</summary>
        public static string Normalize(string dn)
        {
            return string.Join(",", dn.Split(',').Select(p => string.Join("=", p.Split(new[] { '=' }, 2).Select(s => s.Trim().ToLowerInvariant()))));
        }

        public static DirectoryObject Find(string dn)
        {
            Load();
            string key = Normalize(dn);
            return objects.FirstOrDefault(o => Normalize(o.DN) == key);
        }

        private static bool IsUnder(string dn, string baseDN)
        {
            string key = Normalize(dn), root = Normalize(baseDN);
            return key == root || key.EndsWith("," + root);
        }

        /// <summary>Splits an ADsPath (LDAP://server/DN, LDAP://server, LDAP://DN) into server ("" when none) and DN (the domain when none).</summary>
        public static void ParsePath(string path, out string server, out string dn)
        {
            path = path ?? "LDAP://";
            if (!path.StartsWith("LDAP://", StringComparison.OrdinalIgnoreCase))
            {
                throw new COMException("Unknown error (0x80005000)", unchecked((int)0x80005000));
            }
            string rest = path.Substring(7);
            int slash = rest.IndexOf('/');
            server = slash >= 0 ? rest.Substring(0, slash) : rest.Contains("=") ? "" : rest;
            dn = slash >= 0 ? rest.Substring(slash + 1) : rest.Contains("=") ? rest : "";
            if (dn.Length == 0)
            {
                dn = RootDN;
            }
        }

        public static string AdsPath(string server, string dn)
        {
            return "LDAP://" + (server.Length > 0 ? server + "/" : "") + dn;
        }

        /// <summary>
        /// Checks a bind as AD does: the server must be this machine, the account (DOMAIN\name, name@domain, DN or
        /// account name; none = the current user) must exist, be enabled and have this password, and the object
        /// bound to must exist.
        /// </summary>
        public static void Bind(string server, string dn, string username, string password)
        {
            Load();
            string[] hosts = { "", "localhost", "127.0.0.1", Environment.MachineName, Net.Dns.GetHostName(), DnsDomain };
            if (!hosts.Contains(server.Split(':')[0], StringComparer.OrdinalIgnoreCase))
            {
                throw new COMException("The server is not operational.", unchecked((int)0x8007203A));
            }
            // With no user name the bind passes without any credential check, where AD would
            // authenticate the current Windows user.
            if (!string.IsNullOrEmpty(username))
            {
                DirectoryObject account = FindAccount(username);
                // The password is compared in plain text with the object's stored userPassword
                // values, and only the disabled bit (2) of userAccountControl is checked. AD
                // verifies the password set through unicodePwd and also refuses locked-out or
                // expired accounts.
                if (account == null || !account.Stored("userPassword").Contains(password ?? "") || (Integer(account, "userAccountControl") & 2) != 0)
                {
                    throw new DirectoryServicesCOMException("The user name or password is incorrect.", 0x8007052E);
                }
            }
            if (Find(dn) == null)
            {
                throw new DirectoryServicesCOMException("There is no such object on the server.", 0x80072030);
            }
        }

        private static DirectoryObject FindAccount(string username)
        {
            if (username.Contains("="))
            {
                return Find(username);
            }
            string name = username;
            int at = username.IndexOf('@'), backslash = username.IndexOf('\\');
            if (backslash >= 0)
            {
                string domain = username.Substring(0, backslash);
                if (!domain.Equals(DnsDomain.Split('.')[0], StringComparison.OrdinalIgnoreCase) && !domain.Equals(DnsDomain, StringComparison.OrdinalIgnoreCase))
                {
                    return null;
                }
                name = username.Substring(backslash + 1);
            }
            else if (at >= 0)
            {
                DirectoryObject byPrincipal = FindBy("userPrincipalName", username);
                if (byPrincipal != null || !username.Substring(at + 1).Equals(DnsDomain, StringComparison.OrdinalIgnoreCase))
                {
                    return byPrincipal;
                }
                name = username.Substring(0, at);
            }
            return FindBy("sAMAccountName", name);
        }

        private static DirectoryObject FindBy(string attribute, string value)
        {
            return objects.FirstOrDefault(o => o.Stored(attribute).Any(v => value.Equals(v as string, StringComparison.OrdinalIgnoreCase)));
        }

        public static bool IsComputed(string name)
        {
            return ComputedAttributes.Contains(name, StringComparer.OrdinalIgnoreCase);
        }

        private static int Integer(DirectoryObject o, string name)
        {
            object value = o.Stored(name).FirstOrDefault();
            return value is int ? (int)value : 0;
        }

        /// <summary>The values AD returns for an attribute, computed ones included; userPassword is never read.</summary>
        public static List<object> Values(DirectoryObject o, string name, string server)
        {
            switch (name.ToLowerInvariant())
            {
                case "userpassword":
                    return new List<object>();
                case "distinguishedname":
                    return new List<object> { o.DN };
                case "adspath":
                    return new List<object> { AdsPath(server, o.DN) };
                case "memberof":
                    return GroupsWithMember(o).Select(g => (object)g.DN).ToList();
                case "objectcategory":
                    string objectClass = o.Stored("objectClass").LastOrDefault() as string;
                    return new List<object> { "CN=" + Category(objectClass) + ",CN=Schema,CN=Configuration," + rootDN };
                case "primarygrouptoken":
                    return o.IsClass("group") ? new List<object> { Rid(o) } : new List<object>();
                // Returned for an object in any search here, whereas AD gives tokenGroups only on
                // a base-scope search.
                case "tokengroups":
                    return TokenGroups(o).Select(g => g.Stored("objectSid").First()).ToList();
                default:
                    return o.Stored(name).ToList();
            }
        }

        /// <summary>The names a search without PropertiesToLoad returns (constructed attributes are left out, as in AD).</summary>
        public static IEnumerable<string> DefaultNames(DirectoryObject o)
        {
            return o.Attributes.Keys.Concat(new[] { "distinguishedName", "memberOf", "objectCategory" })
                .Where(n => !n.Equals("userPassword", StringComparison.OrdinalIgnoreCase));
        }

        private static string Category(string shortName)
        {
            string category;
            return Categories.TryGetValue(shortName ?? "", out category) ? category : shortName;
        }

        private static int Rid(DirectoryObject o)
        {
            byte[] sid = o.Stored("objectSid").FirstOrDefault() as byte[];
            return sid == null ? 0 : BitConverter.ToInt32(sid, sid.Length - 4);
        }

        private static IEnumerable<DirectoryObject> GroupsWithMember(DirectoryObject member)
        {
            string key = Normalize(member.DN);
            return objects.Where(g => g.Stored("member").Any(m => Normalize((string)m) == key));
        }

        /// <summary>Every group the object is in, directly, through nesting or as its primary group.</summary>
        private static List<DirectoryObject> TokenGroups(DirectoryObject o)
        {
            int primary = Integer(o, "primaryGroupID");
            var found = objects.Where(g => g.IsClass("group") && primary != 0 && Rid(g) == primary).ToList();
            var queue = new Queue<DirectoryObject>(found.Concat(new[] { o }));
            while (queue.Count > 0)
            {
                foreach (DirectoryObject group in GroupsWithMember(queue.Dequeue()).Where(g => !found.Contains(g)).ToList())
                {
                    found.Add(group);
                    queue.Enqueue(group);
                }
            }
            return found;
        }

        /// <summary>Compares a stored value with an unescaped filter assertion, as the attribute's syntax does.</summary>
        public static bool ValueEquals(string name, object value, byte[] assertion)
        {
            string text = Encoding.UTF8.GetString(assertion);
            if (value is byte[])
            {
                return ((byte[])value).SequenceEqual(assertion);
            }
            if (name.Equals("objectCategory", StringComparison.OrdinalIgnoreCase) && !text.Contains("="))
            {
                // AD resolves a short name to the category's DN (user to Person)
                return Normalize((string)value).StartsWith("cn=" + Category(text).ToLowerInvariant() + ",");
            }
            if (DNAttributes.Contains(name, StringComparer.OrdinalIgnoreCase))
            {
                return Normalize((string)value) == Normalize(text);
            }
            int number;
            // string matching ignores case and leading and trailing spaces
            return value is int ? int.TryParse(text, out number) && number == (int)value : string.Equals(value.ToString().Trim(), text.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>A subtree search.</summary>
        public static List<DirectoryObject> Search(string baseDN, Func<DirectoryObject, bool> filter)
        {
            Load();
            return objects.Where(o => IsUnder(o.DN, baseDN) && filter(o)).ToList();
        }

        /// <summary>Adds a new object; users and groups get the domain's next SID, users the primary group 513.</summary>
        public static void Create(string dn, Dictionary<string, List<object>> attributes)
        {
            Load();
            if (Find(dn) != null)
            {
                throw new DirectoryServicesCOMException("The object already exists.", 0x80071392);
            }
            object account = attributes.ContainsKey("sAMAccountName") ? attributes["sAMAccountName"].FirstOrDefault() : null;
            if (account != null && FindBy("sAMAccountName", account.ToString()) != null)
            {
                throw new DirectoryServicesCOMException("The object already exists.", 0x80071392);
            }
            var created = new DirectoryObject { DN = dn };
            foreach (var attribute in attributes.Where(a => a.Value.Count > 0))
            {
                created.Attributes[attribute.Key] = attribute.Value.ToList();
            }
            string rdn = dn.Split(',')[0];
            if (!created.Attributes.ContainsKey("cn") && rdn.StartsWith("cn=", StringComparison.OrdinalIgnoreCase))
            {
                Add(created, "cn", rdn.Substring(3));
            }
            if (created.IsClass("user") || created.IsClass("group"))
            {
                byte[] sid = (byte[])((byte[])Find(RootDN).Stored("objectSid").First()).Clone();
                Array.Resize(ref sid, sid.Length + 4);
                sid[1]++;
                // The domain SID's sub-authority count (byte 1) grows by one for the appended RID.
                // The new RID is one above the highest RID of any existing user or group, where AD
                // hands RIDs out from the domain controller's RID pool.
                BitConverter.GetBytes(objects.Where(o => o.IsClass("user") || o.IsClass("group")).Max(Rid) + 1).CopyTo(sid, sid.Length - 4);
                created.Attributes["objectSid"] = new List<object> { sid };
            }
            if (created.IsClass("user") && !created.Attributes.ContainsKey("primaryGroupID"))
            {
                Add(created, "primaryGroupID", 513);
            }
            objects.Add(created);
        }

        public static void Delete(DirectoryObject o)
        {
            // Only this object is removed, and objects below its DN stay in place, whereas AD
            // refuses to delete an object that still has children.
            objects.Remove(o);
            string key = Normalize(o.DN);
            foreach (DirectoryObject group in objects)
            {
                group.Stored("member").RemoveAll(m => Normalize((string)m) == key);
            }
        }

        /// <summary>Writes changed attributes; an empty list clears one. Computed attributes can't be written.</summary>
        public static void Write(DirectoryObject o, string name, List<object> values)
        {
            if (IsComputed(name))
            {
                throw new DirectoryServicesCOMException("The server is unwilling to process the request.", 0x80072035);
            }
            if (values.Count == 0)
                o.Attributes.Remove(name);
            else
                o.Attributes[name] = values.ToList();
        }
    }
}
