// Stand-in for System.DirectoryServices, whose Mono build cannot do what the helpers ask of it
// (Sort throws, LDAP://RootDSE and LDAP://<domain> do not resolve): only the members that they
// call, handing the protocol work to Novell.Directory.Ldap. Paths: LDAP://RootDSE, LDAP://<DN> on
// the default server, LDAP://<host> (that server, based at its default naming context). The default
// server is "host:port" in the environment variable LDAP_SERVER.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using Novell.Directory.Ldap;

namespace System.DirectoryServices
{
    public enum SearchScope
    {
        OneLevel = LdapConnection.SCOPE_ONE,
        Subtree = LdapConnection.SCOPE_SUB
    }

    public enum SortDirection
    {
        Ascending
    }

    public class SortOption
    {
        public SortOption(string propertyName, SortDirection direction)
        {
            // The direction is dropped, unlike System.DirectoryServices' SortOption, which keeps
            // it in Direction, so FindAll here always sorts ascending.
            PropertyName = propertyName;
        }

        public string PropertyName { get; private set; }
    }

    public class ResultPropertyValueCollection : ReadOnlyCollectionBase
    {
        internal ResultPropertyValueCollection(string[] values)
        {
            // Every value is the attribute's string form, whereas System.DirectoryServices gives
            // typed values such as byte arrays or integers.
            InnerList.AddRange(values);
        }

        public object this[int index]
        {
            get { return InnerList[index]; }
        }
    }

    public class PropertyValueCollection : ResultPropertyValueCollection
    {
        internal PropertyValueCollection(string[] values) : base(values)
        {
        }

        public object Value
        {
            // With several values this gives the first, where System.DirectoryServices gives an
            // object array of them all.
            get { return Count == 0 ? null : this[0]; }
        }
    }

    /// <summary>An entry's attributes by name, whatever the name's case.</summary>
    public class ResultPropertyCollection
    {
        private readonly Dictionary<string, string[]> _values = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);

        internal ResultPropertyCollection(LdapEntry entry)
        {
            foreach (LdapAttribute attr in entry.getAttributeSet())
                _values[attr.Name] = attr.StringValueArray;
        }

        public bool Contains(string propertyName)
        {
            return _values.ContainsKey(propertyName);
        }

        public PropertyValueCollection this[string propertyName]
        {
            get
            {
                string[] values;
                return new PropertyValueCollection(_values.TryGetValue(propertyName, out values) ? values : new string[0]);
            }
        }
    }

    public class SearchResult
    {
        internal SearchResult(LdapEntry entry)
        {
            Path = "LDAP://" + entry.DN;
            Properties = new ResultPropertyCollection(entry);
        }

        public string Path { get; private set; }

        public ResultPropertyCollection Properties { get; private set; }
    }

    /// <summary>FindAll reads the results whole and disconnects, so Dispose has nothing left to release.</summary>
    public class SearchResultCollection : ReadOnlyCollectionBase, IDisposable
    {
        internal SearchResultCollection(List<SearchResult> results)
        {
            InnerList.AddRange(results);
        }

        public void Dispose()
        {
        }
    }

    public class DirectoryEntry : IDisposable
    {
        private readonly string _host;
        private readonly string _dn;
        private ResultPropertyCollection _properties;

        public DirectoryEntry(string path)
        {
            string name = path.Substring("LDAP://".Length);
            if (name.Equals("RootDSE", StringComparison.OrdinalIgnoreCase))
                _dn = "";
            else if (name.Contains("="))
                _dn = name.Replace("\\/", "/");
            else
                _host = name;
        }

        public ResultPropertyCollection Properties
        {
            get
            {
                if (_properties == null)
                {
                    string baseDn;
                    LdapConnection conn = Open(out baseDn);
                    try
                    {
                        _properties = new ResultPropertyCollection(conn.Read(baseDn, (LdapSearchConstraints)null));
                    }
                    finally
                    {
                        conn.Disconnect();
                    }
                }
                return _properties;
            }
        }

        /// <summary>Connects to the entry's server and gives the DN that the entry stands for.</summary>
        internal LdapConnection Open(out string baseDn)
        {
            string[] server = (Environment.GetEnvironmentVariable("LDAP_SERVER") ?? "localhost:389").Split(':');
            LdapConnection conn = new LdapConnection();
            conn.Connect(_host ?? server[0], server.Length > 1 ? int.Parse(server[1]) : 389);
            baseDn = _dn ?? conn.Read("", new[] { "defaultNamingContext" }, null).getAttribute("defaultNamingContext").StringValue;
            return conn;
        }

        public void Close()
        {
        }

        public void Dispose()
        {
        }
    }

    public class DirectorySearcher : IDisposable
    {
        private readonly DirectoryEntry _searchRoot;

        public DirectorySearcher(DirectoryEntry searchRoot)
        {
            _searchRoot = searchRoot;
            PropertiesToLoad = new StringCollection();
            SearchScope = SearchScope.Subtree;
        }

        /// <summary>
        /// There is no default: a null Filter makes FindAll throw, while System.DirectoryServices
        /// defaults it to (objectClass=*).
        /// </summary>
        public string Filter { get; set; }

        /// <summary>
        /// This is kept but never read, so the search is not paged, unlike
        /// System.DirectoryServices, which pages by it when it is above zero.
        /// </summary>
        public int PageSize { get; set; }

        public SortOption Sort { get; set; }

        public StringCollection PropertiesToLoad { get; private set; }

        public SearchScope SearchScope { get; set; }

        public SearchResultCollection FindAll()
        {
            string[] attrs = null;
            if (PropertiesToLoad.Count > 0)
            {
                attrs = PropertiesToLoad.Cast<string>().ToArray();
                if (Sort != null)
                    attrs = attrs.Concat(new[] { Sort.PropertyName }).ToArray();
            }
            string baseDn;
            LdapConnection conn = _searchRoot.Open(out baseDn);
            try
            {
                // Like the real library, a filter may be given without its outer parentheses.
                LdapSearchResults found = conn.Search(baseDn, (int)SearchScope, Filter.StartsWith("(") ? Filter : "(" + Filter + ")", attrs, false);
                List<SearchResult> results = new List<SearchResult>();
                while (found.hasMore())
                    results.Add(new SearchResult(found.next()));
                if (Sort != null)
                    results = results.OrderBy(r => r.Properties.Contains(Sort.PropertyName) ? (string)r.Properties[Sort.PropertyName][0] : "", StringComparer.OrdinalIgnoreCase).ToList();
                return new SearchResultCollection(results);
            }
            finally
            {
                conn.Disconnect();
            }
        }

        public SearchResult FindOne()
        {
            return FindAll().Cast<SearchResult>().FirstOrDefault();
        }

        public void Dispose()
        {
        }
    }
}
