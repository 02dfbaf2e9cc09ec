/*
 * Wraps a per-list Entity Framework context over a SQLite file with a shared lifetime count,
 * nested transactions and a per-list lock across threads. Each wrapper registers itself with
 * ContextManager when built. When DecRef drops the count to zero, it saves pending changes,
 * disposes the inner context and marks the wrapper disposed there. BeginTransaction enters the
 * static lock for the list and opens a database transaction only on the outermost call. The Commit
 * or Rollback that brings the transaction count back to zero ends the transaction and releases the
 * lock.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.SQLite;
using System.Threading;
using Pellara.Office365.Exchange.Util;
using Pellara.Office365.Log;
using Pellara.Office365;

namespace EvroZa.Db
{
    /// <summary>
    /// Wrapper whose inner context is the web-level ArcSharePointDbContextInternal, chosen by
    /// passing false for isList.
    /// </summary>
    public class ArcSharePointDbContext : ArcSharePointDbContextBase
    {
        public ArcSharePointDbContext(string dbFolder, Guid listId)
            : base(dbFolder, listId, false)
        {

        }

        /// <summary>
        /// Forwards to the base, which decrements the reference count rather than disposing
        /// outright.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
        }
    }

    /// <summary>
    /// Wrapper over the list-level inner context, chosen by passing true for isList.
    /// </summary>
    public class ArcSharePointListDbContext : ArcSharePointDbContextBase
    {
        public ArcSharePointListDbContext(string dbFolder, Guid listId)
            : base(dbFolder, listId, true)
        {

        }
    }

    /// <summary>
    /// 提供对web和list的基本访问
    /// </summary>
    public class ArcSharePointDbContextBase : IDisposable
    {
        /// <summary>
        /// One monitor object per list id, shared by every wrapper in the process; entries are
        /// added on first use and nothing here removes them.
        /// </summary>
        static Dictionary<Guid, LockObject> _listLockObjects = new Dictionary<Guid, LockObject>();

        /// <summary>
        /// Picks the inner context type from isList, then gives the wrapper a fresh ContextGuid and
        /// registers it so ContextManager.Output can report wrappers that never reached a zero
        /// reference count.
        /// </summary>
        protected ArcSharePointDbContextBase(string dbFolder, Guid listId, bool isList)
        {
            if (isList)
            {
                Context = new ArcSharePointListDbContextInternal(dbFolder, listId);
            }
            else
            {
                Context = new ArcSharePointDbContextInternal(dbFolder, listId);
            }

            ContextGuid = Guid.NewGuid();
            ContextManager.Instance.NewContext(ContextGuid, this, listId);

            LogFactory.LogInstance.WriteProg(string.Format("New list db context {0}", listId));
        }

        /// <summary>
        /// Key of this wrapper in ContextManager; distinct per wrapper even when several share a
        /// list id.
        /// </summary>
        public readonly Guid ContextGuid;
        /// <summary>
        /// Changed only through Interlocked, so AddRef and DecRef may run on different threads;
        /// teardown happens when a decrement yields exactly zero.
        /// </summary>
        int _refCounter = 0;
        /// <summary>
        /// Non-null only between the outermost BeginTransaction and the Commit or Rollback that
        /// returns _transactionRefCount to zero.
        /// </summary>
        DbContextTransaction _transaction;
        int _transactionRefCount = 0;

        public Guid ListId { get { return Context.ListId; } }

        public ArcSharePointDbContextBaseInternal Context { get; private set; }
        /// <summary>
        /// Null when the wrapper holds the list-level context, and ListContext is null in the
        /// opposite case.
        /// </summary>
        public ArcSharePointDbContextInternal WebContext { get { return Context as ArcSharePointDbContextInternal; } }
        public ArcSharePointListDbContextInternal ListContext { get { return Context as ArcSharePointListDbContextInternal; } }

        public void AddRef()
        {
            Interlocked.Increment(ref _refCounter);
        }

        public void DecRef()
        {
            // Only the decrement that reaches zero saves and disposes; after two AddRef calls, the
            // first DecRef leaves 1 and does nothing else.
            if (Interlocked.Decrement(ref _refCounter) == 0)
            {
                //说明已经没有对context的引用了，所以将其释放掉，并保存修改
                if (_transaction != null)
                {
                    // Refuses to save while a transaction is open; the count is already zero at
                    // this point and the context is left undisposed.
                    throw new Exception("Please commit/rollback transaction first.");
                }

                LogFactory.LogInstance.WriteProg(string.Format("dispose list db context {0}, and begin save changes", ListId));

                // Pending changes are written before disposal, so callers need not call
                // SaveChanges themselves before the last DecRef.
                Context.SaveChanges();

                LogFactory.LogInstance.WriteProg(string.Format("end save changes list db context {0}", ListId));
                Context.Dispose();
                // Marks the entry as disposed; the entry stays in the manager's dictionary.
                ContextManager.Instance.DisposeContext(ContextGuid);

                if (DisposedEvent != null)
                {
                    DisposedEvent(this, null);
                }
            }
        }

        public event EventHandler DisposedEvent;

        /// <summary>
        /// 进入重操作之前要调用这个步骤来锁定process对象，以防止其他线程谋求访问
        /// </summary>
        public static void EnterListObject(Guid listId)
        {
            LockObject l = null;

            // The dictionary lock guards only lookup and creation; the list monitor is entered
            // after it is released, so a thread waiting on one list does not block other lists.
            lock (_listLockObjects)
            {
                if (!_listLockObjects.TryGetValue(listId, out l))
                {
                    l = new LockObject();
                    _listLockObjects.Add(listId, l);
                }
            }

            LogFactory.LogInstance.WriteProg(string.Format("Enter Lock [{0}] for list [{1}]", l.LockNumber, listId));
            // Monitor is reentrant, so the same thread may enter the same list repeatedly and must
            // exit as many times.
            Monitor.Enter(l);
        }

        /// <summary>
        /// Releases the list monitor taken by EnterListObject and throws if no lock object was ever
        /// created for the list; Monitor.Exit requires the calling thread to own the lock.
        /// </summary>
        public static void ExistListObject(Guid listId)
        {
            LockObject l = null;

            lock (_listLockObjects)
            {
                if (!_listLockObjects.TryGetValue(listId, out l))
                {
                    throw new Exception(string.Format("can't find list {0} lock object.", listId));
                }
            }

            LogFactory.LogInstance.WriteProg(string.Format("Exist Lock [{0}] for list [{1}]", l.LockNumber, listId));
            Monitor.Exit(l);
        }

        public virtual void Dispose()
        {
            DecRef();
        }

        public void BeginTransaction()
        {
            // Only the outermost call takes the list lock and opens the database transaction;
            // after two BeginTransaction calls and one Commit the count is 1 and nothing is
            // committed yet.
            if (_transaction == null)
            {
                LogFactory.LogInstance.WriteProg(string.Format("start transaction start list db context {0}", ListId));

                EnterListObject(this.ListId);
                _transaction = Context.Database.BeginTransaction();

                LogFactory.LogInstance.WriteProg(string.Format("start transaction end list db context {0}", ListId));
            }

            _transactionRefCount++;
        }

        public void CommitTransaction()
        {
            if (_transaction == null)
            {
                throw new ArgumentException("Please begin transaction first.");
            }

            _transactionRefCount--;

            if (_transactionRefCount == 0)
            {
                LogFactory.LogInstance.WriteProg(string.Format("commit transaction start list db context {0}", ListId));

                // The finally releases the list lock and clears the transaction even if saving or
                // committing throws, so a later BeginTransaction starts a fresh transaction.
                try
                {
                    Context.SaveChanges();

                    _transaction.Commit();
                }
                finally
                {
                    ExistListObject(this.ListId);

                    LogFactory.LogInstance.WriteProg(string.Format("commit transaction end list db context {0}", ListId));

                    _transaction.Dispose();
                    _transaction = null;
                }
            }
        }

        public void RollbackTransaction()
        {
            if (_transaction == null)
            {
                throw new ArgumentException("Please begin transaction first, if you want rollback.");
            }

            _transactionRefCount--;

            if (_transactionRefCount == 0)
            {
                LogFactory.LogInstance.WriteWarning(string.Format("rollback transaction start list db context {0}", ListId));

                // Nothing is saved on this path; the database transaction is rolled back, then the
                // list lock is released.
                _transaction.Rollback();

                ExistListObject(this.ListId);

                _transaction.Dispose();
                _transaction = null;
            }
        }

        /// <summary>
        /// Passing false makes the call do nothing, so callers can pass a flag through instead of
        /// branching.
        /// </summary>
        public void SaveChanges(bool isSave = true)
        {
            if (isSave)
            {
                LogFactory.LogInstance.WriteProg(string.Format("start list db context {0} save", ListId));

                Context.SaveChanges();

                LogFactory.LogInstance.WriteProg(string.Format("end list db context {0} save", ListId));
            }
        }

        /// <summary>
        /// 如果异常IsSuccess没有被设置为true，则默认数据回滚操作
        /// </summary>
        public IDisposalUtil UsingTransaction()
        {
            // The returned object has already begun the transaction; disposing it commits when
            // IsSuccess is true and rolls back otherwise, so leaving a using block by an exception
            // rolls back.
            return new TransactionUtil(this);
        }


        /// <summary>
        /// Pairs one BeginTransaction with exactly one Commit or Rollback, keeping the nested count
        /// balanced.
        /// </summary>
        private class TransactionUtil : IDisposalUtil
        {
            public TransactionUtil(ArcSharePointDbContextBase context)
            {
                IsSuccess = false;
                _context = context;

                context.BeginTransaction();
            }

            public bool IsSuccess { get; set; }

            public void Dispose()
            {
                if (IsSuccess)
                {
                    _context.CommitTransaction();
                }
                else
                {
                    _context.RollbackTransaction();
                }
            }

            ArcSharePointDbContextBase _context;
        }
    }
}
