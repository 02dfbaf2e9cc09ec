/*
 * Restores backed-up content to the live sample site and checks the result in the site's JSON
 * file. The constructor takes a full backup of the unchanged site before each test. EditSite then
 * alters the site file to act as changes made after that backup. Browse finds the objects to
 * restore by title in the backup, and Restore runs the job with a conflict option and every
 * version. List, Item and Text read the site file back afterwards, so the assertions see what the
 * restore wrote: recreated lists with their contents, replace and skip applied to existing items,
 * and no write at all after a failed login.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using SharePointCom;
using Xunit;

namespace Backend.Tests.SharePoint
{
    [Collection("SharePoint")]
    public class RestoreToOriginalTests : IDisposable
    {
        private readonly SampleSite _site = new SampleSite();
        /// <summary>
        /// The backup folder that every browse and restore in one test reads from.
        /// </summary>
        private readonly string _backup;

        public RestoreToOriginalTests()
        {
            _backup = _site.Sub("backup");
            // xUnit makes a new instance for each test, so each test gets a fresh site copy and a
            // backup taken before any of its edits.
            Assert.Equal(0, _site.Backup(true, _backup));
        }

        public void Dispose()
        {
            _site.Dispose();
        }

        [Fact]
        public void DeletedListsComeBackWithTheirFieldsViewsItemsFilesAndAttachments()
        {
            // ToList copies the matching lists first, because removing tokens from the JArray
            // while Where is still enumerating it would change the sequence under the query.
            EditSite(site => ((JArray)site["RootWeb"]["Lists"]).Where(l => (string)l["Title"] != "Customers").ToList().ForEach(l => l.Remove()));
            SharePointObject root = Browse(new SharePointObject(), "Demo");

            // Both lists are restored by one job with replace, even though neither list exists on
            // the site any more.
            Assert.Equal(0, Restore("replace", Browse(root, "Projects"), Browse(root, "Documents")));

            JObject projects = List("Projects");
            // xUnit's Subset takes the superset first, so the restored field names must include
            // all six listed ones, and extra fields are allowed.
            Assert.Subset(projects["Fields"].Select(f => (string)f["InternalName"]).ToHashSet(), new[] { "Budget", "DueDate", "Status", "ProjectOwner", "Customer", "Approved" }.ToHashSet());
            Assert.Equal(new[] { "All Items", "Active" }, projects["Views"].Select(v => (string)v["Title"]));
            JObject relaunch = Item(projects, "Website relaunch");
            Assert.Equal(12500.5, (double)relaunch["FieldValues"]["Budget"]);
            // Lookup fields must come back with both their display value and their id.
            Assert.Equal("Fabrikam", (string)relaunch["FieldValues"]["Customer"]["LookupValue"]);
            Assert.Equal(9, (int)relaunch["FieldValues"]["ProjectOwner"]["LookupId"]);
            // Modified is compared with a fixed value, so the restore must write the backed-up
            // timestamp rather than the time it ran.
            Assert.Equal(new DateTime(2026, 11, 6, 10, 0, 0), (DateTime)Item(projects, "Mail migration")["FieldValues"]["Modified"]);
            Assert.Equal("Scope: new home page, shop, blog.\n", Text(relaunch["Attachments"].Single(a => (string)a["FileName"] == "spec.txt")));
            Assert.Equal(new[] { "Mail migration", "Warehouse audit", "Website relaunch" }, projects["Items"].Select(i => (string)i["FieldValues"]["Title"]).OrderBy(t => t));
            Assert.NotEmpty(projects["RootFolder"]["UniqueContentTypeOrder"]);

            JObject documents = List("Documents");
            Assert.Equal("/sites/demo/Shared Documents", (string)documents["RootFolder"]["ServerRelativeUrl"]);
            Assert.Equal(1, (int)Item(documents, "Reports")["FileSystemObjectType"]);
            JToken budget = Item(documents, "Budget.csv")["File"];
            // A FileRef ending in /Reports/ shows that Budget.csv went back into its folder, not
            // into the library root.
            Assert.EndsWith("/Reports/Budget.csv", (string)Item(documents, "Budget.csv")["FieldValues"]["FileRef"]);
            Assert.Equal("3.0", (string)budget["UIVersionLabel"]);
            Assert.Equal("item,amount\nrent,1200\npower,310\nnet,95\n", Text(budget));
            // The older versions return as the file's history in order, each with its own content,
            // while the current file holds 3.0.
            Assert.Equal(new[] { "1.0:item,amount\nrent,1200\n", "2.0:item,amount\nrent,1200\npower,310\n" }, budget["Versions"].Select(v => v["VersionLabel"] + ":" + Text(v)));
            Assert.Equal("Welcome to the demo site.\n", Text(Item(documents, "Welcome.txt")["File"]));
            // Item metadata is restored along with the file content.
            Assert.Equal("Welcome", (string)Item(documents, "Welcome.txt")["FieldValues"]["Title"]);
        }

        [Theory]
        [InlineData("replace", "Welcome to the demo site.\n", "Welcome")]
        [InlineData("skip", "Changed text", "Changed")]
        public void SelectedItemsAreRestoredOverTheExistingListAsTheConflictOptionSays(string conflict, string welcomeText, string welcomeTitle)
        {
            EditSite(site =>
            {
                JToken welcome = Item((JObject)site.SelectToken("RootWeb.Lists[?(@.Title=='Documents')]"), "Welcome.txt");
                welcome["FieldValues"]["Title"] = "Changed";
                welcome["File"]["Text"] = "Changed text";
                // Removing Warehouse audit gives a selected item that no longer exists on the
                // site, so the test can check how it is restored under either conflict option.
                Item((JObject)site.SelectToken("RootWeb.Lists[?(@.Title=='Projects')]"), "Warehouse audit").Remove();
            });
            SharePointObject root = Browse(new SharePointObject(), "Demo");

            Assert.Equal(0, Restore(conflict, Browse(Browse(root, "Documents"), "Welcome.txt"), Browse(Browse(root, "Projects"), "Warehouse audit")));

            JObject welcome = Item(List("Documents"), "Welcome.txt");
            // With replace, Welcome.txt gets the backup's text and title back; with skip, the
            // existing changed item is left as it is.
            Assert.Equal(welcomeText, Text(welcome["File"]));
            Assert.Equal(welcomeTitle, (string)welcome["FieldValues"]["Title"]);
            // Under both options the missing item is recreated with its backed-up field values.
            Assert.Equal(4000, (double)Item(List("Projects"), "Warehouse audit")["FieldValues"]["Budget"]);
            // Three items means Warehouse audit was added once and nothing else was duplicated.
            Assert.Equal(3, List("Projects")["Items"].Count());
        }

        [Fact]
        public void WrongPasswordFailsAndWritesNothing()
        {
            EditSite(site => site.SelectToken("RootWeb.Lists[?(@.Title=='Projects')]").Remove());
            // Browse reads only the backup, so it finds Projects although the list was removed
            // from the site.
            SharePointObject projects = Browse(Browse(new SharePointObject(), "Demo"), "Projects");
            // The site file is captured after the edit, so any write by the failing job would show
            // up as a difference.
            string before = File.ReadAllText(_site.SiteFile);

            // Calls the job directly so that a wrong password can be passed.
            Assert.Equal(-1, _site.Com.RunRestoreToOriginal(SampleSite.Url, SampleSite.User, "wrong", _backup, "ConflictOption:replace", Objects(projects)));
            Assert.Equal(before, File.ReadAllText(_site.SiteFile));
        }

        private int Restore(string conflict, params SharePointObject[] items)
        {
            _site.Com.SetJobInfo(1, 1);
            // Options are newline-separated key:value pairs; every restore here asks for all
            // versions.
            return _site.Com.RunRestoreToOriginal(SampleSite.Url, SampleSite.User, SampleSite.Password, _backup, "ConflictOption:" + conflict + "\nRestoreVersion:all", Objects(items));
        }

        private static ISharePointObjectCollection Objects(params SharePointObject[] items)
        {
            SharePointObjectCollection objects = new SharePointObjectCollection();
            foreach (SharePointObject item in items)
            {
                objects.AddItem(item);
            }
            return objects;
        }

        /// <summary>The child of parent with the title, as browsing the backup shows it (the root web for an empty parent).</summary>
        private SharePointObject Browse(SharePointObject parent, string title)
        {
            ISharePointObjectCollection children;
            Assert.Equal(0, _site.Com.BrowseChildrenForRestore(_backup, parent, out children));
            children.ResetPosition();
            // GetNext runs once per element as Single walks the range, which reads the children in
            // order after ResetPosition.
            return Enumerable.Range(0, children.GetCount()).Select(i => children.GetNext()).Single(c => c.Title == title);
        }

        private void EditSite(Action<JObject> edit)
        {
            JObject site = JObject.Parse(File.ReadAllText(_site.SiteFile));
            // SampleSite points SHAREPOINT_SITE_FILE at this file, so rewriting it changes the
            // site the jobs work on.
            edit(site);
            File.WriteAllText(_site.SiteFile, site.ToString());
        }

        private JObject List(string title)
        {
            // Parses the file again on each call so it sees the job's writes; a title that matches
            // no list gives null.
            return (JObject)JObject.Parse(File.ReadAllText(_site.SiteFile)).SelectToken("RootWeb.Lists[?(@.Title=='" + title + "')]");
        }

        private static JObject Item(JObject list, string titleOrName)
        {
            // Documents match by FileLeafRef and other list items by Title; Single fails the test
            // on no match or on several.
            return (JObject)list["Items"].Single(i => (string)i["FieldValues"]["Title"] == titleOrName || (string)i["FieldValues"]["FileLeafRef"] == titleOrName);
        }

        private static string Text(JToken file)
        {
            // A file entry holds either base64 Content, decoded here as UTF-8, or plain Text;
            // Content wins when both are present.
            return file["Content"] != null ? Encoding.UTF8.GetString(Convert.FromBase64String((string)file["Content"])) : (string)file["Text"];
        }
    }
}
