using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using EvroZa.Db;
using EvroZa.DbModel;
using Pellara.Office365.Exchange.DbUtil;
using Xunit;

namespace Backend.Tests.Catalog
{
    /// <summary>
    /// The catalog rules the jobs rest on: a new file gets its tables, BatchInsert's PIDs go on across runs,
    /// UpdateListItemFolderId links items to their folders, and what backup writes restore reads back.
    /// </summary>
    [Collection("SharePoint")]
    public class CatalogTests : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "catalog_" + Guid.NewGuid().ToString("N"));
        private readonly Guid _listId = Guid.NewGuid();

        public CatalogTests()
        {
            SharePointDbContextPool.InitPool(_folder);
        }

        public void Dispose()
        {
            ClosePool();
            Directory.Delete(_folder, true);
        }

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
            var list = new ArcList { Id = _listId, ParentWebId = web.Id, ParentWebPId = web.PID, Title = "Docs", BaseTemplate = 101 };
            dbAccess.SaveArcList(list);
            return list;
        }

        private void BatchInsertItems(params ArcListItem[] items)
        {
            using (var db = SharePointDbContextPool.Instance.GetDbContextForList(_listId))
            {
                using (var transaction = db.UsingTransaction())
                {
                    TableInformationForSqlite.BatchInsert(db.ListContext.Database.Connection as SQLiteConnection, "ArcListItem", _listId.ToString(), items, true);
                    transaction.IsSuccess = true;
                }
            }
        }

        private ArcListItem Item(int id, long listPid, string url, string dirUrl, int type = 0)
        {
            return new ArcListItem { Id = id, ParentListId = _listId, ParentListPId = listPid, DisplayName = "n" + id, FileUrl = url, FileDirUrl = dirUrl, FileSystemObjectType = type };
        }

        private static List<string> Tables(string file)
        {
            using (var connection = new SQLiteConnection("Data Source=" + file))
            {
                connection.Open();
                using (var command = new SQLiteCommand("select name from sqlite_master where type = 'table'", connection))
                using (var reader = command.ExecuteReader())
                {
                    var names = new List<string>();
                    while (reader.Read())
                    {
                        names.Add(reader.GetString(0));
                    }
                    return names;
                }
            }
        }

        [Fact]
        public void NewCatalogGetsItsTablesAndIsReadBackByRestore()
        {
            var dbAccess = new SharePointDbAccessForBackup();
            var list = SaveWebAndList(dbAccess);
            dbAccess.SaveArcUsers(new[] { new ArcUser { Id = 12, Title = "Ann" } }, SharePointDbContextPool.ListIdForWeb);
            dbAccess.SaveArcUsers(new[] { new ArcUser { Id = 12, Title = "Ann" } }, SharePointDbContextPool.ListIdForWeb);
            BatchInsertItems(Item(1, list.PID, "/sites/a/Docs/a.txt", "/sites/a/Docs"));
            ClosePool();

            Assert.Contains("ArcWeb", Tables(Path.Combine(_folder, Guid.Empty + "_Catalog.sqlite")));
            Assert.Contains("ArcListItem", Tables(Path.Combine(_folder, _listId + "_Catalog.sqlite")));

            var restore = new ISharePointDbAccessForRestore(_folder);
            var root = restore.GetRootWebForBrowser();
            Assert.Equal("root", root.Title);
            Assert.Equal(_listId, restore.GetLists(root.PID).Single().Id);
            Assert.Equal("a.txt", restore.GetListItems(_listId, list.PID).Single().FileName);
            using (var db = SharePointDbContextPool.Instance.GetDbContextForWeb(SharePointDbContextPool.ListIdForWeb))
            {
                Assert.Equal(12, db.Context.ArcUsers.Single().Id);
            }
        }

        [Fact]
        public void BatchInsertPidsGoOnAcrossRuns()
        {
            var list = SaveWebAndList(new SharePointDbAccessForBackup());
            var first = new[] { Item(1, list.PID, "/a/1", "/a"), Item(2, list.PID, "/a/2", "/a") };
            BatchInsertItems(first);
            Assert.Equal(new long[] { 1, 2 }, first.Select(m => m.PID));
            using (var db = SharePointDbContextPool.Instance.GetDbContextForWeb(SharePointDbContextPool.ListIdForWeb))
            {
                TableInformationForSqlite.UpdateIncrementPID(() => db.WebContext.ArcListChanges.ToList(), (newItems, updateItems) =>
                {
                    db.WebContext.ArcListChanges.AddRange(newItems.Select(m => new ArcListChangeToken { DbName = m.DbName, DbIncrementStringValue = m.DbIncrementStringValue }));
                    db.WebContext.SaveChanges();
                });
            }
            new DataAccessForIncrement().DeleteListItem(_listId, list.PID, 2);
            ClosePool();

            SharePointDbContextPool.InitPool(_folder);
            var second = new[] { Item(3, list.PID, "/a/3", "/a") };
            BatchInsertItems(second);
            Assert.Equal(3, second[0].PID);
        }

        [Fact]
        public void UpdateListItemFolderIdLinksItemsToTheirFolders()
        {
            var dbAccess = new SharePointDbAccessForBackup();
            var list = SaveWebAndList(dbAccess);
            var folder = Item(1, list.PID, "/sites/a/Docs/F", "/sites/a/Docs", 1);
            BatchInsertItems(folder, Item(2, list.PID, "/sites/a/Docs/F/b.txt", "/sites/a/Docs/F"), Item(3, list.PID, "/sites/a/Docs/c.txt", "/sites/a/Docs"));
            dbAccess.UpdateListItemFolderId(new ArcListWithDb { Id = _listId, PID = list.PID });
            ClosePool();

            var restore = new ISharePointDbAccessForRestore(_folder);
            Assert.Equal(new[] { "b.txt" }, restore.GetItemsForFolder(folder.PID, list.PID, out _).Select(m => m.FileName));
            Assert.Equal(new[] { "F", "c.txt" }, restore.GetDirectChildItemsForList(list.PID, out int template).Select(m => m.FileName));
            Assert.Equal(101, template);
        }
    }
}
