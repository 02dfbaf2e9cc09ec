/*
 * Checks incremental backups against a full one. Each test makes a full backup and deletes its
 * downloaded files, so only the later job's downloads remain. It then changes the site through the
 * client object model or the site's JSON file and runs an incremental backup into the same folder.
 * The assertions read the per-list SQLite catalogs through SampleSite.Query and the fetched files
 * on disk. They cover which items and file versions the catalogs hold, which files were
 * downloaded, that an unchanged site keeps its change tokens, and that the run fails when every
 * changed list's catalog is unreadable.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Text;
using Microsoft.SharePoint.Client;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Backend.Tests.SharePoint
{
    [Collection("SharePoint")]
    public class IncrementalBackupTests : IDisposable
    {
        private const string CustomersId = "4658fdec-373b-5cd8-91eb-fd000bf11ac0";
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own copy of the site
        /// and its own folders, which Dispose deletes again.
        /// </summary>
        private readonly SampleSite _site = new SampleSite();

        public void Dispose()
        {
            _site.Dispose();
        }

        [Fact]
        public void IncrementalBackupWritesTheChangesAndFetchesOnlyChangedFiles()
        {
            string dest = FullBackupWithoutFiles();
            using (ClientContext context = Context())
            {
                ListItem item = context.Web.Lists.GetByTitle("Customers").AddItem(new ListItemCreationInformation());
                item["Title"] = "Contoso";
                item.Update();
                List documents = context.Web.Lists.GetByTitle("Documents");
                documents.RootFolder.Files.Add(new FileCreationInformation { Url = "Welcome.txt", Overwrite = true, ContentStream = new MemoryStream(Encoding.UTF8.GetBytes("Welcome back")) });
                // Item 4 is the one whose file is Notes.md (see the last test), so the incremental
                // run must drop it from both the item and the file catalogs.
                documents.GetItemById(4).DeleteObject();
                // All three changes reach the server in this one ExecuteQuery call, before the
                // backup starts.
                context.ExecuteQuery();
            }

            // false selects an incremental run into dest, which still holds the full backup's
            // catalogs.
            Assert.Equal(0, _site.Backup(false, dest));

            Assert.Equal(new[] { "Fabrikam", "Northwind", "Contoso" }, SampleSite.Query(dest, CustomersId, "select DisplayName from ArcListItem order by Id"));
            // Welcome.txt keeps its place in Id order ahead of Budget.csv, so the overwrite
            // updated the existing item rather than adding a new one.
            Assert.Equal(new[] { "Reports", "Welcome.txt", "Budget.csv" }, SampleSite.Query(dest, SampleSite.DocumentsId, "select FileName from ArcListItem order by Id"));
            // Overwriting raised Welcome.txt to major version 2, Budget.csv stays at 3, and
            // Notes.md no longer appears.
            Assert.Equal(new[] { "Budget.csv:3", "Welcome.txt:2" }, SampleSite.Query(dest, SampleSite.DocumentsId, "select Name || ':' || MajorVersion from ArcFile order by Name"));
            // Only the changed file is downloaded, but in every version; names carry the version
            // label as a prefix, so both 1.0 and 2.0 of Welcome.txt appear and no Budget.csv
            // version does.
            Assert.Equal(new[] { "1.0_Welcome.txt", "2.0_Welcome.txt" }, Downloaded(dest));
            Assert.Equal("Welcome back", System.IO.File.ReadAllText(Path.Combine(dest, "sites", "demo", "Shared Documents", "2.0_Welcome.txt")));
        }

        [Fact]
        public void IncrementalBackupWithoutChangesFetchesNothing()
        {
            string dest = FullBackupWithoutFiles();
            // Guid.Empty selects the webs' catalog; its change tokens are read now so they can be
            // compared after the second run.
            string[] tokens = SampleSite.Query(dest, Guid.Empty.ToString(), "select StringValue from ArcWebChangeToken order by WebPId");

            Assert.Equal(0, _site.Backup(false, dest));

            Assert.Empty(Downloaded(dest));
            // With nothing changed, the stored tokens must stay exactly as the full backup left
            // them.
            Assert.Equal(tokens, SampleSite.Query(dest, Guid.Empty.ToString(), "select StringValue from ArcWebChangeToken order by WebPId"));
            Assert.Equal(new[] { "Fabrikam", "Northwind" }, SampleSite.Query(dest, CustomersId, "select DisplayName from ArcListItem order by Id"));
            // All four Documents items are still present, so an empty change set removes nothing.
            Assert.Equal(4, SampleSite.Query(dest, SampleSite.DocumentsId, "select Id from ArcListItem").Length);
        }

        [Theory]
        [InlineData(1)]
        [InlineData(0)]
        public void IncrementalBackupWhoseChangedListsAllFailFails(int dbVersion)
        {
            _site.Com.SetDbVersion(dbVersion);
            string dest = FullBackupWithoutFiles();
            using (ClientContext context = Context())
            {
                ListItem item = context.Web.Lists.GetByTitle("Customers").AddItem(new ListItemCreationInformation());
                item["Title"] = "Contoso";
                item.Update();
                context.ExecuteQuery();
            }
            // Customers is the only changed list, and replacing its catalog with plain text makes
            // it fail, so no changed list can succeed.
            System.IO.File.WriteAllText(Path.Combine(dest, CustomersId + "_Catalog.sqlite"), "not a catalog");

            // -1 is the job's failure result, where the other tests expect 0.
            Assert.Equal(-1, _site.Backup(false, dest));
        }

        [Fact]
        public void IncrementalBackupFetchesAFileThatFailedInTheLastBackup()
        {
            JObject site = JObject.Parse(System.IO.File.ReadAllText(_site.SiteFile));
            JObject notes = (JObject)site.SelectToken("RootWeb.Lists[?(@.Title == 'Documents')].Items[?(@.Id == 4)].File");
            JToken text = notes["Text"];
            // Without Text, the file of item 4 cannot be fetched by the full backup, which the
            // assertion below confirms by its absence from ArcFile.
            notes.Remove("Text");
            System.IO.File.WriteAllText(_site.SiteFile, site.ToString());
            string dest = FullBackupWithoutFiles();
            Assert.DoesNotContain("Notes.md", SampleSite.Query(dest, SampleSite.DocumentsId, "select Name from ArcFile"));

            // notes still points into the parsed site object, so putting the text back and writing
            // site restores the file without parsing the JSON again.
            notes["Text"] = text;
            System.IO.File.WriteAllText(_site.SiteFile, site.ToString());
            Assert.Equal(0, _site.Backup(false, dest));

            // The incremental run fetches Notes.md even though the item itself did not change
            // after the full backup.
            Assert.Equal(new[] { "1.0_Notes.md" }, Downloaded(dest));
            Assert.Contains("Notes.md", SampleSite.Query(dest, SampleSite.DocumentsId, "select Name from ArcFile"));
            // The web catalog's record of incomplete items is empty once the missing file has been
            // fetched.
            Assert.Empty(SampleSite.Query(dest, Guid.Empty.ToString(), "select ListItemId from ArcListItemIncomplete"));
        }

        private static ClientContext Context()
        {
            // SharePointOnlineCredentials takes the password as a SecureString, so it is copied in
            // one character at a time.
            var password = new SecureString();
            foreach (char c in SampleSite.Password)
            {
                password.AppendChar(c);
            }
            return new ClientContext(SampleSite.Url) { Credentials = new SharePointOnlineCredentials(SampleSite.User, password) };
        }

        /// <summary>A full backup of the site; its downloaded files are removed, so what is there afterwards is what the next job fetched.</summary>
        private string FullBackupWithoutFiles()
        {
            string dest = _site.Sub("backup");
            Assert.Equal(0, _site.Backup(true, dest));
            // Only the sites folder of downloaded files goes; the *_Catalog.sqlite files sit
            // directly in dest and survive for the incremental run.
            Directory.Delete(Path.Combine(dest, "sites"), true);
            return dest;
        }

        private static string[] Downloaded(string dest)
        {
            string files = Path.Combine(dest, "sites");
            // Returns bare file names in sorted order, or an empty array when the run created no
            // sites folder at all.
            return Directory.Exists(files) ? Directory.GetFiles(files, "*", SearchOption.AllDirectories).Select(Path.GetFileName).OrderBy(n => n).ToArray() : new string[0];
        }
    }
}
