// Stands in for System.DirectoryServices.DirectorySearcher and its results: searches the in-memory directory
// (LdifDirectory) under SearchRoot (default: the domain) with the root's bind, evaluating the LDAP Filter
// (default (objectClass=*)); results hold the PropertiesToLoad (all stored ones when none) plus adspath, keyed
// case-insensitively, and SearchResult.Path is LDAP://server/DN.
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;

namespace System.DirectoryServices
{
    public class DirectorySearcher : IDisposable
    {
        private readonly StringCollection propertiesToLoad = new StringCollection();

        public DirectorySearcher()
        {
            Filter = "(objectClass=*)";
        }

        public DirectorySearcher(string filter)
            : this()
        {
            Filter = filter;
        }

        public DirectorySearcher(DirectoryEntry searchRoot)
            : this()
        {
            SearchRoot = searchRoot;
        }

        public DirectorySearcher(DirectoryEntry searchRoot, string filter)
            : this(filter)
        {
            SearchRoot = searchRoot;
        }

        public DirectoryEntry SearchRoot { get; set; }

        public string Filter { get; set; }

        public StringCollection PropertiesToLoad
        {
            get { return propertiesToLoad; }
        }

        /// <summary>At most this many results; 0 means no limit.</summary>
        public int SizeLimit { get; set; }

        /// <summary>Asks for paged results (called by part 003); this directory has no server
        /// size limit and returns all results in one go.</summary>
        public int PageSize { get; set; }

        public SearchResult FindOne()
        {
            SearchResultCollection results = Find(1);
            return results.Count == 0 ? null : results[0];
        }

        public SearchResultCollection FindAll()
        {
            return Find(SizeLimit);
        }

        /// <summary>Holds nothing unmanaged here.</summary>
        public void Dispose()
        {
        }

        private SearchResultCollection Find(int limit)
        {
            lock (LdifDirectory.Sync)
            {
                DirectoryEntry root = SearchRoot ?? new DirectoryEntry();
                root.Bind();
                string server = root.Server;
                Func<DirectoryObject, bool> filter = LdapFilter.Parse(string.IsNullOrEmpty(Filter) ? "(objectClass=*)" : Filter, server);
                var results = new List<SearchResult>();
                foreach (DirectoryObject o in LdifDirectory.Search(root.DN, filter))
                {
                    if (limit > 0 && results.Count == limit)
                    {
                        break;
                    }
                    IEnumerable<string> names = propertiesToLoad.Count == 0 ? LdifDirectory.DefaultNames(o) : propertiesToLoad.Cast<string>().Where(n => !string.IsNullOrEmpty(n));
                    var properties = new ResultPropertyCollection();
                    foreach (string name in names.Concat(new[] { "adspath" }))
                    {
                        List<object> values = LdifDirectory.Values(o, name, server);
                        if (values.Count > 0)
                        {
                            properties.Set(name, values);
                        }
                    }
                    results.Add(new SearchResult(LdifDirectory.AdsPath(server, o.DN), properties, root));
                }
                return new SearchResultCollection(results);
            }
        }
    }

    public class SearchResult
    {
        private readonly DirectoryEntry root;

        internal SearchResult(string path, ResultPropertyCollection properties, DirectoryEntry root)
        {
            Path = path;
            Properties = properties;
            this.root = root;
        }

        public string Path { get; private set; }

        public ResultPropertyCollection Properties { get; private set; }

        /// <summary>An entry for the found object, bound with the search root's credentials.</summary>
        public DirectoryEntry GetDirectoryEntry()
        {
            return new DirectoryEntry(Path, root.Username, root.Password, root.AuthenticationType);
        }
    }

    public class SearchResultCollection : ReadOnlyCollection<SearchResult>, IDisposable
    {
        internal SearchResultCollection(List<SearchResult> results) : base(results)
        {
        }

        /// <summary>Holds nothing unmanaged here.</summary>
        public void Dispose()
        {
        }
    }

    /// <summary>The attributes of one result; a missing name gives an empty collection.</summary>
    public class ResultPropertyCollection
    {
        private readonly Dictionary<string, ResultPropertyValueCollection> values = new Dictionary<string, ResultPropertyValueCollection>(StringComparer.OrdinalIgnoreCase);

        internal void Set(string name, List<object> list)
        {
            values[name] = new ResultPropertyValueCollection(list);
        }

        public ResultPropertyValueCollection this[string name]
        {
            get
            {
                ResultPropertyValueCollection found;
                return values.TryGetValue(name, out found) ? found : new ResultPropertyValueCollection(new List<object>());
            }
        }

        public bool Contains(string propertyName)
        {
            return values.ContainsKey(propertyName);
        }
    }

    public class ResultPropertyValueCollection : ReadOnlyCollection<object>
    {
        internal ResultPropertyValueCollection(List<object> values) : base(values)
        {
        }
    }
}
