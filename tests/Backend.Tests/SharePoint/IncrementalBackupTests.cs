using System;
using System.Collections.Generic;
using System.Data.SQLite;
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
        private readonly SampleSite _site = new SampleSite();

        public void Dispose()
        {
            _site.Dispose();
        }

        [Fact]
        public void IncrementalBackupWritesTheChangesAndFetchesOnlyChangedFiles()
        {
            string dest = FullBackupWithoutFiles();
            var password = new SecureString();
            foreach (char c in SampleSite.Password)
            {
                password.AppendChar(c);
            }
            using (var context = new ClientContext(SampleSite.Url) { Credentials = new SharePointOnlineCredentials(SampleSite.User, password) })
            {
                ListItem item = context.Web.Lists.GetByTitle("Customers").AddItem(new ListItemCreationInformation());
                item["Title"] = "Contoso";
                item.Update();
                List documents = context.Web.Lists.GetByTitle("Documents");
                documents.RootFolder.Files.Add(new FileCreationInformation { Url = "Welcome.txt", Overwrite = true, ContentStream = new MemoryStream(Encoding.UTF8.GetBytes("Welcome back")) });
                documents.GetItemById(4).DeleteObject();
                context.ExecuteQuery();
            }

            Assert.Equal(0, _site.Backup(false, dest));

            Assert.Equal(new[] { "Fabrikam", "Northwind", "Contoso" }, Query(dest, CustomersId, "select DisplayName from ArcListItem order by Id"));
            Assert.Equal(new[] { "Reports", "Welcome.txt", "Budget.csv" }, Query(dest, SampleSite.DocumentsId, "select FileName from ArcListItem order by Id"));
            Assert.Equal(new[] { "Budget.csv:3", "Welcome.txt:2" }, Query(dest, SampleSite.DocumentsId, "select Name || ':' || MajorVersion from ArcFile order by Name"));
            Assert.Equal(new[] { "1.0_Welcome.txt", "2.0_Welcome.txt" }, Downloaded(dest));
            Assert.Equal("Welcome back", System.IO.File.ReadAllText(Path.Combine(dest, "sites", "demo", "Shared Documents", "2.0_Welcome.txt")));
        }

        [Fact]
        public void IncrementalBackupWithoutChangesFetchesNothing()
        {
            string dest = FullBackupWithoutFiles();
            string[] tokens = Query(dest, Guid.Empty.ToString(), "select StringValue from ArcWebChangeToken order by WebPId");

            Assert.Equal(0, _site.Backup(false, dest));

            Assert.Empty(Downloaded(dest));
            Assert.Equal(tokens, Query(dest, Guid.Empty.ToString(), "select StringValue from ArcWebChangeToken order by WebPId"));
            Assert.Equal(new[] { "Fabrikam", "Northwind" }, Query(dest, CustomersId, "select DisplayName from ArcListItem order by Id"));
            Assert.Equal(4, Query(dest, SampleSite.DocumentsId, "select Id from ArcListItem").Length);
        }

        [Fact]
        public void IncrementalBackupFetchesAFileThatFailedInTheLastBackup()
        {
            JObject site = JObject.Parse(System.IO.File.ReadAllText(_site.SiteFile));
            JObject notes = (JObject)site.SelectToken("RootWeb.Lists[?(@.Title == 'Documents')].Items[?(@.Id == 4)].File");
            JToken text = notes["Text"];
            notes.Remove("Text");
            System.IO.File.WriteAllText(_site.SiteFile, site.ToString());
            string dest = FullBackupWithoutFiles();
            Assert.DoesNotContain("Notes.md", Query(dest, SampleSite.DocumentsId, "select Name from ArcFile"));

            notes["Text"] = text;
            System.IO.File.WriteAllText(_site.SiteFile, site.ToString());
            Assert.Equal(0, _site.Backup(false, dest));

            Assert.Equal(new[] { "1.0_Notes.md" }, Downloaded(dest));
            Assert.Contains("Notes.md", Query(dest, SampleSite.DocumentsId, "select Name from ArcFile"));
            Assert.Empty(Query(dest, Guid.Empty.ToString(), "select ListItemId from ArcListItemIncomplete"));
        }

        /// <summary>A full backup of the site; its downloaded files are removed, so what is there afterwards is what the next job fetched.</summary>
        private string FullBackupWithoutFiles()
        {
            string dest = _site.Sub("backup");
            Assert.Equal(0, _site.Backup(true, dest));
            Directory.Delete(Path.Combine(dest, "sites"), true);
            return dest;
        }

        private static string[] Downloaded(string dest)
        {
            string files = Path.Combine(dest, "sites");
            return Directory.Exists(files) ? Directory.GetFiles(files, "*", SearchOption.AllDirectories).Select(Path.GetFileName).OrderBy(n => n).ToArray() : new string[0];
        }

        private static string[] Query(string dest, string listId, string sql)
        {
            var values = new List<string>();
            using (var connection = new SQLiteConnection(string.Format("Data Source={0};Pooling=False", Path.Combine(dest, listId + "_Catalog.sqlite"))))
            {
                connection.Open();
                using (var reader = new SQLiteCommand(sql, connection).ExecuteReader())
                {
                    while (reader.Read())
                    {
                        values.Add(Convert.ToString(reader[0]));
                    }
                }
            }
            return values.ToArray();
        }
    }
}
