/*
 * Process-wide pool of database contexts for backup storage, created once by InitPool and reached
 * through Instance. GetDbContext hands out one context per pair of list id and calling thread.
 * Guid.Empty, exposed as ListIdForWeb, yields the web-level ArcSharePointDbContext, and any other
 * id yields an ArcSharePointListDbContext. The first request for each list id also runs a one-time
 * database initialisation. When a context raises its disposed event, it is dropped from the pool.
 * InitPool must run before Instance is used, because Instance stays null until then.
 */
using Pellara.Office365;
using Pellara.Office365.Exchange.DbUtil;
using Pellara.Office365.Exchange.Manager;
using Pellara.Office365.Exchange.Util;
using Pellara.Office365.SharePoint;
using Pellara.Office365.Util;
using EvroZa.DbModel;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Threading;

namespace EvroZa.Db
{
    public class SharePointDbContextPool : IDisposable
    {
        /// <summary>
        /// Pool key built from a list id and the managed id of the thread that constructs the key.
        /// The same list therefore maps to a separate context on each thread.
        /// </summary>
        private class ContextThreadList
        {
            public readonly int ThreadId;
            public readonly Guid ListId;
            private string _hashCode;
            public ContextThreadList(Guid listId)
            {
                ListId = listId;
                ThreadId = Thread.CurrentThread.ManagedThreadId;
                // Equality and hashing rest only on this string. For example, list X on thread 7
                // gives "X_7", and every key built for X on thread 7 compares equal.
                _hashCode = string.Format("{0}_{1}", ListId, ThreadId);
            }

            public override int GetHashCode()
            {
                return _hashCode.GetHashCode();
            }

            public override bool Equals(object obj)
            {
                return (obj is ContextThreadList) && ((ContextThreadList)obj)._hashCode == _hashCode;
            }

            public override string ToString()
            {
                return _hashCode;
            }
        }

        /// <summary>
        /// if the listId is listId of web, then the context is ArcSharePointDbContext
        /// otherwise, the context is ArcSharePointListDbContext
        /// </summary>
        private Dictionary<ContextThreadList, ArcSharePointDbContextBase> _contextPool = new Dictionary<ContextThreadList, ArcSharePointDbContextBase>();

        /// <summary>
        /// List ids whose initialisation has finished. The set is shared across threads and is also
        /// the lock object that serialises initialisation.
        /// </summary>
        private HashSet<Guid> _initListIds = new HashSet<Guid>();

        /// <summary>
        /// Null until InitPool runs; Dispose sets it back to null.
        /// </summary>
        public static SharePointDbContextPool Instance;
        private static LockObject _lock = new LockObject();

        /// <summary>
        /// Guid.Empty marks the web-level database, as opposed to a per-list one.
        /// </summary>
        public static readonly Guid ListIdForWeb = Guid.Empty;

        /// <summary>
        /// One access object is created with the pool, and GetDbAccess returns it to all callers.
        /// </summary>
        private readonly ISharePointDbAccessForBackup _dbAccess = new SharePointDbAccessForBackup();

        private readonly string _dbFolder;

        private SharePointDbContextPool(string dbFolder)
        {
            _dbFolder = dbFolder;
        }

        /// <summary>
        /// 在使用连接池前，执行此操作用于初始化
        /// </summary>
        /// <param name="dbFileFolder">Db文件保存的文件夹</param>
        public static void InitPool(string dbFileFolder)
        {
            // Double-checked: the outer test skips the lock once the pool exists, and the inner
            // test stops two racing threads from both creating it.
            if (Instance == null)
            {
                lock (_lock)
                {
                    if (Instance == null)
                    {
                        if (!IOEx.DirectoryExist(dbFileFolder, false))
                        {
                            IOEx.CreateDirectory(dbFileFolder, false);
                        }

                        Instance = new SharePointDbContextPool(dbFileFolder);

                        // The new instance is registered with DisposeManager right after creation.
                        DisposeManager.RegisterInstance(Instance);
                    }
                }
            }
        }

        /// <summary>
        /// Runs the initialisation at most once per list id. Concurrent first callers wait on the
        /// lock, and later callers return at once.
        /// </summary>
        private void InitDatabase(Guid listId, ArcSharePointDbContextBase context)
        {
            lock (_initListIds)
            {
                if (_initListIds.Contains(listId))
                {
                    return;
                }

                if (listId == ListIdForWeb)
                {
                    // For the web database, InitIncrementPID receives a function that materialises
                    // all ArcListChanges rows through this context.
                    TableInformationForSqlite.InitIncrementPID(() =>
                    {
                        return context.WebContext.ArcListChanges.Select(m => m).ToList();
                    });
                }
                else
                {
                    //强制加载表，否则多线程情况下，由于Lazy Load，会导致用到索引时，才创建该表
                    context.ListContext.ArcGroups.Select(m => m).ToList();
                }

                // The id is recorded only after the query succeeds. If the query throws, the id
                // stays absent and the next GetDbContext retries the initialisation.
                _initListIds.Add(listId);
            }
        }

        /// <summary>
        /// Accepts only ListIdForWeb and throws ArgumentException for any other id.
        /// </summary>
        public ArcSharePointDbContext GetDbContextForWeb(Guid listId)
        {
            if (listId != ListIdForWeb)
            {
                throw new ArgumentException();
            }

            return GetDbContext(listId) as ArcSharePointDbContext;
        }

        /// <summary>
        /// Rejects ListIdForWeb with ArgumentException; every other id gets a list context.
        /// </summary>
        public ArcSharePointListDbContext GetDbContextForList(Guid listId)
        {
            if (listId == ListIdForWeb)
            {
                throw new ArgumentException();
            }

            return GetDbContext(listId) as ArcSharePointListDbContext;
        }

        /// <returns>if listId == Guid.Empty, return ArcSharePointDbContext, otherwise, return ArcSharePointListDbContext</returns>
        public ArcSharePointDbContextBase GetDbContext(Guid listId)
        {
            ContextThreadList listThreadId = new ContextThreadList(listId);

            ArcSharePointDbContextBase context;
            lock (_contextPool)
            {
                if (!_contextPool.TryGetValue(listThreadId, out context))
                {
                    if (listId == ListIdForWeb)
                    {
                        context = new ArcSharePointDbContext(_dbFolder, listId);
                    }
                    else
                    {
                        context = new ArcSharePointListDbContext(_dbFolder, listId);
                    }

                    // Subscribing here lets the pool drop the entry once the context is disposed.
                    context.DisposedEvent += Context_DisposedEvent;
                    _contextPool.Add(listThreadId, context);
                }

                context.AddRef();
            }

            // Called after the pool lock is released, so initialisation queries don't hold up
            // other threads fetching contexts.
            InitDatabase(listId, context);
            return context;
        }

        private void Context_DisposedEvent(object sender, EventArgs e)
        {
            lock (_contextPool)
            {
                // The key is rebuilt from the sender's ListId and the thread running this handler.
                // The entry is removed only when disposal runs on the thread that obtained the
                // context.
                ContextThreadList contextKey = new ContextThreadList((sender as ArcSharePointDbContextBase).ListId);
                if (_contextPool.ContainsKey(contextKey))
                {
                    _contextPool.Remove(contextKey);
                }
            }
        }

        private void WriteDbLogs(string message)
        {
        }

        public ISharePointDbAccessForBackup GetDbAccess()
        {
            return _dbAccess;
        }

        /// <summary>
        /// Clears only the static Instance, after which InitPool can create a new pool.
        /// </summary>
        public void Dispose()
        {
            Instance = null;
        }
    }
}
