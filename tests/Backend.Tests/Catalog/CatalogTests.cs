/*
 * Checks that catalogs written by backup can be read back by restore, on a new temp folder for
 * each test. The constructor points the shared SharePointDbContextPool at that folder. Tests write
 * webs, lists, users and items through the backup access and the pool's list contexts. Then they
 * close the pool and read the folder back through the restore access. ClosePool also clears
 * SQLite's connection pools, so no pooled connection still holds a catalog file when Dispose
 * deletes the folder.
 */
using System;
using System.Data.Entity;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Threading;
using EvroZa.Db;
using EvroZa.DbModel;
using Pellara.Office365.Exchange.DbUtil;
using Xunit;

namespace Backend.Tests.Catalog
{
    /// <summary>
    /// The catalog rule the jobs rest on: what backup writes restore reads back.
    /// </summary>
    [Collection("SharePoint")]
    public class CatalogTests : IDisposable
    {
        /// <summary>
        /// A new folder per test instance, named with the GUID in "N" form (32 hex digits, no
        /// dashes), so two instances never share catalog files.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "catalog_" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// One list id per instance: SaveWebAndList, Item and BatchInsertItems all use it, so the
        /// items land in the catalog of the list the web and list records describe.
        /// </summary>
        private readonly Guid _listId = Guid.NewGuid();

        public CatalogTests()
        {
            // Every helper below reaches the catalogs through SharePointDbContextPool.Instance,
            // which this call sets up for the folder.
            SharePointDbContextPool.InitPool(_folder);
        }

        public void Dispose()
        {
            ClosePool();
            Directory.Delete(_folder, true);
        }

        /// <summary>
        /// Used mid-test, to release the backup's catalogs before restore reads them, and again
        /// from Dispose.
        /// </summary>
        private static void ClosePool()
        {
            if (SharePointDbContextPool.Instance != null)
            {
                SharePointDbContextPool.Instance.Dispose();
            }
            SQLiteConnection.ClearAllPools();
        }

        private ArcList SaveWebAndList(SharePointDbAccessForBackup dbAccess)
        {
            var web = new ArcWeb { Id = Guid.NewGuid(), Title = "root", Url = "https://contoso/sites/a", Created = DateTime.Now };
            dbAccess.SaveArcWeb(web);
            // web.PID is read only after SaveArcWeb has run, so the list takes the web's PID as it
            // stands after the save, beside its Guid.
            var list = new ArcList { Id = _listId, ParentWebId = web.Id, ParentWebPId = web.PID, Title = "Docs", BaseTemplate = 101 };
            dbAccess.SaveArcList(list);
            return list;
        }

        private void BatchInsertItems(params ArcListItem[] items)
        {
            // Items go straight into the per-list catalog: a bulk insert on the context's raw
            // SQLite connection, inside the context's transaction.
            using (var db = SharePointDbContextPool.Instance.GetDbContextForList(_listId))
            {
                using (var transaction = db.UsingTransaction())
                {
                    TableInformationForSqlite.BatchInsert(db.ListContext.Database.Connection as SQLiteConnection, "ArcListItem", _listId.ToString(), items, true);
                    // Set before the using block ends, so that disposing the transaction commits
                    // the insert.
                    transaction.IsSuccess = true;
                }
            }
        }

        private ArcListItem Item(int id, long listPid, string url, string dirUrl)
        {
            // DisplayName is "n" plus the id, e.g. id 1 gives "n1"; FileName is never set here.
            return new ArcListItem { Id = id, ParentListId = _listId, ParentListPId = listPid, DisplayName = "n" + id, FileUrl = url, FileDirUrl = dirUrl };
        }

        [Fact]
        public void NewCatalogGetsItsTablesAndIsReadBackByRestore()
        {
            var dbAccess = new SharePointDbAccessForBackup();
            var list = SaveWebAndList(dbAccess);
            // The same user 12 is saved twice; the Single() check at the end proves the second
            // save leaves no duplicate.
            dbAccess.SaveArcUsers(new[] { new ArcUser { Id = 12, Title = "Ann" } }, SharePointDbContextPool.ListIdForWeb);
            dbAccess.SaveArcUsers(new[] { new ArcUser { Id = 12, Title = "Ann" } }, SharePointDbContextPool.ListIdForWeb);
            BatchInsertItems(Item(1, list.PID, "/sites/a/Docs/a.txt", "/sites/a/Docs"));
            // The backup's pool is closed before the restore access opens the same folder.
            ClosePool();

            var restore = new ISharePointDbAccessForRestore(_folder);
            var root = restore.GetRootWebForBrowser();
            Assert.Equal("root", root.Title);
            Assert.Equal(_listId, restore.GetLists(root.PID).Single().Id);
            // Item set only FileUrl "/sites/a/Docs/a.txt", yet FileName comes back as "a.txt", so
            // the name is worked out from the stored URL between write and read.
            Assert.Equal("a.txt", restore.GetListItems(_listId, list.PID).Single().FileName);
            using (var db = SharePointDbContextPool.Instance.GetDbContextForWeb(SharePointDbContextPool.ListIdForWeb))
            {
                Assert.Equal(12, db.Context.ArcUsers.Single().Id);
            }
        }

        [Fact]
        public void ACommitThatFailsReleasesTheCatalogForOtherThreads()
        {
            // User 12 is stored first, so the failing thread's second insert of the same key makes
            // its commit throw.
            new SharePointDbAccessForBackup().SaveArcUsers(new[] { new ArcUser { Id = 12, Title = "Ann" } }, SharePointDbContextPool.ListIdForWeb);
            var failed = new ManualResetEventSlim();
            var done = new ManualResetEventSlim();
            var failing = new Thread(() =>
            {
                // No using here: the context and transaction are disposed by hand, so the commit's
                // exception can be caught and the thread kept alive afterwards.
                var db = SharePointDbContextPool.Instance.GetDbContextForWeb(SharePointDbContextPool.ListIdForWeb);
                var transaction = db.UsingTransaction();
                var copy = db.WebContext.ArcUsers.Add(new ArcUser { Id = 12, Title = "Ann" });
                transaction.IsSuccess = true;
                try
                {
                    transaction.Dispose();
                }
                catch (Exception)
                {
                    // Detach the rejected entity so the context no longer holds the duplicate as
                    // pending.
                    db.Context.Entry(copy).State = EntityState.Detached;
                }
                // Signal the failure, then keep this thread and its undisposed context alive until
                // the other thread has had its turn.
                failed.Set();
                done.Wait();
            });
            // A background thread, so a blocked attempt cannot keep the test process from exiting.
            var next = new Thread(() =>
            {
                using (var db = SharePointDbContextPool.Instance.GetDbContextForWeb(SharePointDbContextPool.ListIdForWeb))
                using (var transaction = db.UsingTransaction())
                {
                    transaction.IsSuccess = true;
                }
            }) { IsBackground = true };

            failing.Start();
            failed.Wait();
            next.Start();
            // Ten-second limit: if the failed commit still held the catalog, next would block and
            // Join would return false.
            bool nextFinished = next.Join(TimeSpan.FromSeconds(10));
            // Released whatever the outcome, so the failing thread ends before the assertion.
            done.Set();
            failing.Join();

            Assert.True(nextFinished);
        }
    }
}
