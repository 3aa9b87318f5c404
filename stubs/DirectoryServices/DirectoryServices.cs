// Stand-in for System.DirectoryServices (Mono's throws NotImplementedException for Invoke and Sort,
// returns every value as a string and never sends paging). See Ldap.cs for the environment variables
// (USERDNSDOMAIN, DIRECTORY_USER, DIRECTORY_PASSWORD) used where Windows uses the domain logon.
// Each operation opens its own bound LDAP connection and closes it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using Novell.Directory.Ldap;

namespace System.DirectoryServices
{
    [Flags]
    public enum AuthenticationTypes
    {
        None = 0, Secure = 1, Encryption = 2, SecureSocketsLayer = 2, ReadonlyServer = 4, Anonymous = 16,
        FastBind = 32, Signing = 64, Sealing = 128, Delegation = 256, ServerBind = 512,
    }

    public enum SearchScope { Base = 0, OneLevel = 1, Subtree = 2 }

    public enum SortDirection { Ascending = 0, Descending = 1 }

    public class SortOption
    {
        public SortOption() { }
        public SortOption(string propertyName, SortDirection direction) { PropertyName = propertyName; Direction = direction; }
        public string PropertyName { get; set; }
        public SortDirection Direction { get; set; }
    }

    public class DirectoryServicesCOMException : COMException
    {
        public DirectoryServicesCOMException(string message, int hresult, int extendedError, string extendedErrorMessage, Exception inner)
            : base(message, inner) { HResult = hresult; ExtendedError = extendedError; ExtendedErrorMessage = extendedErrorMessage; }
        public int ExtendedError { get; }
        public string ExtendedErrorMessage { get; }
    }

    public class DirectoryEntry : Component
    {
        AdsPath _path;
        string _user, _password;
        AuthenticationTypes _auth;
        PropertyCollection _props;
        internal bool IsNew;
        internal string NewClass;

        public DirectoryEntry(string path) : this(path, null, null, AuthenticationTypes.Secure) { }
        public DirectoryEntry(string path, string username, string password) : this(path, username, password, AuthenticationTypes.Secure) { }
        public DirectoryEntry(string path, string username, string password, AuthenticationTypes authenticationType)
        {
            _path = AdsPath.Parse(path); _user = username; _password = password; _auth = authenticationType;
        }

        public string Path => _path.ToString();
        internal string Dn => _path.Dn;
        internal AdsPath AdsPath => _path;
        internal LdapTarget Target => LdapTarget.From(_path, _user, _password, _auth);
        internal DirectoryEntry Sibling(string dn) => new DirectoryEntry(_path.WithDn(dn).ToString(), _user, _password, _auth);
        internal T Run<T>(Func<LdapConnection, T> op) => Ldap.Run(Target, op);

        public string Name => Ldap.Rdn(Dn);
        public DirectoryEntry Parent => Sibling(Ldap.ParentDn(Dn));
        public DirectoryEntries Children => new DirectoryEntries(this);

        public PropertyCollection Properties
        {
            get
            {
                if (_props == null)
                {
                    var p = new PropertyCollection();
                    if (!IsNew) Load(p);
                    _props = p;
                }
                return _props;
            }
        }

        void Load(PropertyCollection p)
        {
            bool rootDse = Dn.Equals("RootDSE", StringComparison.OrdinalIgnoreCase);
            Run(c =>
            {
                var e = Ldap.Read(c, rootDse ? "" : Dn, new[] { "*" });
                if (e == null) throw new LdapException("No such object", LdapException.NO_SUCH_OBJECT, null);
                foreach (var kv in Ldap.Values(c, e)) p.Loaded(kv.Key, kv.Value);
                return 0;
            });
        }

        public void RefreshCache()
        {
            var p = new PropertyCollection();
            Load(p);
            _props = p;
        }

        /// <summary>Drops the cache when it has no pending change, so the next read sees the server.</summary>
        internal void Forget() { if (_props == null || !_props.Values.Any(v => v.Changed)) _props = null; }

        public void CommitChanges()
        {
            if (IsNew)
            {
                var set = new LdapAttributeSet();
                set.Add(new LdapAttribute("objectClass", NewClass));
                foreach (var v in Properties.Values.Where(v => v.Count > 0)) set.Add(Ldap.Attribute(v.PropertyName, v.List));
                Run(c => { c.Add(new LdapEntry(Dn, set)); return 0; });
                IsNew = false;
            }
            else if (_props != null)
            {
                var mods = new List<LdapModification>();
                foreach (var v in _props.Values.Where(v => v.Changed))
                {
                    if (v.Count > 0) mods.Add(new LdapModification(LdapModification.REPLACE, Ldap.Attribute(v.PropertyName, v.List)));
                    else if (v.WasLoaded) mods.Add(new LdapModification(LdapModification.DELETE, new LdapAttribute(v.PropertyName)));
                }
                if (mods.Count > 0) Run(c => { c.Modify(Dn, mods.ToArray()); return 0; });
            }
            _props = null;
        }

        public void MoveTo(DirectoryEntry newParent)
        {
            string rdn = Ldap.Rdn(Dn);
            Run(c => { c.Rename(Dn, rdn, newParent.Dn, true); return 0; });
            _path = _path.WithDn(rdn + "," + newParent.Dn);
            _props = null;
        }

        public static bool Exists(string path)
        {
            var e = new DirectoryEntry(path);
            try { return e.Run(c => Ldap.Read(c, e.Dn, new[] { "1.1" }) != null); }
            catch (DirectoryServicesCOMException x) when (x.ExtendedError == LdapException.NO_SUCH_OBJECT) { return false; }
        }

        /// <summary>The ADSI group methods: IsMember, Add and Remove, each given the member's ADsPath; Add and Remove act at once.</summary>
        public object Invoke(string methodName, params object[] args)
        {
            string member = AdsPath.Parse((string)args[0]).Dn;
            switch (methodName.ToLowerInvariant())
            {
                case "ismember":
                    return Run(c =>
                    {
                        var a = Ldap.Read(c, Dn, new[] { "member" })?.getAttribute("member");
                        return a != null && a.StringValueArray.Any(m => string.Equals(m, member, StringComparison.OrdinalIgnoreCase));
                    });
                case "add":
                    Run(c => { c.Modify(Dn, new LdapModification(LdapModification.ADD, new LdapAttribute("member", member))); return 0; });
                    break;
                case "remove":
                    Run(c => { c.Modify(Dn, new LdapModification(LdapModification.DELETE, new LdapAttribute("member", member))); return 0; });
                    break;
                // Any other method name throws here, while .NET passes every name on to the ADSI
                // method of that name.
                default:
                    throw new NotSupportedException("DirectoryEntry.Invoke(\"" + methodName + "\")");
            }
            _props = null;
            return null;
        }
    }

    public class DirectoryEntries
    {
        readonly DirectoryEntry _parent;
        internal DirectoryEntries(DirectoryEntry parent) { _parent = parent; }

        /// <summary>A new child, written by its CommitChanges.</summary>
        public DirectoryEntry Add(string name, string schemaClassName)
        {
            var e = _parent.Sibling(name + "," + _parent.Dn);
            e.IsNew = true;
            e.NewClass = schemaClassName;
            return e;
        }

        /// <summary>Deletes the child at once, as ADSI does.</summary>
        public void Remove(DirectoryEntry entry) => _parent.Run(c => { c.Delete(entry.Dn); return 0; });
    }

    public class PropertyCollection : IEnumerable
    {
        readonly Dictionary<string, PropertyValueCollection> _d = new Dictionary<string, PropertyValueCollection>(StringComparer.OrdinalIgnoreCase);

        internal void Loaded(string name, List<object> values) => _d[name] = new PropertyValueCollection(name, values);
        internal IEnumerable<PropertyValueCollection> Values => _d.Values;

        public PropertyValueCollection this[string propertyName]
        {
            get
            {
                if (!_d.TryGetValue(propertyName, out var v)) _d[propertyName] = v = new PropertyValueCollection(propertyName, null);
                return v;
            }
        }

        public bool Contains(string propertyName) => _d.TryGetValue(propertyName, out var v) && v.Count > 0;
        public int Count => _d.Values.Count(v => v.Count > 0);
        public ICollection PropertyNames => _d.Values.Where(v => v.Count > 0).Select(v => v.PropertyName).ToList();
        public IEnumerator GetEnumerator() => _d.Values.Where(v => v.Count > 0).GetEnumerator();
    }

    public class PropertyValueCollection : IEnumerable
    {
        internal readonly List<object> List;
        internal readonly bool WasLoaded;
        internal bool Changed;

        internal PropertyValueCollection(string name, List<object> values)
        {
            PropertyName = name; WasLoaded = values != null; List = values ?? new List<object>();
        }

        public string PropertyName { get; }
        public int Count => List.Count;
        public object this[int index] { get => List[index]; set { List[index] = value; Changed = true; } }

        /// <summary>null with no value, the value with one, object[] with several.</summary>
        public object Value
        {
            get => List.Count == 0 ? null : List.Count == 1 ? List[0] : List.ToArray();
            set
            {
                List.Clear();
                if (value is Array a && !(value is byte[])) foreach (var x in a) List.Add(x);
                else if (value != null) List.Add(value);
                Changed = true;
            }
        }

        public int Add(object value) { List.Add(value); Changed = true; return List.Count - 1; }
        public void Remove(object value) { List.Remove(value); Changed = true; }
        public void Clear() { List.Clear(); Changed = true; }
        public bool Contains(object value) => List.Contains(value);
        public IEnumerator GetEnumerator() => List.GetEnumerator();
    }

    public class DirectorySearcher : Component
    {
        public DirectorySearcher() { }
        public DirectorySearcher(DirectoryEntry searchRoot) { SearchRoot = searchRoot; }

        public DirectoryEntry SearchRoot { get; set; }
        public string Filter { get; set; } = "(objectClass=*)";
        public StringCollection PropertiesToLoad { get; } = new StringCollection();
        public SearchScope SearchScope { get; set; } = SearchScope.Subtree;
        public int SizeLimit { get; set; }
        public int PageSize { get; set; }
        public SortOption Sort { get; set; } = new SortOption();

        public SearchResult FindOne()
        {
            var r = Find(1);
            return r.Count > 0 ? r[0] : null;
        }

        public SearchResultCollection FindAll() => Find(SizeLimit);

        SearchResultCollection Find(int sizeLimit)
        {
            var root = SearchRoot ?? new DirectoryEntry("LDAP://" + Ldap.DomainToDn(Ldap.CurrentDomain));
            string[] attrs = PropertiesToLoad.Count == 0 ? null
                : PropertiesToLoad.Cast<string>().Where(a => !a.Equals("adspath", StringComparison.OrdinalIgnoreCase)).Distinct(StringComparer.OrdinalIgnoreCase).DefaultIfEmpty("1.1").ToArray();
            // Only Sort.PropertyName is passed on, so Sort.Direction is ignored in this stub,
            // while .NET asks the server for the direction that was set.
            var results = root.Run(c =>
                Ldap.Search(c, root.Dn, (int)SearchScope, Filter, attrs, sizeLimit, PageSize, string.IsNullOrEmpty(Sort.PropertyName) ? null : Sort.PropertyName)
                    .Select(e => new SearchResult(root, e.DN, Ldap.Values(c, e))).ToList());
            return new SearchResultCollection(results);
        }
    }

    public class SearchResult
    {
        readonly DirectoryEntry _root;
        internal SearchResult(DirectoryEntry root, string dn, Dictionary<string, List<object>> values)
        {
            _root = root;
            Path = root.AdsPath.WithDn(dn).ToString();
            Properties = new ResultPropertyCollection();
            foreach (var kv in values) Properties.Set(kv.Key, kv.Value);
            Properties.Set("adspath", new List<object> { Path });
        }

        public string Path { get; }
        public ResultPropertyCollection Properties { get; }
        public DirectoryEntry GetDirectoryEntry() => _root.Sibling(AdsPath.Parse(Path).Dn);
    }

    public class SearchResultCollection : IEnumerable, IDisposable
    {
        readonly List<SearchResult> _list;
        internal SearchResultCollection(List<SearchResult> list) { _list = list; }
        public int Count => _list.Count;
        public SearchResult this[int index] => _list[index];
        public IEnumerator GetEnumerator() => _list.GetEnumerator();
        public void Dispose() { }
    }

    /// <summary>Keys are lower-case, as on Windows; a missing key gives an empty collection.</summary>
    public class ResultPropertyCollection : IEnumerable
    {
        readonly Dictionary<string, ResultPropertyValueCollection> _d = new Dictionary<string, ResultPropertyValueCollection>(StringComparer.OrdinalIgnoreCase);
        internal void Set(string name, List<object> values) => _d[name.ToLowerInvariant()] = new ResultPropertyValueCollection(values);

        public ResultPropertyValueCollection this[string name] =>
            _d.TryGetValue(name, out var v) ? v : new ResultPropertyValueCollection(new List<object>());
        public bool Contains(string propertyName) => _d.ContainsKey(propertyName);
        public int Count => _d.Count;
        public ICollection PropertyNames => _d.Keys.ToList();
        public IEnumerator GetEnumerator() => _d.Values.GetEnumerator();
    }

    public class ResultPropertyValueCollection : ReadOnlyCollectionBase
    {
        internal ResultPropertyValueCollection(List<object> values) { InnerList.AddRange(values); }
        public object this[int index] => InnerList[index];
        public bool Contains(object value) => InnerList.Contains(value);
    }
}
