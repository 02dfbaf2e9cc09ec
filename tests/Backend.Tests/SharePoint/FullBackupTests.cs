/*
 * Runs backups of a SampleSite into subfolders, then queries the written SQLite catalogs with
 * SampleSite.Query. The WebDb catalog holds webs, lists, users, groups and roles, and each list
 * has a catalog of its own for fields, views, items, files and versions. Files under the "sites"
 * folder are compared with what SiteFiles expects from the site JSON. Other tests cover partial
 * scopes, failed downloads, counting reports across threads, the task manager's stop and quit
 * rules, and a download that cannot be moved into place.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EvroZa.Network.Utils.File;
using EvroZa.Util;
using Pellara.Office365.Exchange.Ex;
using Pellara.Office365.Exchange.Util.Setting;
using Pellara.Office365.ThreadEx;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Backend.Tests.SharePoint
{
    [Collection("SharePoint")]
    public class FullBackupTests : IDisposable
    {
        /// <summary>
        /// Name of the web catalog; list catalogs are named by the list's Guid instead, as Catalogs
        /// shows.
        /// </summary>
        private const string WebDb = "00000000-0000-0000-0000-000000000000";
        /// <summary>
        /// Team sub-site as a backup scope: site URL, web Guid and web URL joined by semicolons.
        /// </summary>
        private const string TeamWeb = "https://contoso.sharepoint.com/sites/demo;web:adbdd8c9-f126-5aa4-b1d5-ae95e8193e49;url:https://contoso.sharepoint.com/sites/demo/team";
        private readonly SampleSite _site = new SampleSite();

        public void Dispose()
        {
            _site.Dispose();
        }

        [Fact]
        public void FullBackupOfTheSiteWritesTheCatalogAndEveryFile()
        {
            string dest = _site.Sub("full");

            Assert.Equal(0, _site.Backup(true, dest));

            // Each web paired with its parent's title; the root has no parent, so ifnull leaves
            // "Demo:".
            Assert.Equal(new[] { "Demo:", "Team:Demo" }, SampleSite.Query(dest, WebDb, "select w.Title || ':' || ifnull(p.Title, '') from ArcWeb w left join ArcWeb p on p.PID = w.ParentWebPId order by w.PID"));
            Assert.Equal(new[] { "Announcements:Team", "Customers:Demo", "Documents:Demo", "Projects:Demo" }, SampleSite.Query(dest, WebDb, "select l.Title || ':' || w.Title from ArcList l join ArcWeb w on w.PID = l.ParentWebPId order by l.Title"));
            Assert.Equal(new[] { "Ana Lopez", "Demo Admin" }, SampleSite.Query(dest, WebDb, "select Title from ArcUser order by Title"));
            Assert.Equal(new[] { "Demo Members", "Demo Owners", "Demo Visitors" }, SampleSite.Query(dest, WebDb, "select Title from ArcGroup order by Title"));
            Assert.Equal(new[] { "Contribute", "Full Control", "Read" }, SampleSite.Query(dest, WebDb, "select Name from ArcWebRoleDefinitionCollection where WebPId = 1 order by Name"));

            string[] fields = SampleSite.Query(dest, SampleSite.ProjectsId, "select f.InternalName || ':' || f.TypeAsString from ArcListFieldCollection c join ArcField f on f.PID = c.FieldPId");
            // Subset rather than Equal: the list also carries fields this test does not name.
            Assert.Subset(new HashSet<string>(fields), new HashSet<string> { "Budget:Number", "DueDate:DateTime", "Status:Choice", "ProjectOwner:User", "Customer:Lookup", "Approved:Boolean" });
            Assert.Equal(new[] { "Active", "All Items" }, SampleSite.Query(dest, SampleSite.ProjectsId, "select v.Title from ArcListViewCollection c join ArcView v on v.PID = c.ViewPId order by v.Title"));
            // The list has one content type, linked to seven fields.
            Assert.Equal(new[] { "Item:7" }, SampleSite.Query(dest, SampleSite.ProjectsId, "select t.Name || ':' || (select count(*) from ArcContentTypeFieldLinkCollection l where l.ContentTypePId = t.PID) from ArcContentType t"));
            // FieldValues is a JSON array of FieldKey/FieldValue pairs, turned into a dictionary
            // by key.
            var values = JArray.Parse(SampleSite.Query(dest, SampleSite.ProjectsId, "select FieldValues from ArcListItemData where ListItemId = 1").Single())
                .ToDictionary(v => (string)v["FieldKey"], v => (string)v["FieldValue"]);
            Assert.Equal("Website relaunch", values["Title"]);
            Assert.Equal("12500.5", values["Budget"]);
            Assert.Equal("Active", values["Status"]);
            Assert.Equal("True", values["Approved"]);
            // Dates are stored as tick counts written as text.
            Assert.Equal(new DateTime(2026, 12, 15).Ticks.ToString(), values["DueDate"]);
            // User and lookup values are stored as longer text that contains the name.
            Assert.Contains("Ana Lopez", values["ProjectOwner"]);
            Assert.Contains("Fabrikam", values["Customer"]);
            Assert.Equal(new[] { "1:spec.txt" }, SampleSite.Query(dest, SampleSite.ProjectsId, "select ListItemId || ':' || FileName from ArcAttachment"));

            // Name, current label, then older labels sorted: Budget.csv has versions 1.0 and 2.0
            // before 3.0, while the others have none, so ifnull gives an empty tail.
            Assert.Equal(new[] { "Budget.csv:3.0:1.0,2.0", "Notes.md:1.0:", "Welcome.txt:1.0:" }, SampleSite.Query(dest, SampleSite.DocumentsId,
                "select f.Name || ':' || f.UIVersionLabel || ':' || ifnull((select group_concat(VersionLabel) from (select VersionLabel from ArcFileVersion v where v.FilePId = f.PID order by VersionLabel)), '') from ArcFile f order by f.Name"));
            // FolderPId links an item to its folder item; only the two files in Reports have one.
            Assert.Equal(new[] { "Budget.csv:Reports", "Notes.md:Reports" }, SampleSite.Query(dest, SampleSite.DocumentsId, "select i.FileName || ':' || f.FileName from ArcListItem i join ArcListItem f on f.PID = i.FolderPId order by i.FileName"));

            // Every version and attachment in the site JSON must be on disk with the same text,
            // and nothing else may be.
            Assert.Equal(SiteFiles(), Downloaded(dest));
            Assert.True(File.Exists(Path.Combine(dest, "Version.log")));
            Assert.Contains("BackupListTotalCount", _site.Progress.Keys);
            Assert.Contains("DownloadFileCurrentCount", _site.Progress.Keys);
        }

        [Fact]
        public void FilesDownloadedOnSeveralThreadsAreAllCounted()
        {
            var values = new List<string>();
            // A manager left by another test is disposed first; the callback records every report
            // as key:value.
            ProgressManager.Instance?.Dispose();
            ProgressManager.InitProgressManager(p => values.Add(p.m_key + ":" + p.m_value), Environment.CurrentManagedThreadId);
            try
            {
                // 20000 parallel reports plus one after them: the last count must read 20001, so
                // no increment was lost.
                Parallel.For(0, 20000, i => ProgressManager.Instance.FileDownloadSuccess("a.txt", "1.0", 1, 1));
                ProgressManager.Instance.FileDownloadSuccess("a.txt", "1.0", 1, 1);
            }
            finally
            {
                ProgressManager.Instance.Dispose();
            }

            Assert.Equal("DownloadFileCurrentCount:20001", values.Last(v => v.StartsWith("DownloadFileCurrentCount")));
        }

        [Fact]
        public void FullBackupOfOneListOrOneSubSiteBacksUpExactlyThat()
        {
            string list = _site.Sub("list");
            string team = _site.Sub("team");

            // A list scope built by ListUrl and a web scope given by TeamWeb, each backed up into
            // its own folder.
            Assert.Equal(0, _site.Backup(true, list, SampleSite.ListUrl(SampleSite.ProjectsId, "Projects")));
            Assert.Equal(0, _site.Backup(true, team, TeamWeb));

            // Only the web catalog and the Projects catalog are written, nothing for the other
            // lists.
            Assert.Equal(new[] { WebDb, SampleSite.ProjectsId }, Catalogs(list));
            Assert.Equal(new[] { "Projects" }, SampleSite.Query(list, WebDb, "select Title from ArcList"));
            // The only file in Projects is item 1's attachment.
            Assert.Equal(new[] { "/sites/demo/Lists/Projects/Attachments/1/spec.txt" }, Downloaded(list).Keys.ToArray());
            Assert.Equal(new[] { WebDb, "78419c7c-a83e-566c-a98a-a006316c150d" }, Catalogs(team));
            // The parent web Demo is stored as well, but only Team's own list.
            Assert.Equal(new[] { "Demo", "Team" }, SampleSite.Query(team, WebDb, "select Title from ArcWeb order by PID"));
            Assert.Equal(new[] { "Announcements" }, SampleSite.Query(team, WebDb, "select Title from ArcList"));
            // Announcements has no files, so the "sites" folder is never created and the result is
            // empty.
            Assert.Empty(Downloaded(team));
        }

        [Fact]
        public void PersonalLibrariesAndTaxonomyValuesAreBackedUp()
        {
            JObject site = JObject.Parse(File.ReadAllText(_site.SiteFile));
            // A copy of Documents with a new id, template 700, its own root folder and no items
            // becomes the Personal library.
            JObject personal = (JObject)site.SelectToken("RootWeb.Lists[?(@.Title == 'Documents')]").DeepClone();
            personal["Id"] = Guid.NewGuid();
            personal["Title"] = "Personal";
            personal["BaseTemplate"] = 700;
            personal["RootFolder"] = new JObject { ["UniqueId"] = Guid.NewGuid(), ["ServerRelativeUrl"] = "/sites/demo/Personal" };
            personal["Items"] = new JArray();
            ((JArray)site["RootWeb"]["Lists"]).Add(personal);
            JObject projects = (JObject)site.SelectToken("RootWeb.Lists[?(@.Title == 'Projects')]");
            ((JArray)projects["Fields"]).Add(new JObject { ["Id"] = Guid.NewGuid(), ["InternalName"] = "Topic", ["StaticName"] = "Topic", ["Title"] = "Topic", ["TypeAsString"] = "TaxonomyFieldType" });
            projects["Items"][0]["FieldValues"]["Topic"] = new JObject { ["Label"] = "Web", ["TermGuid"] = Guid.NewGuid().ToString(), ["WssId"] = 3 };
            File.WriteAllText(_site.SiteFile, site.ToString());
            string dest = _site.Sub("shapes");

            Assert.Equal(0, _site.Backup(true, dest));

            Assert.Contains("Personal", SampleSite.Query(dest, WebDb, "select Title from ArcList"));
            var values = JArray.Parse(SampleSite.Query(dest, SampleSite.ProjectsId, "select FieldValues from ArcListItemData where ListItemId = 1").Single());
            // The taxonomy value is kept as JSON text containing the label.
            Assert.Contains("\"Label\":\"Web\"", (string)values.Single(v => (string)v["FieldKey"] == "Topic")["FieldValue"]);
        }

        [Fact]
        public void FailedDownloadsAreRecordedAsIncomplete()
        {
            JObject site = JObject.Parse(File.ReadAllText(_site.SiteFile));
            ((JObject)site.SelectTokens("$..Items[*]").Single(i => (string)i["FieldValues"]["FileRef"] == "/sites/demo/Shared Documents/Welcome.txt")["File"]).Remove("Text");
            ((JObject)site.SelectTokens("$..Attachments[*]").Single(a => (string)a["FileName"] == "spec.txt")).Remove("Text");
            File.WriteAllText(_site.SiteFile, site.ToString());
            string dest = _site.Sub("failed");

            // The backup still returns 0 despite the failed downloads.
            Assert.Equal(0, _site.Backup(true, dest));

            // Each failed item is recorded by list and item id: item 1 of Projects, through its
            // attachment, and item 2 of Documents, which is Welcome.txt.
            Assert.Equal(new[] { SampleSite.ProjectsId + ":1", SampleSite.DocumentsId + ":2" }, SampleSite.Query(dest, WebDb, "select ListId || ':' || ListItemId from ArcListItemIncomplete order by ListId"));
            // The failed items are left out of their list catalogs: Welcome.txt from Documents and
            // item 1 from Projects.
            Assert.Equal(new[] { "Budget.csv", "Notes.md", "Reports" }, SampleSite.Query(dest, SampleSite.DocumentsId, "select FileName from ArcListItem order by FileName"));
            Assert.Equal(new[] { "2", "3" }, SampleSite.Query(dest, SampleSite.ProjectsId, "select Id from ArcListItem order by Id"));
            Assert.Equal(4, Downloaded(dest).Count);
            Assert.Contains("Warning_DownloadFileFail_Generic", _site.Progress.Keys);
        }

        [Fact]
        public void AFailedVersionDownloadLogsTheServerError()
        {
            JObject site = JObject.Parse(File.ReadAllText(_site.SiteFile));
            ((JObject)site.SelectTokens("$..Versions[*]").First()).Remove("Text");
            File.WriteAllText(_site.SiteFile, site.ToString());
            string logs = CloudConfig.Instance.LogFolder;
            // Old SP365 logs are cleared so the search below sees only this run; the folder may
            // not exist yet.
            foreach (string log in Directory.Exists(logs) ? Directory.GetFiles(logs, "SP365*.log") : new string[0])
            {
                File.Delete(log);
            }

            Assert.Equal(0, _site.Backup(true, _site.Sub("version")));

            string text = string.Concat(Directory.GetFiles(logs, "SP365*.log").Select(File.ReadAllText));
            Assert.Contains("Message:File Not Found.", text);
        }

        [Fact]
        public void ATaskThatStopsTheJobStopsTheTasksAfterIt()
        {
            bool ran = false;
            // One worker. A task throwing Office365ExistException with ExistThread stops the
            // manager, so the next InsertTask throws the same exception and its task never runs.
            using (var manager = new EnumSiteForTreeTaskManager(1, "Stop"))
            {
                manager.InsertTask(() => { throw new Office365ExistException("stop", ThreadTerminateReason.ExistThread); }, TaskType.List, "Stop");
                manager.Wait();
                Assert.Throws<Office365ExistException>(() => manager.InsertTask(() => ran = true, TaskType.List, "After"));
                manager.Wait();
            }

            Assert.False(ran);
        }

        [Fact]
        public void ATaskInsertedAfterTheManagerQuitIsRefused()
        {
            // No using here: the manager must still be usable after it finishes, so that
            // InsertTask can be shown to throw InvalidOperationException.
            var manager = new EnumSiteForTreeTaskManager(1, "Quit");
            using (var finished = new AutoResetEvent(false))
            {
                manager.SetFinishedWaitHandle(finished);
                // With no tasks queued, the manager signals the handle on its own within ten
                // seconds.
                Assert.True(finished.WaitOne(10000));
            }

            Assert.Throws<InvalidOperationException>(() => manager.InsertTask(() => { }, TaskType.List, "After"));
            manager.Dispose();
        }

        [Fact]
        public void ADownloadThatCannotBeCopiedToItsPlaceIsReported()
        {
            // The temp download path is for a file whose folder does not exist, so
            // DownloadFinished cannot move it there and throws an IOException.
            string temp = FileUtil.InsertDownloadFile(Path.Combine(_site.Folder, "missing", "a.txt"));
            File.WriteAllText(temp, "data");
            long size;

            Assert.ThrowsAny<IOException>(() => FileUtil.DownloadFinished(temp, out size));
        }

        [Fact]
        public void FullBackupOfASiteWithoutListsFails()
        {
            JObject site = JObject.Parse(File.ReadAllText(_site.SiteFile));
            // With no lists and no sub-webs, the backup returns -1.
            site["RootWeb"]["Lists"] = new JArray();
            site["RootWeb"]["Webs"] = new JArray();
            File.WriteAllText(_site.SiteFile, site.ToString());

            Assert.Equal(-1, _site.Backup(true, _site.Sub("empty")));
        }

        /// <summary>Each file version and attachment of the site copy: the path the backup gives it, and its text.</summary>
        private SortedDictionary<string, string> SiteFiles()
        {
            var files = new SortedDictionary<string, string>();
            foreach (JToken list in JObject.Parse(File.ReadAllText(_site.SiteFile)).SelectTokens("$..Lists[*]"))
            {
                // A missing Items or Attachments key counts as empty.
                foreach (JToken item in list["Items"] ?? new JArray())
                {
                    foreach (JToken attachment in item["Attachments"] ?? new JArray())
                    {
                        // Attachments are keyed as the list root folder, then Attachments, the
                        // item id and the file name, e.g.
                        // /sites/demo/Lists/Projects/Attachments/1/spec.txt.
                        files[list["RootFolder"]["ServerRelativeUrl"] + "/Attachments/" + item["Id"] + "/" + attachment["FileName"]] = (string)attachment["Text"];
                    }
                    JToken file = item["File"];
                    string fileRef = (string)item["FieldValues"]["FileRef"];
                    // The item's File entry, the current version, comes first, then each entry of
                    // its Versions.
                    foreach (JToken version in file == null ? new JArray() : new JArray(file).Concat(file["Versions"] ?? new JArray()))
                    {
                        // The label goes before the file name in the same folder: Welcome.txt at
                        // label 1.0 becomes ".../Shared Documents/1.0_Welcome.txt". UIVersionLabel
                        // is used when present, otherwise VersionLabel.
                        files[fileRef.Substring(0, fileRef.LastIndexOf('/') + 1) + (version["UIVersionLabel"] ?? version["VersionLabel"]) + "_" + Path.GetFileName(fileRef)] = (string)version["Text"];
                    }
                }
            }
            return files;
        }

        private static SortedDictionary<string, string> Downloaded(string dest)
        {
            // Downloads only live under "sites"; keys are relative to dest, with forward slashes
            // and a leading slash, to match the SiteFiles keys.
            string root = Path.Combine(dest, "sites");
            return new SortedDictionary<string, string>(Directory.Exists(root)
                ? Directory.GetFiles(root, "*", SearchOption.AllDirectories).ToDictionary(f => "/" + Path.GetRelativePath(dest, f).Replace('\\', '/'), File.ReadAllText)
                : new Dictionary<string, string>());
        }

        private static string[] Catalogs(string dest)
        {
            // Catalog file names without the "_Catalog.sqlite" suffix, sorted, e.g. WebDb and
            // ProjectsId for a list backup.
            return Directory.GetFiles(dest, "*_Catalog.sqlite").Select(f => Path.GetFileName(f).Replace("_Catalog.sqlite", "")).OrderBy(n => n).ToArray();
        }
    }
}
