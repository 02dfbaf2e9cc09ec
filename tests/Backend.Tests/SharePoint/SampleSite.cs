using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using SharePointCom;
using Xunit;

namespace Backend.Tests.SharePoint
{
    /// <summary>
    /// A fresh copy of the sample site (examples/SharePointHost/sample-site.json) for each test, the folders a job
    /// writes to, and the engine's part: PellaraSharePoint with an observer that records every progress message.
    /// The SharePoint jobs keep static state, so their tests share one collection and run one at a time.
    /// </summary>
    public class SampleSite : IDisposable
    {
        public const string Url = "https://contoso.sharepoint.com/sites/demo";
        public const string User = "admin@contoso.onmicrosoft.com";
        public const string Password = "Demo#Pass1";
        public const string DocumentsId = "b619b952-500e-5118-be9e-125c4f65c2ad";
        public const string ProjectsId = "ace0a866-6b37-5985-8f15-c9f19e6e4f2a";

        /// <summary>
        /// A unique temp folder per instance, so tests never share files.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "spsite_" + Guid.NewGuid().ToString("N"));
        public readonly PellaraSharePoint Com = new PellaraSharePoint();
        public readonly Observer Progress = new Observer();

        public SampleSite()
        {
            Directory.CreateDirectory(Folder);
            // File.Copy throws if sample-site.json was not copied to the test output under
            // "SharePoint".
            File.Copy(Path.Combine(AppContext.BaseDirectory, "SharePoint", "sample-site.json"), SiteFile);
            // Process-wide, so only one SampleSite may be in use at a time.
            Environment.SetEnvironmentVariable("SHAREPOINT_SITE_FILE", SiteFile);
            // Every progress message on the "JobCommand" topic goes to Progress.
            Com.addObserver("JobCommand", Progress);
        }

        public string SiteFile => Path.Combine(Folder, "site.json");

        public string Sub(string name)
        {
            // Only builds the path, with a trailing separator: Sub("out") gives "<Folder>/out/";
            // the folder is not created here.
            return Path.Combine(Folder, name) + Path.DirectorySeparatorChar;
        }

        /// <summary>Objects for a job, each given by its browse Url.</summary>
        public static ISharePointObjectCollection Items(params string[] urls)
        {
            SharePointObjectCollection items = new SharePointObjectCollection();
            foreach (string url in urls)
            {
                items.AddItem(new SharePointObject { Url = url });
            }
            return items;
        }

        public static string ListUrl(string listId, string name)
        {
            // For example ListUrl(DocumentsId, "Shared Documents") gives
            // "<Url>;list:<DocumentsId>;url:Shared Documents".
            return string.Format("{0};list:{1};url:{2}", Url, listId, name);
        }

        public int Backup(bool isFull, string dest, params string[] urls)
        {
            Com.SetJobInfo(1, 0);
            return Com.RunBackup(Url, User, Password, isFull, dest, Items(urls));
        }

        /// <summary>The first column of a query's rows, from the catalog of a list (or of the webs: Guid.Empty) in a backup folder.</summary>
        public static string[] Query(string dest, string listId, string sql)
        {
            var values = new List<string>();
            // Pooling is off so the catalog file is closed once the connection is disposed.
            using (var connection = new SQLiteConnection(string.Format("Data Source={0};Pooling=False", Path.Combine(dest, listId + "_Catalog.sqlite"))))
            {
                connection.Open();
                using (var reader = new SQLiteCommand(sql, connection).ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // Values are returned as text: an Id of 4 becomes "4", and SQL NULL
                        // becomes an empty string.
                        values.Add(Convert.ToString(reader[0]));
                    }
                }
            }
            return values.ToArray();
        }

        public void Dispose()
        {
            // Pools are cleared first so no pooled SQLite connection keeps a file in the folder
            // open while it is deleted.
            SQLiteConnection.ClearAllPools();
            Directory.Delete(Folder, true);
        }

        public class Observer : ISPObserver
        {
            public readonly List<string> Keys = new List<string>();
            /// <summary>
            /// Replies 0 to every key unless a test sets its own function.
            /// </summary>
            public Func<string, int> Answer = key => 0;

            public int OnProgress(string topic, string key, string value)
            {
                // List<T> is not thread-safe, so adding to Keys is locked; Answer is called
                // outside the lock.
                lock (Keys)
                {
                    Keys.Add(key);
                }
                return Answer(key);
            }
        }
    }

    /// <summary>
    /// Tests in this collection never run in parallel with each other.
    /// </summary>
    [CollectionDefinition("SharePoint", DisableParallelization = true)]
    public class SharePointCollection
    {
    }
}
