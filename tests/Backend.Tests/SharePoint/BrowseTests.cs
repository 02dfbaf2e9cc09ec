/*
 * Exercises the SharePoint COM entry points against a SampleSite. The tests cover browsing the
 * site tree for backup, wrong-login and unknown-site codes, and progress keys reported during a
 * backup. They also cover browsing a backup with database version 0, per-thread log files, and
 * cancelling through the observer. Tests that change the site edit SampleSite's JSON file before
 * calling in. The Collection attribute keeps them from running alongside the other SharePoint
 * tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using Pellara.Office365.Log;
using SharePointCom;
using Xunit;

namespace Backend.Tests.SharePoint
{
    [Collection("SharePoint")]
    public class BrowseTests : IDisposable
    {
        /// <summary>
        /// A new sample site per test instance; Dispose releases it.
        /// </summary>
        private readonly SampleSite _site = new SampleSite();

        public void Dispose()
        {
            _site.Dispose();
        }

        private List<SharePointObject> Children(string url)
        {
            ISharePointObjectCollection children;
            Assert.Equal(0, _site.Com.BrowseChildrenForBackup(url, out children));
            // ResetPosition comes first, then GetNext is called exactly GetCount times, so the
            // result holds each child once, in the order given.
            children.ResetPosition();
            List<SharePointObject> result = new List<SharePointObject>();
            for (int i = children.GetCount(); i > 0; i--)
            {
                result.Add(children.GetNext());
            }
            return result;
        }

        [Fact]
        public void BrowseShowsRootSubSitesAndSupportedVisibleLists()
        {
            JObject site = JObject.Parse(File.ReadAllText(_site.SiteFile));
            JArray lists = (JArray)site["RootWeb"]["Lists"];
            // A hidden list and a list with template 112 are added; neither may appear among the
            // browsed children.
            lists.Add(new JObject { ["Id"] = Guid.NewGuid(), ["Title"] = "Hidden", ["BaseTemplate"] = 100, ["Hidden"] = true, ["RootFolder"] = new JObject { ["ServerRelativeUrl"] = "/sites/demo/Lists/Hidden" } });
            lists.Add(new JObject { ["Id"] = Guid.NewGuid(), ["Title"] = "Users", ["BaseTemplate"] = 112, ["RootFolder"] = new JObject { ["ServerRelativeUrl"] = "/sites/demo/_catalogs/users" } });
            File.WriteAllText(_site.SiteFile, site.ToString());

            SharePointObject root;
            Assert.Equal(0, _site.Com.BeginBrowseForBackup(SampleSite.Url, SampleSite.User, SampleSite.Password, out root));
            Assert.Equal("Demo", root.Title);
            Assert.Equal("8001", root.Type);

            List<SharePointObject> children = Children(root.Url);
            // The sub-site Team comes first, then the visible lists; the two lists added above are
            // absent.
            Assert.Equal(new[] { "Team:8002", "Documents:101", "Customers:8003", "Projects:8003" }, children.Select(c => c.Title + ":" + c.Type));
            // Browsing the sub-site's own URL lists only its own list.
            Assert.Equal(new[] { "Announcements:8003" }, Children(children[0].Url).Select(c => c.Title + ":" + c.Type));
            Assert.Equal(0, _site.Com.EndBrowseForBackup(SampleSite.Url));
        }

        [Fact]
        public void WrongPasswordOrUnknownSiteIsReported()
        {
            SharePointObject root;
            // A wrong password and an unknown URL give two different negative codes;
            // EndBrowseForBackup is still called for the URL.
            Assert.Equal(-2147422207, _site.Com.BeginBrowseForBackup(SampleSite.Url, SampleSite.User, "wrong", out root));
            Assert.Equal(-2147422204, _site.Com.BeginBrowseForBackup(SampleSite.Url + "x", SampleSite.User, SampleSite.Password, out root));
            _site.Com.EndBrowseForBackup(SampleSite.Url);
        }

        [Fact]
        public void ObserverSeesProgressOfBackupLoggedUnderJobId()
        {
            // Job id 4242 ends up in the log file name checked below.
            _site.Com.SetJobInfo(4242, 0);
            Assert.Equal(0, _site.Com.RunBackup(SampleSite.Url, SampleSite.User, SampleSite.Password, true, _site.Sub("bk"), SampleSite.Items()));
            Assert.True(File.Exists(Path.Combine(AppContext.BaseDirectory, "Logs", "SP365_Backup_4242.log")));
            Assert.Contains("BackupListTotalCount", _site.Progress.Keys);
            // One BackupListCurrentCount report for each of the site's four lists.
            Assert.Equal(4, _site.Progress.Keys.Count(k => k == "BackupListCurrentCount"));
            Assert.Contains("DownloadFileCurrentCount", _site.Progress.Keys);
            Assert.Contains("TransferDataSize", _site.Progress.Keys);
        }

        [Fact]
        public void DatabaseVersionZeroBrowsesABackupWithTheOldImplementation()
        {
            string backup = _site.Sub("bk");
            Assert.Equal(0, _site.Backup(true, backup));
            string oldLog = Path.Combine(AppContext.BaseDirectory, "Logs", "Browser_Restore_.log");
            // Deleted first, so only this call's old implementation can create it; the file
            // appearing is what shows version 0 took effect.
            File.Delete(oldLog);

            _site.Com.SetDbVersion(0);
            ISharePointObjectCollection children;
            // An empty SharePointObject as parent yields the backed-up root web, "Demo".
            Assert.Equal(0, _site.Com.BrowseChildrenForRestore(backup, new SharePointObject(), out children));

            Assert.True(File.Exists(oldLog));
            children.ResetPosition();
            Assert.Equal("Demo", children.GetNext().Title);
        }

        [Fact]
        public void JobsOnTwoThreadsEachLogToTheirOwnFile()
        {
            string[] names = { "SP365_Job_A", "SP365_Job_B" };
            Func<string, string> log = name => Path.Combine(AppContext.BaseDirectory, "Logs", name + ".log");
            Array.ForEach(names, name => File.Delete(log(name)));
            // The barrier makes both threads set their suffix before either writes; if the suffix
            // were shared, the two lines would end up in one file.
            var bothNamed = new Barrier(2);
            Thread[] jobs = names.Select(name => new Thread(() =>
            {
                ThreadData.LogFileNameSuffix = name;
                bothNamed.SignalAndWait();
                LogFactory.LogInstance.WriteInfo("line of " + name);
            })).ToArray();
            Array.ForEach(jobs, job => job.Start());
            Array.ForEach(jobs, job => job.Join());

            foreach (string name in names)
            {
                Assert.True(File.Exists(log(name)));
                // Every line in each file ends with its own thread's text, so no line went to the
                // other file.
                Assert.All(File.ReadAllLines(log(name)), line => Assert.EndsWith("line of " + name, line));
            }
        }

        [Fact]
        public void ObserverAnsweringMinus100CancelsBackup()
        {
            // The engine answers the job's first poll for a cancel with -100: the job stops before any list is backed up.
            _site.Progress.Answer = key => key == "Cancelled" ? -100 : 0;
            _site.Backup(true, _site.Sub("bk"));
            Assert.DoesNotContain("BackupListCurrentCount", _site.Progress.Keys);
            Assert.DoesNotContain("DownloadFileCurrentCount", _site.Progress.Keys);
        }
    }
}
