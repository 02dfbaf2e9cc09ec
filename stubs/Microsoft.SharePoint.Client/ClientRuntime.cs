// Stand-in for the SharePoint client object model (CSOM) runtime, with SharePoint Online behind it
// kept in the JSON site file named by SHAREPOINT_SITE_FILE (see SiteStore).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;
using Newtonsoft.Json.Linq;

namespace Microsoft.SharePoint.Client
{
    public class ClientContext : IDisposable
    {
        private readonly List<ClientObject> _loaded = new List<ClientObject>();
        private Web _web;
        private Site _site;

        public ClientContext(string webFullUrl)
        {
            Url = webFullUrl.TrimEnd('/');
        }

        public ClientContext(Uri webFullUrl) : this(webFullUrl.ToString())
        {
        }

        public string Url { get; private set; }
        public object Tag { get; set; }
        public ICredentials Credentials { get; set; }
        /// <summary>
        /// This stub stores the value but never reads it, so no request times out; in CSOM it is
        /// the request timeout in milliseconds.
        /// </summary>
        public int RequestTimeout { get; set; }
        public bool HasPendingRequest { get { lock (_loaded) return Pending.Count > 0 || _loaded.Count > 0; } }

        public Web Web => _web ?? (_web = new Web().Bind<Web>(this, () => Store()?.FindWeb(Url), "The remote server returned an error: (404) Not Found."));
        public Site Site => _site ?? (_site = new Site().Bind<Site>(this, () => Store()?.Root, null));

        internal SiteStore Store()
        {
            lock (SiteStore.Sync)
            {
                var store = SiteStore.Current();
                return store != null && Url.StartsWith(store.SiteUrl, StringComparison.OrdinalIgnoreCase) ? store : null;
            }
        }

        public void Load<T>(T clientObject, params Expression<Func<T, object>>[] retrievals) where T : ClientObject
        {
            if (clientObject == null) throw new ArgumentNullException(nameof(clientObject));
            // This stub ignores the retrieval expressions and only queues the object for the
            // existence check at ExecuteQuery, unlike CSOM, where they choose which properties are
            // fetched.
            lock (_loaded) _loaded.Add(clientObject);
        }

        public IEnumerable<T> LoadQuery<T>(IQueryable<T> clientObjects) where T : ClientObject
        {
            if (clientObjects is ClientObject o) Load(o);
            return clientObjects;
        }

        // Writes wait for the next ExecuteQuery on the same thread: objects outlive the context that made them
        // and are written through whichever context the thread runs next, all serving the same site.
        [ThreadStatic]
        private static List<Action<SiteStore>> _pending;

        private static List<Action<SiteStore>> Pending => _pending ?? (_pending = new List<Action<SiteStore>>());

        internal void Queue(Action<SiteStore> write)
        {
            Pending.Add(write);
        }

        public void ExecuteQuery()
        {
            var writes = Pending.ToList();
            Pending.Clear();
            List<ClientObject> loaded;
            lock (_loaded)
            {
                loaded = _loaded.ToList();
                _loaded.Clear();
            }
            lock (SiteStore.Sync)
            {
                var store = SiteStore.Current();
                if (store == null || !Url.StartsWith(store.SiteUrl, StringComparison.OrdinalIgnoreCase) || store.FindWeb(Url) == null)
                {
                    throw new WebException("The remote server returned an error: (404) Not Found.");
                }
                CheckSignIn(store);
                try
                {
                    foreach (var write in writes) write(store);
                }
                finally
                {
                    if (writes.Count > 0) store.Save();
                }
                foreach (var obj in loaded)
                {
                    if (obj.J == null && obj.Missing != null) throw new ServerException(obj.Missing);
                }
            }
        }

        internal void CheckSignIn(SiteStore store)
        {
            // This stub checks credentials only against the Account entry in the site file, and
            // skips the check when there is none, whereas CSOM with online credentials signs in
            // with the Microsoft account service.
            var account = store.Root["Account"] as JObject;
            if (account == null) return;
            string user = null, password = null;
            if (Credentials is SharePointOnlineCredentials online)
            {
                user = online.UserName;
                password = online.Password;
            }
            else if (Credentials is NetworkCredential network)
            {
                user = string.IsNullOrEmpty(network.Domain) ? network.UserName : network.Domain + "\\" + network.UserName;
                password = network.Password;
            }
            if (!string.Equals(user, (string)account["UserName"], StringComparison.OrdinalIgnoreCase) || password != (string)account["Password"])
            {
                throw new IdcrlException("The sign-in name or password does not match one in the Microsoft account system.");
            }
        }

        public void Dispose()
        {
        }
    }

    public class SharePointOnlineCredentials : ICredentials
    {
        public SharePointOnlineCredentials(string username, SecureString password)
        {
            UserName = username;
            var ptr = Marshal.SecureStringToGlobalAllocUnicode(password);
            try
            {
                Password = Marshal.PtrToStringUni(ptr);
            }
            finally
            {
                Marshal.ZeroFreeGlobalAllocUnicode(ptr);
            }
        }

        public string UserName { get; private set; }
        internal string Password { get; private set; }

        public NetworkCredential GetCredential(Uri uri, string authType) => new NetworkCredential(UserName, Password);
    }

    public class IdcrlException : Exception
    {
        public IdcrlException(string message) : base(message)
        {
            HResult = -2147186655;
        }
    }

    public class ServerException : Exception
    {
        public ServerException(string message) : base(message)
        {
        }

    }

    public class ClientObject
    {
        internal ClientContext Ctx;
        internal Func<JObject> Finder;
        internal string Missing;
        internal Dictionary<string, object> Pend = new Dictionary<string, object>();
        private JObject _node;

        internal T Bind<T>(ClientContext context, JObject node) where T : ClientObject
        {
            Ctx = context;
            _node = node;
            return (T)this;
        }

        internal T Bind<T>(ClientContext context, Func<JObject> finder, string missing) where T : ClientObject
        {
            Ctx = context;
            Finder = finder;
            Missing = missing;
            return (T)this;
        }

        // The object's data in the site; null when there is no such server object.
        internal JObject J
        {
            get
            {
                lock (SiteStore.Sync)
                {
                    var current = SiteStore.Current();
                    if (current != null && _node != null && _node.Root != current.Root && (Finder != null || _node.Parent != null))
                    {
                        _node = Finder != null ? Finder() : current.Root.SelectToken(_node.Path) as JObject ?? _node;
                    }
                    else if (_node == null && Finder != null && current != null)
                    {
                        _node = Finder();
                    }
                    return _node;
                }
            }
            set
            {
                _node = value;
            }
        }

        internal JObject Must
        {
            get
            {
                var node = J;
                if (node == null) throw new ServerException(Missing ?? "The object does not exist.");
                return node;
            }
        }

        /// <summary>
        /// This stub answers from the site data without any load or query, giving null only for an
        /// unbound object; in CSOM the value stays null until the object has been retrieved.
        /// </summary>
        public bool? ServerObjectIsNull => Finder == null && _node == null ? (bool?)null : J == null;

        /// <summary>
        /// In this stub a property reads straight from a pending set or the site data with no Load
        /// needed, unlike CSOM, which throws PropertyOrFieldNotInitializedException for a property
        /// that was not loaded.
        /// </summary>
        internal T G<T>(T def = default(T), [CallerMemberName] string name = null)
        {
            lock (SiteStore.Sync)
            {
                if (Pend.TryGetValue(name, out var value)) return value == null ? default(T) : value is JToken t ? t.ToObject<T>() : (T)value;
                var token = J?[name];
                if (token == null || token.Type == JTokenType.Null) return def;
                return token.ToObject<T>();
            }
        }

        internal void S(object value, [CallerMemberName] string name = null)
        {
            lock (SiteStore.Sync) Pend[name] = value is ResourcePath path ? path.DecodedUrl : value;
        }

        internal static JToken ToToken(object value) => value == null ? JValue.CreateNull() : value as JToken ?? JToken.FromObject(value);

        // Applies the properties set since the last update to the object's data.
        internal void ApplyPending(JObject node)
        {
            lock (SiteStore.Sync)
            {
                foreach (var kv in Pend) node[kv.Key] = ToToken(kv.Value);
                Pend.Clear();
            }
        }

        // Update(): the set properties are written at ExecuteQuery and the change recorded.
        internal void QueueUpdate(string kind, Func<SiteStore, JObject, JObject> webOf, Func<JObject, Guid> listId = null, Func<JObject, int> itemId = null, Func<JObject, Guid> viewId = null)
        {
            Ctx.Queue(store =>
            {
                var node = Must;
                ApplyPending(node);
                store.Record(ChangeType.Update, kind, webOf(store, node), listId?.Invoke(node) ?? default(Guid), itemId?.Invoke(node) ?? 0, viewId?.Invoke(node) ?? default(Guid));
            });
        }

        private Dictionary<string, object> _children;

        // Navigation properties give the same object each time, as CSOM does.
        internal T Child<T>(Func<T> make, [CallerMemberName] string name = null)
        {
            lock (Pend)
            {
                if (_children == null) _children = new Dictionary<string, object>();
                if (!_children.TryGetValue(name, out var child)) _children[name] = child = make();
                return (T)child;
            }
        }

        internal static T Make<T>(ClientContext context, JObject node) where T : ClientObject, new() => new T().Bind<T>(context, node);
    }

    public class ClientObjectCollection<T> : ClientObject, IQueryable<T>, ISourced where T : ClientObject
    {
        private Func<IEnumerable<object>> Source = () => Enumerable.Empty<T>();
        Func<IEnumerable<object>> ISourced.Source { set => Source = value; }
        internal bool Snapshot;
        private List<T> _items;
        private int _version = -1;

        internal List<T> Items
        {
            get
            {
                lock (SiteStore.Sync)
                {
                    SiteStore.Current();
                    if (_items == null || _version != SiteStore.Version && !Snapshot)
                    {
                        _items = Source().Cast<T>().ToList();
                        _version = SiteStore.Version;
                    }
                    return _items;
                }
            }
        }

        /// <summary>
        /// Always true in this stub because items are read from the site file on demand; in CSOM it
        /// is false until the collection has been loaded by an executed query.
        /// </summary>
        public bool AreItemsAvailable => true;
        public int Count => Items.Count;
        public T this[int index] => Items[index];

        public IEnumerator<T> GetEnumerator() => Items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        Type IQueryable.ElementType => typeof(T);
        Expression IQueryable.Expression => Items.AsQueryable().Expression;
        IQueryProvider IQueryable.Provider => Items.AsQueryable().Provider;
    }

    internal interface ISourced
    {
        Func<IEnumerable<object>> Source { set; }
    }

    internal static class CollectionSource
    {
        internal static TC Src<TC>(this TC collection, ClientContext context, JObject owner, Func<IEnumerable<object>> source) where TC : ClientObject
        {
            collection.Bind<TC>(context, owner);
            ((ISourced)collection).Source = source;
            return collection;
        }
    }

    public static class ClientObjectQueryableExtension
    {
        public static IQueryable<TSource> Include<TSource>(this IQueryable<TSource> clientObjects, params Expression<Func<TSource, object>>[] retrievals) where TSource : ClientObject
        {
            // This stub returns the collection unchanged, so the listed properties have no effect;
            // in CSOM, Include names the properties to load for each item of the collection.
            return clientObjects;
        }

        public static IQueryable<TSource> IncludeWithDefaultProperties<TSource>(this IQueryable<TSource> clientObjects, params Expression<Func<TSource, object>>[] retrievals) where TSource : ClientObject
        {
            return clientObjects;
        }
    }

    public class ClientResult<T>
    {
        public T Value { get; internal set; }
    }

    public class ClientValueObject
    {
    }

    public sealed class ResourcePath : ClientValueObject
    {
        private string _url;

        public string DecodedUrl => _url;

        public static ResourcePath FromDecodedUrl(string decodedUrl) => new ResourcePath { _url = decodedUrl };
        internal static ResourcePath Of(string url) => FromDecodedUrl(url ?? string.Empty);
        public override string ToString() => DecodedUrl;
    }
}
