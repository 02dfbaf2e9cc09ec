/*
 * Backs up the sample site, walks the backup through BrowseChildrenForRestore level by level, and
 * restores chosen objects to a local folder. Children drains the returned collection into a list,
 * and Show renders each level as "title:type" for comparison. RestoreToDisk sets the job info and
 * then runs the restore. Restored reads back every file the job wrote under its single Restore_
 * folder, so each test compares whole trees. They check which objects appear at each level, which
 * versions each RestoreVersion writes, and that an object missing from the backup writes nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using SharePointCom;
using Xunit;

namespace Backend.Tests.SharePoint
{
    [Collection("SharePoint")]
    public class RestoreToDiskTests : IDisposable
    {
        private readonly SampleSite _site = new SampleSite();

        public void Dispose()
        {
            _site.Dispose();
        }

        private List<SharePointObject> Children(string session, SharePointObject parent)
        {
            ISharePointObjectCollection children;
            // 0 is the success result; the children arrive through the out parameter.
            Assert.Equal(0, _site.Com.BrowseChildrenForRestore(session, parent, out children));
            // Rewinds the cursor, then calls GetNext exactly GetCount times; the loop variable
            // only counts down and is never used as an index.
            children.ResetPosition();
            List<SharePointObject> result = new List<SharePointObject>();
            for (int i = children.GetCount(); i > 0; i--)
            {
                result.Add(children.GetNext());
            }
            return result;
        }

        private static SharePointObject Child(List<SharePointObject> children, string title)
        {
            // Single throws when no child or more than one child has the title, so an ambiguous
            // title fails the test.
            return children.Single(c => c.Title == title);
        }

        private static string Show(List<SharePointObject> children)
        {
            return string.Join(",", children.Select(c => c.Title + ":" + c.Type));
        }

        private int RestoreToDisk(string session, string dest, string options, params SharePointObject[] items)
        {
            SharePointObjectCollection collection = new SharePointObjectCollection();
            foreach (SharePointObject item in items)
            {
                collection.AddItem(item);
            }
            // Restore jobs here run with job info (2, 1), unlike the (1, 0) that SampleSite.Backup
            // sets.
            _site.Com.SetJobInfo(2, 1);
            return _site.Com.RunRestoreToDisk(session, dest, options, collection);
        }

        /// <summary>The files under the single Restore_* folder of dest, as "path:content".</summary>
        private static string[] Restored(string dest)
        {
            // Single fails the test if the job created anything besides one output folder.
            string root = Directory.GetDirectories(dest).Single();
            Assert.StartsWith("Restore_", Path.GetFileName(root));
            // Ordinal sorting and forward slashes give the same strings on every platform, so the
            // expected arrays can be written as literals.
            return Directory.GetFiles(root, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal)
                .Select(f => Path.GetRelativePath(root, f).Replace('\\', '/') + ":" + File.ReadAllText(f)).ToArray();
        }

        [Fact]
        public void BrowseWalksTheBackupToFilesAndTheChosenFilesAreRestored()
        {
            // Welcome.txt gets item id 8, so catalog PIDs and item ids differ.
            JObject site = JObject.Parse(File.ReadAllText(_site.SiteFile));
            site["RootWeb"]["Lists"][0]["Items"][1]["Id"] = 8;
            File.WriteAllText(_site.SiteFile, site.ToString());
            string session = _site.Sub("bk");
            // The session is the backup folder itself; every later browse and restore reads from
            // it.
            Assert.Equal(0, _site.Backup(true, session));

            // An empty SharePointObject asks for the top level, which holds only the root web.
            List<SharePointObject> root = Children(session, new SharePointObject());
            Assert.Equal("Demo:8001", Show(root));
            List<SharePointObject> webChildren = Children(session, root[0]);
            // Subsites and lists come back at the same level, and Documents reports a different
            // type from the other lists.
            Assert.Equal("Team:8002,Customers:8003,Documents:101,Projects:8003", Show(webChildren));
            Assert.Equal("Announcements:8003", Show(Children(session, webChildren[0])));
            List<SharePointObject> documents = Children(session, Child(webChildren, "Documents"));
            // Browsing still lists Welcome.txt by its name after its item id was changed.
            Assert.Equal("Reports:8003,Welcome.txt:8004", Show(documents));
            List<SharePointObject> reports = Children(session, Child(documents, "Reports"));
            Assert.Equal("Budget.csv:8004,Notes.md:8004", Show(reports));

            string dest = _site.Sub("out");
            // RestoreVersion:latest writes one copy per file, named by its newest version label:
            // 3.0 for Budget.csv and 1.0 for Welcome.txt.
            Assert.Equal(0, RestoreToDisk(session, dest, "RestoreVersion:latest", Child(reports, "Budget.csv"), Child(documents, "Welcome.txt")));
            Assert.Equal(new[]
            {
                "sites/demo/Shared Documents/1.0_Welcome.txt:Welcome to the demo site.\n",
                "sites/demo/Shared Documents/Reports/3.0_Budget.csv:item,amount\nrent,1200\npower,310\nnet,95\n",
            }, Restored(dest));
        }

        [Fact]
        public void RestoreWritesAllVersionsOfAFolderAndAListAndNothingForAnItemNotInTheBackup()
        {
            string session = _site.Sub("bk");
            Assert.Equal(0, _site.Backup(true, session));
            List<SharePointObject> webChildren = Children(session, Children(session, new SharePointObject())[0]);
            SharePointObject reports = Child(Children(session, Child(webChildren, "Documents")), "Reports");

            string dest = _site.Sub("out");
            // Options are newline-separated key:value pairs. Restoring a folder writes every
            // version of each file below it, and restoring a list writes its items' attachments
            // under Lists/Projects/Attachments/<item title>.
            Assert.Equal(0, RestoreToDisk(session, dest, "ConflictOption:replace\nRestoreVersion:all", reports, Child(webChildren, "Projects")));
            // Ordinal order puts "Lists" before "Shared" and, within Reports, the 1.0_ names
            // before 2.0_ and 3.0_.
            Assert.Equal(new[]
            {
                "sites/demo/Lists/Projects/Attachments/Website relaunch/spec.txt:Scope: new home page, shop, blog.\n",
                "sites/demo/Shared Documents/Reports/1.0_Budget.csv:item,amount\nrent,1200\n",
                "sites/demo/Shared Documents/Reports/1.0_Notes.md:# Notes\nQuarterly review on Friday.\n",
                "sites/demo/Shared Documents/Reports/2.0_Budget.csv:item,amount\nrent,1200\npower,310\n",
                "sites/demo/Shared Documents/Reports/3.0_Budget.csv:item,amount\nrent,1200\npower,310\nnet,95\n",
            }, Restored(dest));

            string none = _site.Sub("none");
            // A hand-built Url for file 99 in Documents names nothing in the backup, yet the job
            // still returns 0.
            Assert.Equal(0, RestoreToDisk(session, none, "RestoreVersion:all", new SharePointObject { Url = ";file:99;listId:" + SampleSite.DocumentsId }));
            // Since nothing matched, the job does not even create the destination folder.
            Assert.False(Directory.Exists(none));
        }
    }
}
