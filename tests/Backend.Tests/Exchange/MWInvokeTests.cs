/*
 * Drives MWInvoke's Exchange operations against a JSON state file named by EXCHANGE_STATE_FILE.
 * Each test checks two things: the integer code a call returns, and what that call wrote into the
 * file. State, Db and Items re-read the file on every call, so they always see the last write.
 * Edit rewrites the whole file, which lets a test set up a case before the call under test. Only
 * one MWInvoke is live at a time: Open and Dispose release the previous one with DisPose.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using MonadMgrDlls;
using Xunit;

namespace Backend.Tests.Exchange
{
    // Runs MWInvoke's jobs against the Exchange stand-in (stubs/Exchange) on a copy of examples/ExchangeHost/exchange-state.json.
    [Collection("Exchange")]
    public class MWInvokeTests : IDisposable
    {
        /// <summary>
        /// MailboxGuid of the mailbox the restore tests target; Items finds its copy in "Mailbox
        /// Database".
        /// </summary>
        const string Alice = "a1a1a1a1-0000-4000-8000-000000000001";
        readonly string dir = Directory.CreateTempSubdirectory("exch").FullName;
        readonly string stateFile;
        /// <summary>
        /// Holds the one open instance, so Dispose can release it even if an assertion fails
        /// midway.
        /// </summary>
        MWInvoke mw;

        public MWInvokeTests()
        {
            stateFile = Path.Combine(dir, "exchange-state.json");
            File.Copy(Path.Combine(AppContext.BaseDirectory, "Exchange", "exchange-state.json"), stateFile);
            // The variable is process-wide, so the Collection attribute keeps Exchange tests from
            // running in parallel and redirecting each other's state file.
            Environment.SetEnvironmentVariable("EXCHANGE_STATE_FILE", stateFile);
        }

        public void Dispose()
        {
            mw?.DisPose();
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// Defaults to the 2007 version and requires Init to return 0 at debug log level; any
        /// earlier instance is disposed first.
        /// </summary>
        MWInvoke Open(int version = (int)ExchangeServerVersion.Ver2007_Original)
        {
            mw?.DisPose();
            mw = new MWInvoke();
            Assert.Equal(0, mw.Init(version, (int)CTraceLog.TraceLog.LogLevel.TRC_DEBUG));
            return mw;
        }

        JsonNode State() => JsonNode.Parse(File.ReadAllText(stateFile));

        void Edit(Action<JsonNode> change)
        {
            JsonNode s = State();
            change(s);
            File.WriteAllText(stateFile, s.ToJsonString());
        }

        /// <summary>
        /// Null when no database has the name, as after RemoveDatabase.
        /// </summary>
        JsonNode Db(string name) => State()["Databases"].AsArray().FirstOrDefault(d => (string)d["Name"] == name);

        /// <summary>
        /// Each item as folder and id joined by "|", in file order, e.g. "\Inbox|a-2"; only the
        /// mailbox in "Mailbox Database" counts, not copies in a recovery database.
        /// </summary>
        string[] Items(string mailboxGuid) => State()["Mailboxes"].AsArray()
            .First(m => (string)m["MailboxGuid"] == mailboxGuid && (string)m["Database"] == "Mailbox Database")["Items"].AsArray()
            .Select(i => (string)i["Folder"] + "|" + (string)i["Id"]).ToArray();

        [Fact]
        public void Init_UnsupportedVersionSetsNothingUp()
        {
            mw = new MWInvoke();
            // Init returns 0 for version 5 and for 2013 alike, and server info is then read
            // without any other setup.
            Assert.Equal(0, mw.Init(5, 3));
            Assert.Equal(0, mw.Init((int)ExchangeServerVersion.Ver2013, 3));
            Assert.Equal(0, mw.GetExchangeServerInfo("EX01", out CExchangeServerInfo info));
            Assert.Equal("contoso.local", info.sDomain);
        }

        [Fact]
        public void ServerInfoAndCopyStatus()
        {
            Open();
            // An unknown server gives 1. Copy status gives 0 and 1 for the two storage groups in
            // the state, and 28 for a name the state lacks.
            Assert.Equal(1, mw.GetExchangeServerInfo("EX99", out _));
            Assert.Equal(0, mw.GetStorageGroupCopyStatus("First Storage Group", 30));
            Assert.Equal(1, mw.GetStorageGroupCopyStatus("Second Storage Group", 30));
            Assert.Equal(28, mw.GetStorageGroupCopyStatus("Nope", 30));
        }

        [Fact]
        public void GetAllDatabaseInfo_Exchange2007()
        {
            // Index 0 is the mailbox database and index 1 the public one; under 2007 each carries
            // its storage group's name and GUID.
            Assert.Equal(0, Open().GetAllDatabaseInfo("EX01", out DatabaseInfoArray list));
            Assert.Equal(2, list.DBCount);
            Assert.Equal(("Mailbox Database", "First Storage Group", "5f1c2a3e-0d4b-4c1e-9a61-1b2c3d4e5f01", true, false),
                (list.DBInfo_Array[0].sDisplayName, list.DBInfo_Array[0].sSGName, list.DBInfo_Array[0].sSGGuid, list.DBInfo_Array[0].bIsMountedNow, list.DBInfo_Array[0].bIsPublicFolderDatabase));
            Assert.Equal(("Public Folder Database", "5f1c2a3e-0d4b-4c1e-9a61-1b2c3d4e5f02", true), (list.DBInfo_Array[1].sDisplayName, list.DBInfo_Array[1].sSGGuid, list.DBInfo_Array[1].bIsPublicFolderDatabase));
            // An unknown server gives 31 here, unlike the 1 from GetExchangeServerInfo.
            Assert.Equal(31, mw.GetAllDatabaseInfo("EX99", out _));
        }

        [Fact]
        public void GetAllDatabaseInfo_Exchange2010()
        {
            // Under 2010, sSGName comes back empty, while the master type and active server are
            // filled in.
            Assert.Equal(0, Open((int)ExchangeServerVersion.Ver2010).GetAllDatabaseInfo("EX01", out DatabaseInfoArray list));
            Assert.Equal(2, list.DBCount);
            Assert.Equal(("Mailbox Database", "Server", "EX01", ""), (list.DBInfo_Array[0].sDisplayName, list.DBInfo_Array[0].strMasterType, list.DBInfo_Array[0].strActiveServer, list.DBInfo_Array[0].sSGName));
            Assert.True(list.DBInfo_Array[1].bIsPublicFolderDatabase);
            // Adds a third database with a null Name; the count must stay 2, with the public
            // database still at index 1.
            Edit(s => s["Databases"].AsArray().Add(new JsonObject { ["Name"] = null, ["StorageGroup"] = "First Storage Group", ["Public"] = false }));
            Assert.Equal(0, mw.GetAllDatabaseInfo("EX01", out list)); // a database without a name is left out
            Assert.Equal((2, "Public Folder Database"), (list.DBCount, list.DBInfo_Array[1].sDisplayName));
        }

        [Fact]
        public void GetDatabaseStatus()
        {
            // Backup times come back as FILETIME values and are compared against
            // DateTime.ToFileTime of the expected local times.
            Assert.Equal(0, Open().GetDatabaseStatus("Mailbox Database", false, out DatabaseStatus status));
            Assert.Equal((true, false, new DateTime(2026, 12, 6, 22, 0, 0).ToFileTime(), new DateTime(2026, 12, 9, 22, 0, 0).ToFileTime()),
                (status.Mounted, status.BackupInProgress, status.LastFullBackupTime, status.LastIncrBackupTime));
            // With the public flag set, the public database is found; its LastIncrBackupTime comes
            // back 0.
            Assert.Equal(0, mw.GetDatabaseStatus("Public Folder Database", true, out status));
            Assert.Equal((true, 0L), (status.Mounted, status.LastIncrBackupTime));
            Assert.Equal(1, mw.GetDatabaseStatus("Nope", false, out _));
        }

        [Fact]
        public void MountAndDismountDatabase()
        {
            Assert.Equal(0, Open().DismountDatabase("Mailbox Database", 30));
            // Db re-reads the file, so this proves the dismount was written back to the state.
            Assert.False((bool)Db("Mailbox Database")["Mounted"]);
            Assert.Equal(0, mw.MountDatabase("Mailbox Database", 30));
            Assert.True((bool)Db("Mailbox Database")["Mounted"]);
            Assert.Equal(0, mw.MountDatabase("Mailbox Database", 30)); // already mounted (0x80070046)
            Assert.Equal(1, mw.MountDatabase("Nope", 30));
            Assert.Equal(1, mw.DismountDatabase("Nope", 30));
        }

        [Fact]
        public void DismountDatabase_TimeoutStopsCommand()
        {
            // A 3000 ms delay against a timeout of 1 makes the dismount return 1, and Mounted
            // stays true: the stopped command changes nothing.
            Edit(s => s["DelayMs"] = 3000);
            Assert.Equal(1, Open().DismountDatabase("Mailbox Database", 1));
            Assert.True((bool)Db("Mailbox Database")["Mounted"]);
        }

        [Fact]
        public void EnableAndDisableDBOverwrittenForRestore()
        {
            // The bool must match the kind of database: false for the mailbox database, true for
            // the public one.
            Assert.Equal(0, Open().EnableDBOverwrittenForRestore("Mailbox Database", false, 30));
            Assert.Equal(0, mw.EnableDBOverwrittenForRestore("Public Folder Database", true, 30));
            Assert.True((bool)Db("Mailbox Database")["AllowFileRestore"] && (bool)Db("Public Folder Database")["AllowFileRestore"]);
            Assert.Equal(0, mw.DisableDBOverwrittenForRestore("Mailbox Database", false, 30));
            Assert.Equal(0, mw.DisableDBOverwrittenForRestore("Public Folder Database", true, 30));
            Assert.False((bool)Db("Mailbox Database")["AllowFileRestore"] || (bool)Db("Public Folder Database")["AllowFileRestore"]);
            // Naming the public database with the flag false fails with 1.
            Assert.Equal(1, mw.EnableDBOverwrittenForRestore("Public Folder Database", false, 30));
        }

        [Fact]
        public void GetMailboxTable()
        {
            // A null name continues the previous listing, as the paging test shows; with no
            // listing before it, the call gives 13.
            Assert.Equal(13, Open().GetMailboxTable(null, out _, 30)); // no table to page through
            Assert.Equal(0, mw.GetMailboxTable("Mailbox Database", out CMMailboxList list, 30));
            Assert.Equal(3, list.imbItemCount);
            // Index 1 is the second mailbox in file order; ExtendedSize comes back as a long.
            Assert.Equal(("Bob Jones", "b2b2b2b2-0000-4000-8000-000000000002", 31744L), (list.cmmbItem[1].sDisplayName, list.cmmbItem[1].sGuid, list.cmmbItem[1].ExtendedSize));
            Assert.Equal(13, mw.GetMailboxTable("Nope", out _, 30));
            Edit(s => s["Mailboxes"].AsArray().Add(new JsonObject { ["DisplayName"] = null, ["MailboxGuid"] = Guid.NewGuid().ToString(), ["Database"] = "Mailbox Database", ["Items"] = new JsonArray() }));
            Assert.Equal(0, mw.GetMailboxTable("Mailbox Database", out list, 30)); // a mailbox without a name is left out
            Assert.Equal(3, list.imbItemCount);
        }

        [Fact]
        public void GetMailboxTable_Pages()
        {
            // 1001 mailboxes: the first call returns 1000 of them, and one is left over for a
            // second page.
            Edit(s => s["Mailboxes"] = new JsonArray(Enumerable.Range(0, 1001).Select(i => (JsonNode)new JsonObject
            {
                ["DisplayName"] = "User " + i, ["MailboxGuid"] = Guid.NewGuid().ToString(), ["Database"] = "Mailbox Database", ["Items"] = new JsonArray()
            }).ToArray()));
            // The first call returns 30 while mailboxes remain beyond the 1000 it returns, with
            // "User 999" last; passing null then fetches the rest.
            Assert.Equal(30, Open().GetMailboxTable("Mailbox Database", out CMMailboxList list, 30));
            Assert.Equal((1000, "User 999"), (list.imbItemCount, list.cmmbItem[999].sDisplayName));
            Assert.Equal(0, mw.GetMailboxTable(null, out list, 30));
            // The second page holds only the 1001st mailbox, "User 1000", and returns 0.
            Assert.Equal((1, "User 1000"), (list.imbItemCount, list.cmmbItem[0].sDisplayName));
            Assert.Equal(0, mw.GetMailboxTable(null, out list, 30)); // past the last page: no items
            Assert.True(list.imbItemCount <= 0);
        }

        [Fact]
        public void RecoveryStorageGroupAndDatabase()
        {
            // Creating RSG1 a second time, with null paths, fails with 13.
            Assert.Equal(0, Open().CreateRSGGroup("RSG1", "EX01", "/rsg/logs", "/rsg/system", 30));
            Assert.Equal(13, mw.CreateRSGGroup("RSG1", "EX01", null, null, 30));
            // Source and target may be given as backslash-joined server, group and database paths;
            // an unknown source fails with 13.
            Assert.Equal(0, mw.CreateRSGDB("RDB1", @"EX01\First Storage Group\Mailbox Database", @"EX01\RSG1", "/rsg/rdb1.edb", 30));
            Assert.Equal(13, mw.CreateRSGDB("RDB2", "Nope", "RSG1", null, 30));
            Assert.True((bool)Db("RDB1")["Recovery"]);
            // The recovery database lists 2 mailboxes, not the 3 of its source.
            Assert.Equal(0, mw.GetMailboxTable("RDB1", out CMMailboxList list, 30));
            Assert.Equal((2, 64768L), (list.imbItemCount, list.cmmbItem[0].ExtendedSize));
            Assert.Equal(13, mw.RemoveDatabase("Mailbox Database", 30)); // still holds mailboxes
            Assert.Equal(0, mw.RemoveDatabase("RDB1", 30));
            Assert.Null(Db("RDB1"));
            Assert.Equal(0, mw.RemoveRSGGroup("RSG1"));
            // A second removal of the same group returns 1; afterwards only the two original
            // storage groups remain.
            Assert.Equal(1, mw.RemoveRSGGroup("RSG1"));
            Assert.Equal(2, State()["StorageGroups"].AsArray().Count);
        }

        /// <summary>
        /// Adding the two codes keeps the setup to one check; the sum is 0 when both calls return
        /// 0.
        /// </summary>
        MWInvoke OpenWithRecoveryDatabase()
        {
            Open();
            Assert.Equal(0, mw.CreateRSGGroup("RSG1", "EX01", null, null, 30) + mw.CreateRSGDB("RDB1", "Mailbox Database", "RSG1", null, 30));
            return mw;
        }

        [Fact]
        public void RestoreMailbox_WithFilters()
        {
            Assert.Equal(55, OpenWithRecoveryDatabase().RestoreMailbox(Alice, "RDB1", 60)); // recovery database not mounted
            Assert.Equal(0, mw.MountDatabase("RDB1", 30));
            // Folder filter to \Inbox plus a "budget*" pattern and an end time: the restore adds
            // only a-1 beside the a-2 already there.
            mw.SetFolderFilters(true, new[] { @"\Inbox" });
            mw.SetMessageFiltersEx(null, null, new[] { "budget*" }, null, 1033, 0, new DateTime(2026, 12, 31).ToFileTime());
            Assert.Equal(0, mw.RestoreMailbox(Alice, "RDB1", 60));
            Assert.Equal(new[] { @"\Inbox|a-2", @"\Inbox|a-1" }, Items(Alice));
            Assert.Equal(55, mw.RestoreMailbox("c3c3c3c3-0000-4000-8000-000000000003", "RDB1", 60)); // not in the backup
        }

        [Fact]
        public void RestoreMailbox_ToTargetFolder()
        {
            Assert.Equal(0, OpenWithRecoveryDatabase().MountDatabase("RDB1", 30));
            mw.SetMessageFilters(null, null, null, 0, new DateTime(2026, 12, 31).ToFileTime());
            // "Recovered" becomes a folder prefix: the restored items land under Recovered\...,
            // while the original \Inbox|a-2 stays in place.
            mw.SetBasicInfo(null, "Recovered", null, 10, 2, false);
            Assert.Equal(0, mw.RestoreMailbox(Alice, "RDB1", 60));
            Assert.Equal(new[] { @"\Inbox|a-2", @"Recovered\Inbox|a-1", @"Recovered\Inbox|a-2", @"Recovered\Projects\Apollo|a-3" }, Items(Alice));
        }

        [Fact]
        public void RestoreMailbox_ValidateOnlyChangesNothing()
        {
            Assert.Equal(0, OpenWithRecoveryDatabase().MountDatabase("RDB1", 30));
            mw.SetMessageFilters(null, null, null, 0, new DateTime(2026, 12, 31).ToFileTime());
            // With the last flag true and a report path, the call returns 0 but only writes the
            // report; the mailbox still holds just a-2.
            mw.SetBasicInfo(null, null, Path.Combine(dir, "report.txt"), 0, 0, true);
            Assert.Equal(0, mw.RestoreMailbox(Alice, "RDB1", 60));
            Assert.Equal(new[] { @"\Inbox|a-2" }, Items(Alice));
            Assert.Contains("2 of 3 items", File.ReadAllText(Path.Combine(dir, "report.txt")));
        }

        [Fact]
        public void RestoreMailbox_DayFirstCulture()
        {
            CultureInfo culture = CultureInfo.CurrentCulture;
            // The culture is swapped to en-GB (day first) for the calls and restored in finally,
            // so later tests keep theirs even if an assertion throws.
            CultureInfo.CurrentCulture = new CultureInfo("en-GB");
            try
            {
                Assert.Equal(0, OpenWithRecoveryDatabase().MountDatabase("RDB1", 30));
                mw.SetMessageFilters(null, null, null, new DateTime(2026, 1, 13).ToFileTime(), new DateTime(2026, 12, 31).ToFileTime());
                Assert.Equal(0, mw.RestoreMailbox(Alice, "RDB1", 60));
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
            // Under the day-first culture, a-1 and a-3 both pass the start and end filter and are
            // added after a-2.
            Assert.Equal(new[] { @"\Inbox|a-2", @"\Inbox|a-1", @"\Projects\Apollo|a-3" }, Items(Alice));
        }

        [Fact]
        public async Task CancelRestoreMailbox()
        {
            Assert.Equal(0, OpenWithRecoveryDatabase().MountDatabase("RDB1", 30));
            // The delay is set after the mount, so only the restore is slowed. Cancelling after
            // one second makes it return 55 with nothing added.
            Edit(s => s["DelayMs"] = 2000);
            Task<int> restore = Task.Run(() => mw.RestoreMailbox(Alice, "RDB1", 60));
            await Task.Delay(1000);
            mw.CancelRestoreMailbox();
            Assert.Equal(55, await restore);
            Assert.Equal(new[] { @"\Inbox|a-2" }, Items(Alice));
        }

        [Fact]
        public void DisPose_Exchange2010()
        {
            Open((int)ExchangeServerVersion.Ver2010).DisPose();
            // Cleared so that Dispose does not call DisPose a second time.
            mw = null;
            // The last line of the shared MonadMgrDlls log must be the destroy message written by
            // DisPose.
            Assert.EndsWith("[MonadMgrDlls] Object destoryed", File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, "Logs", "MonadMgrDlls.log")).Last());
        }

        [Fact]
        public void CreateMailboxAndMailUser()
        {
            // The true flag shows up as ResetPasswordOnNextLogon on the stored user, whose
            // RecipientType becomes UserMailbox.
            Assert.Equal(0, Open().CreateMailbox("Erin Lee", "Mailbox Database", "contoso.local/Users", "P@ss w0rd", "erin@contoso.local", "erin", null, "Lee", "Erin", null, true, "erinl"));
            JsonNode erin = State()["Users"].AsArray().First(u => (string)u["Name"] == "Erin Lee");
            Assert.Equal(("UserMailbox", true), ((string)erin["RecipientType"], (bool)erin["ResetPasswordOnNextLogon"]));
            // Creating "Erin Lee" again returns 52.
            Assert.Equal(52, mw.CreateMailbox("Erin Lee", "Mailbox Database", "contoso.local/Users", "x", "erin@contoso.local", null, null, null, null, null, false, null));
            Assert.Equal(0, mw.CreateMailUser("Gina Park", "Gina", "pw", "gina@fabrikam.example", "gina@contoso.local", "contoso.local/Users", "gina"));
            JsonNode gina = State()["Users"].AsArray().First(u => (string)u["Name"] == "Gina Park");
            Assert.Equal(("MailUser", "Gina Park", "Gina"), ((string)gina["RecipientType"], (string)gina["DisplayName"], (string)gina["FirstName"]));
            Assert.Equal(0, mw.CreateMailUser("Dave Brown", "Dave", "pw", "d@x.example", "dave@contoso.local", "contoso.local/Users", null)); // exists: left as it is
            Assert.Equal(0, mw.EnableMailbox("Mailbox Database", "dave@contoso.local", "Dave Brown", null));
            // Dave, who already existed, is enabled with 0; Alice Smith, already in the mailbox
            // table, gets 54.
            Assert.Equal(54, mw.EnableMailbox("Mailbox Database", "alice@contoso.local", "Alice Smith", null));
            Assert.Equal(0, mw.GetMailboxTable("Mailbox Database", out CMMailboxList list, 30));
            // New mailboxes follow the existing three in the order they were enabled: Erin, then
            // Dave. Gina, a mail user, is not listed.
            Assert.Equal(new[] { "Alice Smith", "Bob Jones", "Carol White", "Erin Lee", "Dave Brown" }, list.cmmbItem.Take(list.imbItemCount).Select(m => m.sDisplayName));
        }
    }
}
