// Stands in for System.DirectoryServices.DirectoryEntry (ADSI): an entry of the in-memory directory (LdifDirectory).
// It binds (server, account, password, object) when first used; Properties is its property cache, loaded on first
// use, written back by CommitChanges; RefreshCache loads named (also computed) attributes; InvokeGet/InvokeSet
// read and write the cache; Invoke runs the container and group methods Create, Delete, Add and Remove,
// failing as reflection does (TargetInvocationException around the directory's COMException).
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

namespace System.DirectoryServices
{
    /// <summary>
    /// Only None and Secure are defined here, whereas the framework enum also has flags such as
    /// SecureSocketsLayer, ReadonlyServer, FastBind, Signing and Sealing.
    /// </summary>
    [Flags]
    public enum AuthenticationTypes
    {
        None = 0,
        Secure = 1
    }

    public class DirectoryServicesCOMException : COMException
    {
        internal DirectoryServicesCOMException(string message, uint errorCode)
            : base(message, unchecked((int)errorCode))
        {
        }
    }

    public class DirectoryEntry : IDisposable
    {
        private string path;
        private string username;
        private string password;
        private bool bound;
        private bool isNew;
        private Dictionary<string, List<object>> cache;
        private readonly HashSet<string> changed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public DirectoryEntry()
        {
        }

        public DirectoryEntry(string path)
        {
            this.path = path;
        }

        public DirectoryEntry(string path, string username, string password)
            : this(path)
        {
            this.username = username;
            this.password = password;
        }

        public DirectoryEntry(string path, string username, string password, AuthenticationTypes authenticationType)
            : this(path, username, password)
        {
            AuthenticationType = authenticationType;
        }

        public string Path
        {
            get { return path; }
            set { lock (LdifDirectory.Sync) { path = value; Close(); } }
        }

        public string Username
        {
            get { return username; }
            set { lock (LdifDirectory.Sync) { username = value; Close(); } }
        }

        public string Password
        {
            get { return password; }
            set { lock (LdifDirectory.Sync) { password = value; Close(); } }
        }

        /// <summary>
        /// The value is stored and passed on to children made by Invoke("Create"), but Bind never
        /// reads it. In the framework, Secure makes ADSI bind with Windows authentication.
        /// </summary>
        public AuthenticationTypes AuthenticationType { get; set; }

        /// <summary>The relative name, e.g. "CN=John Smith".</summary>
        public string Name
        {
            get { lock (LdifDirectory.Sync) { Bind(); return DN.Split(',')[0]; } }
        }

        public object NativeObject
        {
            // After the bind this returns the entry itself, where the framework returns the ADSI
            // COM object behind the entry.
            get { lock (LdifDirectory.Sync) { Bind(); return this; } }
        }

        public PropertyCollection Properties
        {
            get { return new PropertyCollection(this); }
        }

        internal string Server
        {
            get { string server, dn; LdifDirectory.ParsePath(path, out server, out dn); return server; }
        }

        internal string DN
        {
            get { string server, dn; LdifDirectory.ParsePath(path, out server, out dn); return dn; }
        }

        /// <summary>Checks the bind once; a new entry binds to its parent.</summary>
        internal void Bind()
        {
            if (!bound)
            {
                LdifDirectory.Bind(Server, isNew ? DN.Substring(DN.IndexOf(',') + 1) : DN, username, password);
                bound = true;
            }
        }

        private DirectoryObject Object()
        {
            Bind();
            DirectoryObject o = LdifDirectory.Find(DN);
            if (o == null)
            {
                throw new DirectoryServicesCOMException("There is no such object on the server.", 0x80072030);
            }
            return o;
        }

        /// <summary>The cache's values for an attribute (a live list), loading the entry's attributes the first time.</summary>
        internal List<object> Cached(string name)
        {
            if (cache == null)
            {
                cache = new Dictionary<string, List<object>>(StringComparer.OrdinalIgnoreCase);
                if (!isNew)
                {
                    DirectoryObject o = Object();
                    foreach (string attribute in LdifDirectory.DefaultNames(o))
                    {
                        cache[attribute] = LdifDirectory.Values(o, attribute, Server);
                    }
                }
            }
            List<object> values;
            if (!cache.TryGetValue(name, out values))
            {
                cache[name] = values = new List<object>();
            }
            return values;
        }

        /// <summary>Replaces the cached values of an attribute and marks it for CommitChanges.</summary>
        internal void Put(string name, IEnumerable<object> values)
        {
            lock (LdifDirectory.Sync)
            {
                List<object> cached = Cached(name);
                cached.Clear();
                cached.AddRange(values.Where(v => v != null));
                changed.Add(name);
            }
        }

        public void RefreshCache(string[] propertyNames)
        {
            lock (LdifDirectory.Sync)
            {
                DirectoryObject o = Object();
                foreach (string name in propertyNames)
                {
                    Cached(name);
                    cache[name] = LdifDirectory.Values(o, name, Server);
                    changed.Remove(name);
                }
            }
        }

        /// <summary>The attribute's value from the cache: one value, or object[] for several; unset ones fail.</summary>
        public object InvokeGet(string propertyName)
        {
            lock (LdifDirectory.Sync)
            {
                Bind();
                List<object> values = Cached(propertyName);
                if (values.Count == 0)
                {
                    throw new TargetInvocationException(new COMException("The directory property cannot be found in the cache.", unchecked((int)0x8000500D)));
                }
                return values.Count == 1 ? values[0] : values.ToArray();
            }
        }

        /// <summary>Puts the values in the cache (a single null clears the attribute); CommitChanges writes them.</summary>
        public void InvokeSet(string propertyName, params object[] args)
        {
            lock (LdifDirectory.Sync)
            {
                Bind();
                Put(propertyName, args);
            }
        }

        /// <summary>
        /// Create(class, rdn) returns an uncommitted child entry; Delete(class, rdn) removes a child at once;
        /// Add(adsPath)/Remove(adsPath) change a group's members at once.
        /// </summary>
        public object Invoke(string methodName, params object[] args)
        {
            lock (LdifDirectory.Sync)
            {
                Bind();
                try
                {
                    switch (methodName.ToLowerInvariant())
                    {
                        case "create":
                            // This returns a DirectoryEntry, whereas ADSI's Create, reached
                            // through the framework's Invoke, returns the native COM object, which
                            // is not a DirectoryEntry.
                            var child = new DirectoryEntry(LdifDirectory.AdsPath(Server, args[1] + "," + DN), username, password, AuthenticationType) { isNew = true };
                            child.Put("objectClass", new[] { args[0] });
                            return child;
                        case "delete":
                            DirectoryObject victim = LdifDirectory.Find(args[1] + "," + DN);
                            if (victim == null || !victim.IsClass((string)args[0]))
                            {
                                throw new DirectoryServicesCOMException("There is no such object on the server.", 0x80072030);
                            }
                            LdifDirectory.Delete(victim);
                            return null;
                        case "add":
                        case "remove":
                            string server, memberDN;
                            LdifDirectory.ParsePath((string)args[0], out server, out memberDN);
                            DirectoryObject member = LdifDirectory.Find(memberDN), group = Object();
                            if (member == null)
                            {
                                throw new DirectoryServicesCOMException("There is no such object on the server.", 0x80072030);
                            }
                            bool adding = methodName.Equals("add", StringComparison.OrdinalIgnoreCase);
                            List<object> others = group.Stored("member").Where(m => LdifDirectory.Normalize((string)m) != LdifDirectory.Normalize(member.DN)).ToList();
                            if (adding == (others.Count < group.Stored("member").Count))
                            {
                                throw adding ? new DirectoryServicesCOMException("The object already exists.", 0x80071392)
                                    : new DirectoryServicesCOMException("The server is unwilling to process the request.", 0x80072035);
                            }
                            LdifDirectory.Write(group, "member", adding ? others.Concat(new[] { member.DN }).ToList() : others);
                            return null;
                        default:
                            throw new COMException("Unknown name.", unchecked((int)0x80020006));
                    }
                }
                catch (COMException ex)
                {
                    throw new TargetInvocationException(ex);
                }
            }
        }

        /// <summary>Creates a new entry, or writes the changed attributes of an existing one.</summary>
        public void CommitChanges()
        {
            lock (LdifDirectory.Sync)
            {
                Bind();
                if (isNew)
                {
                    LdifDirectory.Create(DN, cache.Where(a => !LdifDirectory.IsComputed(a.Key)).ToDictionary(a => a.Key, a => a.Value, StringComparer.OrdinalIgnoreCase));
                    isNew = false;
                }
                else
                {
                    DirectoryObject o = Object();
                    foreach (string name in changed)
                    {
                        LdifDirectory.Write(o, name, Cached(name));
                    }
                }
                changed.Clear();
                cache = null;
            }
        }

        public void Close()
        {
            lock (LdifDirectory.Sync)
            {
                bound = false;
                if (!isNew)
                {
                    cache = null;
                    changed.Clear();
                }
            }
        }

        public void Dispose()
        {
            Close();
        }
    }

    /// <summary>
    /// Only the indexer is offered here, whereas the framework's PropertyCollection also has Count,
    /// Contains, PropertyNames and Values.
    /// </summary>
    public class PropertyCollection
    {
        private readonly DirectoryEntry entry;

        internal PropertyCollection(DirectoryEntry entry)
        {
            this.entry = entry;
        }

        public PropertyValueCollection this[string propertyName]
        {
            get { return new PropertyValueCollection(entry, propertyName); }
        }
    }

    /// <summary>The cached values of one attribute; setting Value (a value or object[]) replaces them, null or empty clears.</summary>
    public class PropertyValueCollection : IEnumerable
    {
        /// <summary>
        /// This collection offers only Value and enumeration, whereas the framework class also has
        /// Count, an indexer, Add, Remove and Contains.
        /// </summary>
        private readonly DirectoryEntry entry;
        private readonly string name;

        internal PropertyValueCollection(DirectoryEntry entry, string name)
        {
            this.entry = entry;
            this.name = name;
        }

        public object Value
        {
            get
            {
                lock (LdifDirectory.Sync)
                {
                    List<object> values = entry.Cached(name);
                    return values.Count == 0 ? null : values.Count == 1 ? values[0] : values.ToArray();
                }
            }
            set { entry.Put(name, value as object[] ?? new[] { value }); }
        }

        public IEnumerator GetEnumerator()
        {
            lock (LdifDirectory.Sync)
            {
                return entry.Cached(name).ToArray().GetEnumerator();
            }
        }
    }
}
