/*
 * Builds and runs SharePoint client contexts. SharePointContextPool keeps one pool per root site
 * URL in a static dictionary, and GetInstance picks the pool whose root matches a URL or is
 * closest to it. Its ExecuteQuery methods open a context with the pool's credentials, set a
 * request timeout and run the caller's action through a retry helper with cancel checks.
 * SharePointContextPoolForThread is one shared instance that caches a context per thread and URL
 * and keeps it open across calls until ReleaseThreadInstance or Dispose runs on that thread.
 * NewSharePointPool has to run before GetInstance can hand back a pool.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Pellara.Office365.Exchange.Util.Setting;
using Microsoft.SharePoint.Client;
using System.Net;
using System.Security;
using Pellara.Office365.Util;
using Pellara.Office365.Exchange.Manager;
using System.Threading;
using Pellara.Office365.Exchange.Util;
using Pellara.Office365.Exchange;
using Pellara.Office365;
using EvroZa.Util;
using Pellara.Office365.Log;

namespace EvroZa.Network
{
    /// <summary>
    /// Holds the credentials and root URL for one site collection; instances are created only
    /// through NewSharePointPool or by the per-thread subclass.
    /// </summary>
    public class SharePointContextPool
    {
        public readonly string UserName;
        public readonly string Password;
        public readonly string RootUrl;

        protected SharePointContextPool(string rootUrl, string userName, string password)
        {
            this.UserName = userName;
            this.Password = password;
            this.RootUrl = rootUrl;
        }

        #region sharepointpool

        /// <summary>
        /// Wraps one ClientContext with credentials chosen by host type; Dispose closes the
        /// underlying context, so each use through a using block is a fresh connection.
        /// </summary>
        protected class SharePointContext : ISharePointContext
        {
            protected readonly ClientContext _context;

            internal SharePointContext(string userName, string password, UriEx webFullUrl)
            {
                // The check is on the lower-cased URL text, so any URL containing sharepoint.com
                // counts as online. The result is written to the global CloudConfig flag, which
                // means the most recently built context decides the flag for all code reading it.
                if (webFullUrl.ToString().ToLower().IndexOf("sharepoint.com") >= 0)
                {
                    CloudConfig.Instance.SharePointLocalServer = false;
                }
                else
                {
                    CloudConfig.Instance.SharePointLocalServer = true;
                }
                

                ClientContext ctx = new ClientContext(webFullUrl);
                ctx.Tag = new object();
                SecureString securePassword = new SecureString();

                string tempPassword = password;

                // Copies the password one char at a time into the SecureString; an empty password
                // gives an empty SecureString, and a null password fails here on Length.
                for (int nIndex = 0; nIndex < tempPassword.Length; nIndex++)
                {
                    char c = tempPassword[nIndex];
                    securePassword.AppendChar(c);
                }

                // On-premises servers get Windows NetworkCredential, while online sites need
                // SharePointOnlineCredentials; which one is chosen follows from the flag set
                // above.
                if (CloudConfig.Instance.SharePointLocalServer)
                {//内部SP
                    ctx.Credentials = new NetworkCredential(userName, securePassword);
                }
                else
                {//O365 SP
                    ctx.Credentials = new SharePointOnlineCredentials(userName, securePassword);
                }

                this._context = ctx;
            }

            public ClientContext Context
            {
                get
                {
                    return this._context;
                }
            }

            public virtual void Dispose()
            {
                this._context.Dispose();
            }
        }

        /// <summary>
        /// Guards _urlToPool for both lookups in GetInstance and additions in NewSharePointPool.
        /// </summary>
        private static object _instanceLock = new object();

        /// <summary>
        /// Maps each registered root site URL to its pool; GetInstance resolves any site URL
        /// against these keys.
        /// </summary>
        private static Dictionary<UriEx, SharePointContextPool> _urlToPool = new Dictionary<UriEx, SharePointContextPool>();

        public static SharePointContextPool GetInstance(UriEx url)
        {
            SharePointContextPool pool = null;
            using (ReadWriteLockExtension.LockWhile(_instanceLock, delegate()
            {
                // Fast path for the common single-pool case: the one pool is returned for any URL
                // related to its root, and an unrelated URL is treated as a programming error.
                if (_urlToPool.Count == 1)
                {
                    if (UriEx.GetUrlRelationShipDetail(_urlToPool.Keys.ElementAt(0), url) == UriEx.UrlRelationShipDetail.Unrelated)
                    {
                        throw new InvalidProgramException("Code error for pool with 1 cache.");
                    }
                    pool = _urlToPool.Values.ElementAt(0);
                    return;
                }


                SharePointContextPool poolTemp = null;
                // Best slash count seen so far, starting at int.MaxValue so a related pool can
                // replace the initial value.
                int slashCount = int.MaxValue;
                foreach (var kvp in _urlToPool)
                {
                    int slashCountTemp = 0;
                    // For each pool, compares its root with the requested URL; an exact match ends
                    // the search at once, otherwise UriEx.GetClosest decides whether this pool's
                    // slash count beats the best so far.
                    var detail = UriEx.GetUrlRelationShipDetail(kvp.Key, url, out slashCountTemp);
                    if (detail != UriEx.UrlRelationShipDetail.Unrelated)
                    {
                        if (detail == UriEx.UrlRelationShipDetail.Same)
                        {
                            poolTemp = kvp.Value;
                            break;
                        }
                        else
                        {
                            if (UriEx.GetClosest(slashCountTemp, slashCount))
                            {
                                poolTemp = kvp.Value;
                                slashCount = slashCountTemp;
                            }
                        }
                    }
                }
                pool = poolTemp;
                // Having no pools at all, or no pool related to the URL, ends here with an
                // exception rather than a null result.
                if (pool == null)
                {
                    throw new InvalidProgramException("Code Error for pool");
                }
            })) { }
            return pool;
        }

        /// <summary>
        /// The delegate reads the pool already stored under rootSiteUrl and swaps in the new one
        /// only when user name or password differ. Registering the same credentials twice keeps the
        /// existing pool.
        /// </summary>
        public static void NewSharePointPool(UriEx rootSiteUrl, string userName, string password)
        {
            SharePointContextPool pool = new SharePointContextPool(rootSiteUrl, userName, password);
            CollectionUtil.Dic_AddToDictionary(pool, _urlToPool, item => item.RootUrl, delegate(SharePointContextPool p)
            {
                var existpool = _urlToPool[rootSiteUrl];
                if (existpool.UserName != userName || existpool.Password != password)
                {
                    _urlToPool[rootSiteUrl] = pool;
                }
            }, _instanceLock);
        }
        #endregion

        /// <summary>
        /// Each call opens its own context through GetSharePointContext and disposes it at the end
        /// of the using block. The base pool therefore reconnects every time, while the per-thread
        /// subclass turns that dispose into a no-op.
        /// </summary>
        public virtual void ExecuteQuery(UriEx siteUrl, Action<ClientContext> action, string descriptionFormat, params Object[] args)
        {
            using (ISharePointContext context = GetSharePointContext(siteUrl))
            {
                // The config value is in seconds and RequestTimeout takes milliseconds, so for
                // example 180 becomes 180000.
                context.Context.RequestTimeout = CloudConfig.Instance.SharePointNormalRequestTimeOutInSecond * 1000;

                ExecuteQueryInternal(context.Context, action, descriptionFormat, args);
            }
        }

        /// <summary>
        /// Same flow as ExecuteQuery, but it uses the longer file transfer timeout setting, also
        /// converted from seconds to milliseconds.
        /// </summary>
        public virtual void ExcuteQueryForFileDownloadAndUpload(UriEx siteUrl, Action<ClientContext> action, string descriptionFormat, params Object[] args)
        {
            using (ISharePointContext context = GetSharePointContext(siteUrl))
            {
                context.Context.RequestTimeout = CloudConfig.Instance.SharePointDownloadAndUploadFileTimeOut * 1000;

                ExecuteQueryInternal(context.Context, action, descriptionFormat, args);
            }
        }

        /// <summary>
        /// Static form for callers that already hold a ClientContext; it sets the file transfer
        /// timeout on that context and leaves disposal to the caller.
        /// </summary>
        public static void ExecuteQueryForFileDownloadAndUpload(ClientContext context, Action<ClientContext> action, string descriptionFormat, params Object[] args)
        {
            context.RequestTimeout = CloudConfig.Instance.SharePointDownloadAndUploadFileTimeOut * 1000;

            ExecuteQueryInternal(context, action, descriptionFormat, args);
        }

        /// <summary>
        /// The description is formatted once, before the helper runs, and passed to
        /// RetryTimeOutHelper.DoAction as its label; the object the helper returns is disposed by
        /// the empty using block.
        /// </summary>
        protected static void ExecuteQueryInternal(ClientContext context, Action<ClientContext> action, string descriptionFormat, params Object[] args)
        {
            using (RetryTimeOutHelper.DoAction(() =>
            {
                // These checks sit inside the delegate, so they run again each time the helper
                // invokes it, before the caller's action touches the server.
                ProgressManager.Instance.IsJobCanceled();
                ExceptionHandlerFactory.Instance.IsCanceled();
                ExceptionHandlerFactory.Instance.IsTerminateTask();
                action(context);
            }, string.Format(descriptionFormat, args), null))
            { }
        }

        /// <summary>
        /// Static form using the normal request timeout on a context the caller owns and disposes.
        /// </summary>
        public static void ExecuteQuery(ClientContext context, Action<ClientContext> action, string descriptionFormat, params Object[] args)
        {
            context.RequestTimeout = CloudConfig.Instance.SharePointNormalRequestTimeOutInSecond * 1000;

            ExecuteQueryInternal(context, action, descriptionFormat, args);
        }

        /// <summary>
        /// Overridden in the per-thread pool to hand out cached contexts instead of a new one per
        /// call.
        /// </summary>
        protected virtual ISharePointContext GetSharePointContext(UriEx siteUrl)
        {
            return new SharePointContext(UserName, Password, siteUrl);
        }
    }

    /// <summary>
    /// A single shared pool whose contexts live per managed thread and per URL; its empty RootUrl
    /// means it is reached through its own GetInstance, never through the URL dictionary of the
    /// base class.
    /// </summary>
    public class SharePointContextPoolForThread : SharePointContextPool, IDisposable
    {
        /// <summary>
        /// Builds a text key of thread id and URL, for example thread 7 gives "7_" followed by the
        /// URL text; equality and hashing both go through that key.
        /// </summary>
        private class ThreadUriExForKey
        {
            public ThreadUriExForKey(UriEx url)
            {
                ThreadId = Thread.CurrentThread.ManagedThreadId;
                Url = url;
                Key = GetKey();
            }

            private string GetKey()
            {
                return string.Format("{0}_{1}", ThreadId, Url);
            }

            public UriEx Url { get; private set; }

            public int ThreadId { get; private set; }

            public string Key { get; private set; }

            public override bool Equals(object obj)
            {
                return (obj is ThreadUriExForKey) && (this.Key == (obj as ThreadUriExForKey).Key);
            }

            public override int GetHashCode()
            {
                return this.Key.GetHashCode();
            }

            public override string ToString()
            {
                return this.Key;
            }
        }

        /// <summary>
        /// Null until NewSharePointPool is first called, so GetInstance returns null before then.
        /// </summary>
        private static SharePointContextPoolForThread _instance;

        private static LockObject _instanceLock = new LockObject();

        public SharePointContextPoolForThread(string userName, string password)
            : base(string.Empty, userName, password)
        {

        }

        /// <summary>
        /// Outer key is ManagedThreadId and inner key is the site URL; contexts are only handed to
        /// the thread whose id they are stored under.
        /// </summary>
        private Dictionary<int,Dictionary<UriEx, ISharePointContext>> _urlToPool = new Dictionary<int,Dictionary<UriEx,ISharePointContext>>();

        public static SharePointContextPoolForThread GetInstance()
        {
            return _instance;
        }

        /// <summary>
        /// Closes the real connections of the calling thread only; contexts held for other threads
        /// are left open.
        /// </summary>
        public void ReleaseThreadInstance()
        {
            lock (_urlToPool)
            {
                Dictionary<UriEx, ISharePointContext> result;
                if (_urlToPool.TryGetValue(Thread.CurrentThread.ManagedThreadId, out result))
                {
                    foreach (var item in result.Values)
                    {
                        ((SharePointContextForThread)item).Release();
                    }

                    return;
                }
            }
        }

        /// <summary>
        /// Double-checked: the unlocked test skips the lock when the same credentials are already
        /// in place, and the locked test stops two threads from both replacing the instance. Every
        /// new instance is registered with DisposeManager.
        /// </summary>
        public static void NewSharePointPool(string userName, string password)
        {
            if (_instance == null || _instance.UserName != userName || _instance.Password != password)
            {
                lock (_instanceLock)
                {
                    if (_instance == null || _instance.UserName != userName || _instance.Password != password)
                    {
                        _instance = new SharePointContextPoolForThread(userName, password);
                        DisposeManager.RegisterInstance(_instance);
                    }
                }
            }
        }

        /// <summary>
        /// Dispose is deliberately empty so that the using blocks in ExecuteQuery leave the cached
        /// context open for reuse; only Release closes the ClientContext.
        /// </summary>
        class SharePointContextForThread : SharePointContextPool.SharePointContext
        {
            public SharePointContextForThread(string userName, string password, UriEx webFullUrl)
                : base(userName, password, webFullUrl)
            {

            }

            public override void Dispose()
            {
                //do nothing
            }

            public void Release()
            {
                this._context.Dispose();
            }
        }

        protected override ISharePointContext GetSharePointContext(UriEx siteUrl)
        {
            // The lock keeps lookup and insertion together, because the outer dictionary is shared
            // by all threads even though each inner one is used by its own thread.
            lock (_urlToPool)
            {
                Dictionary<UriEx, ISharePointContext> result;
                if (!_urlToPool.TryGetValue(Thread.CurrentThread.ManagedThreadId, out result))
                {
                    result = new Dictionary<UriEx, ISharePointContext>();
                    _urlToPool.Add(Thread.CurrentThread.ManagedThreadId, result);
                }

                ISharePointContext spContext;
                // The first request for a URL on this thread creates and stores a context; later
                // requests get the same object back.
                if (!result.TryGetValue(siteUrl, out spContext))
                {
                    spContext = new SharePointContextForThread(UserName, Password, siteUrl);
                    result.Add(siteUrl, spContext);
                }

                return spContext;
            }
        }

        /// <summary>
        /// Runs only for the calling thread, like ReleaseThreadInstance.
        /// </summary>
        public void Dispose()
        {
            ReleaseThreadInstance();
        }
    }
}
