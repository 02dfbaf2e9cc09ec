// Stand-in for SharePoint Online behind the SharePoint client object model (CSOM):
// the site collection is kept in the JSON file named by the SHAREPOINT_SITE_FILE environment variable.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Microsoft.SharePoint.Client
{
    internal class SiteStore
    {
        internal static readonly object Sync = new object();
        private static SiteStore _current;
        internal static int Version;
        internal readonly Dictionary<Guid, MemoryStream> Uploads = new Dictionary<Guid, MemoryStream>();
        internal string FilePath;
        internal JObject Root;
        private DateTime _stamp;
        private long _length;

        // Current site of the file; reloaded when the file changed on disk. Call under Sync.
        internal static SiteStore Current()
        {
            var path = Environment.GetEnvironmentVariable("SHAREPOINT_SITE_FILE");
            if (string.IsNullOrEmpty(path) || !System.IO.File.Exists(path)) return null;
            var info = new FileInfo(path);
            // Unlike SharePoint Online, which serves the site from the server, this stub reads the
            // whole site from the JSON file. It rereads the file only when the environment
            // variable names another path, or when the file's last write time or length changed,
            // and each reload increments Version.
            if (_current == null || _current.FilePath != path || _current._stamp != info.LastWriteTimeUtc || _current._length != info.Length)
            {
                using (var reader = new JsonTextReader(new StreamReader(path)) { DateParseHandling = DateParseHandling.DateTime, DateTimeZoneHandling = DateTimeZoneHandling.Utc })
                {
                    _current = new SiteStore { FilePath = path, Root = JObject.Load(reader), _stamp = info.LastWriteTimeUtc, _length = info.Length };
                }
                SiteModel.Normalize(_current.Root);
                Version++;
            }
            return _current;
        }

        internal void Save()
        {
            // Save writes a .tmp file and moves it over the site file, so the content is swapped
            // in one step. It then keeps the new stamp and length, so the next Current call does
            // not reload the file this process just wrote.
            var temp = FilePath + ".tmp";
            System.IO.File.WriteAllText(temp, Root.ToString(Formatting.Indented));
            System.IO.File.Move(temp, FilePath, true);
            var info = new FileInfo(FilePath);
            _stamp = info.LastWriteTimeUtc;
            _length = info.Length;
            Version++;
        }

        internal string SiteUrl => ((string)Root["Url"]).TrimEnd('/');
        internal string Host { get { var u = new Uri(SiteUrl); return u.Scheme + "://" + u.Authority; } }
        internal Guid SiteId => (Guid)Root["Id"];
        internal JObject RootWeb => (JObject)Root["RootWeb"];

        // The objects of an array, taken under the lock so that other threads' writes don't disturb the reader.
        internal static IEnumerable<JObject> Arr(JObject owner, string name)
        {
            lock (Sync) return (owner?[name] as JArray)?.OfType<JObject>().ToList() ?? new List<JObject>();
        }

        internal static JArray EnsureArr(JObject owner, string name)
        {
            if (!(owner[name] is JArray array)) owner[name] = array = new JArray();
            return array;
        }

        // The object holding the array (or property) this node sits in.
        internal static JObject Owner(JToken node)
        {
            for (var t = node.Parent; t != null; t = t.Parent) if (t is JObject o) return o;
            return null;
        }

        internal IEnumerable<JObject> AllWebs() => WebsUnder(RootWeb);
        private static IEnumerable<JObject> WebsUnder(JObject web) => new[] { web }.Concat(Arr(web, "Webs").SelectMany(WebsUnder));

        internal static string Decode(string url) => url == null ? null : Uri.UnescapeDataString(url.Replace("+", "%2B"));

        internal string ServerRelative(string url)
        {
            url = Decode(url);
            if (url.StartsWith("http", StringComparison.OrdinalIgnoreCase)) url = new Uri(url).AbsolutePath;
            url = Decode(url);
            return url.Length > 1 ? url.TrimEnd('/') : url;
        }

        internal JObject FindWeb(string url)
        {
            var rel = ServerRelative(url);
            return AllWebs().FirstOrDefault(w => string.Equals(rel, Rel(w), StringComparison.OrdinalIgnoreCase));
        }

        internal static string Rel(JObject web) => (string)web["ServerRelativeUrl"];

        internal JObject WebOf(JObject node)
        {
            for (var t = node; t != null; t = Owner(t)) if (t.Parent is JProperty p && p.Name == "RootWeb" || t.Parent?.Parent is JProperty q && q.Name == "Webs") return t;
            return null;
        }

        internal JObject ListOf(JObject node)
        {
            for (var t = node; t != null; t = Owner(t)) if (t.Parent?.Parent is JProperty q && q.Name == "Lists") return t;
            return null;
        }

        internal IEnumerable<JObject> AllLists() => AllWebs().SelectMany(w => Arr(w, "Lists"));

        internal static string ListRoot(JObject list) => (string)list["RootFolder"]?["ServerRelativeUrl"];

        internal JObject FindItemByUrl(string url, out JObject list)
        {
            var rel = ServerRelative(url);
            foreach (var l in AllLists())
            {
                var root = ListRoot(l);
                if (root == null || !rel.StartsWith(root + "/", StringComparison.OrdinalIgnoreCase)) continue;
                list = l;
                return Arr(l, "Items").FirstOrDefault(i => string.Equals((string)i["FieldValues"]?["FileRef"], rel, StringComparison.OrdinalIgnoreCase));
            }
            list = null;
            return null;
        }

        internal static byte[] Content(JObject holder)
        {
            if (holder == null) return new byte[0];
            if (holder["Content"] != null) return Convert.FromBase64String((string)holder["Content"]);
            return System.Text.Encoding.UTF8.GetBytes((string)holder["Text"] ?? string.Empty);
        }

        internal static void SetContent(JObject holder, byte[] data)
        {
            holder.Remove("Text");
            holder["Content"] = Convert.ToBase64String(data);
            holder["Length"] = data.LongLength;
        }

        internal static int NextId(JObject owner, string counter, IEnumerable<JObject> existing, string idName = "Id")
        {
            int next = Math.Max((int?)owner[counter] ?? 1, existing.Select(e => (int?)e[idName] ?? 0).DefaultIfEmpty(0).Max() + 1);
            owner[counter] = next + 1;
            return next;
        }

        // Change log: each write gets a new change number; tokens are "1;3;<siteId>;<ticks>;<number>".
        internal void Record(ChangeType type, string kind, JObject web, Guid listId = default(Guid), int itemId = 0, Guid viewId = default(Guid))
        {
            int number = ((int?)Root["ChangeNumber"] ?? 0) + 1;
            Root["ChangeNumber"] = number;
            var now = DateTime.UtcNow;
            Root["ChangeTime"] = now;
            var parent = web == null ? null : Owner(web.Parent);
            var entry = new JObject
            {
                ["Number"] = number, ["Time"] = now, ["ChangeType"] = type.ToString(), ["Kind"] = kind,
                ["WebId"] = web?["Id"], ["ParentWebId"] = kind == "Web" && parent != null && parent["Id"] != null ? parent["Id"] : null
            };
            if (listId != Guid.Empty) entry["ListId"] = listId;
            if (itemId != 0) entry["ItemId"] = itemId;
            if (viewId != Guid.Empty) entry["ViewId"] = viewId;
            EnsureArr(Root, "Changes").Add(entry);
            if (web != null) web["LastItemModifiedDate"] = now;
        }

        internal string Token(int number, DateTime time) => string.Format("1;3;{0};{1};{2}", SiteId, time.Ticks, number);
        internal string CurrentToken => Token((int?)Root["ChangeNumber"] ?? 0, (DateTime?)Root["ChangeTime"] ?? (DateTime?)RootWeb["Created"] ?? DateTime.MinValue);

        internal static int TokenNumber(string token)
        {
            var parts = (token ?? string.Empty).Split(';');
            return parts.Length >= 5 && int.TryParse(parts[4], out var n) ? n : 0;
        }
    }
}
