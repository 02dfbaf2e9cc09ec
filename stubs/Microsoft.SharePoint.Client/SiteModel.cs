// Stand-in for SharePoint Online behind the SharePoint client object model (CSOM): rules of the site's data
// (base fields, new items, typed field values, field XML, versions, attachments).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Microsoft.SharePoint.Client.Taxonomy;
using Newtonsoft.Json.Linq;

namespace Microsoft.SharePoint.Client
{
    internal static class SiteModel
    {
        private static readonly string[][] BaseFields =
        {
            new[] { "1d22ea11-1e32-424e-89ab-9fedbadb6ce1", "ID", "Counter" }, new[] { "fa564e0f-0c70-4ab9-b863-0177e6ddd247", "Title", "Text" },
            new[] { "03e45e84-1992-4d42-9116-26f756012634", "ContentTypeId", "ContentTypeId" }, new[] { "c042a256-787d-4a6f-8a8a-cf6ab767f12d", "ContentType", "Computed" },
            new[] { "8c06beca-0777-48f7-91c7-6da68bc07b69", "Created", "DateTime" }, new[] { "28cf69c5-fa48-462a-b5cd-27b6f9d2bd5f", "Modified", "DateTime" },
            new[] { "1df5e554-ec7e-46a6-901d-d85a3881cb18", "Author", "User" }, new[] { "d31655d1-1d5b-4511-95a1-7a09e9b75bf2", "Editor", "User" },
            new[] { "94f89715-e097-4e8b-ba79-ea02aa8b7adb", "FileRef", "Lookup" }, new[] { "56605df6-8fa1-47e4-a04c-5b384d59609f", "FileDirRef", "Lookup" },
            new[] { "8553196d-ec8d-4564-9861-3dbe931050c8", "FileLeafRef", "File" }, new[] { "30bb605f-5bae-48fe-b4e3-1f81d9772af9", "FSObjType", "Lookup" },
            new[] { "4b7403de-8d94-43e8-9f0f-137a3e298126", "UniqueId", "Lookup" }, new[] { "dce8262a-3ae9-45aa-aab4-83bd75fb738a", "_UIVersionString", "Text" },
            new[] { "67df98f4-9dec-48ff-a553-29bece9c5bf4", "Attachments", "Attachments" }, new[] { "ae069f25-3ac2-4256-b9c3-15dbc15da0e0", "GUID", "Guid" },
            new[] { "bc91a437-52e7-49e1-8c4e-4698904b2b6d", "LinkTitle", "Computed" }, new[] { "5cc6dc79-3710-4374-b433-61cb4a686c12", "LinkFilename", "Computed" },
            new[] { "081c6e4c-5c14-4f20-b23e-1a71ceb6a67c", "DocIcon", "Computed" }
        };

        // Fills what SharePoint always has and the file may leave out: base fields, root folders, item paths.
        internal static void Normalize(JObject root)
        {
            if (root["UserInfoListId"] == null) root["UserInfoListId"] = Guid.NewGuid();
            foreach (var web in new[] { (JObject)root["RootWeb"] }.Concat(root.SelectTokens("RootWeb..Webs[*]").OfType<JObject>()))
            {
                if (web["RootFolder"] == null) web["RootFolder"] = new JObject { ["UniqueId"] = Guid.NewGuid() };
                foreach (var list in SiteStore.Arr(web, "Lists")) NormalizeList(list);
            }
        }

        internal static void NormalizeList(JObject list)
        {
            var fields = SiteStore.EnsureArr(list, "Fields");
            foreach (var field in BaseFields.Reverse())
            {
                if (SiteStore.Arr(list, "Fields").Any(f => (string)f["InternalName"] == field[1])) continue;
                fields.Insert(0, new JObject
                {
                    ["Id"] = field[0], ["InternalName"] = field[1], ["StaticName"] = field[1], ["Title"] = field[1] == "ID" ? "ID" : field[1], ["TypeAsString"] = field[2],
                    ["Hidden"] = field[1] != "Title" && field[1] != "Created" && field[1] != "Modified" && field[1] != "Author" && field[1] != "Editor" && field[1] != "ID",
                    ["ReadOnlyField"] = field[1] != "Title" && field[1] != "ContentTypeId", ["FromBaseType"] = true, ["Sealed"] = field[1] != "Title", ["Scope"] = SiteStore.ListRoot(list), ["Group"] = "_Hidden"
                });
            }
            var root = SiteStore.ListRoot(list);
            foreach (var item in SiteStore.Arr(list, "Items"))
            {
                var values = item["FieldValues"] as JObject ?? (JObject)(item["FieldValues"] = new JObject());
                var type = (int?)item["FileSystemObjectType"] ?? 0;
                if (values["FileRef"] == null) values["FileRef"] = root + "/" + (int)item["Id"] + "_.000";
                var fileRef = (string)values["FileRef"];
                values["FileDirRef"] = fileRef.Substring(0, fileRef.LastIndexOf('/'));
                values["FileLeafRef"] = fileRef.Substring(fileRef.LastIndexOf('/') + 1);
                if (values["ContentTypeId"] == null) values["ContentTypeId"] = (string)SiteStore.Arr(list, "ContentTypes").FirstOrDefault(c => ((string)c["Id"]).StartsWith("0x0120") == (type == 1))?["Id"] ?? "0x01";
                if (type == 1 && item["Folder"] == null) item["Folder"] = new JObject { ["UniqueId"] = Guid.NewGuid() };
                if (item["File"] is JObject file && file["UniqueId"] == null) file["UniqueId"] = Guid.NewGuid();
            }
        }

        internal static JObject NewItem(SiteStore store, JObject list, string dir, FileSystemObjectType type, string leaf)
        {
            var items = SiteStore.EnsureArr(list, "Items");
            int id = SiteStore.NextId(list, "NextItemId", SiteStore.Arr(list, "Items"));
            var now = DateTime.UtcNow;
            var user = Sp.CurrentUser(store);
            var author = new JObject { ["LookupId"] = user?["Id"] ?? 0, ["LookupValue"] = user?["Title"], ["Email"] = user?["Email"] };
            var fileRef = dir + "/" + (type == FileSystemObjectType.File && leaf != null || type == FileSystemObjectType.Folder ? leaf : id + "_.000");
            var item = new JObject
            {
                ["Id"] = id, ["FileSystemObjectType"] = (int)type,
                ["FieldValues"] = new JObject { ["FileRef"] = fileRef, ["Created"] = now, ["Modified"] = now, ["Author"] = author, ["Editor"] = author.DeepClone() }
            };
            if (type == FileSystemObjectType.Folder) item["Folder"] = new JObject { ["UniqueId"] = Guid.NewGuid() };
            if (type == FileSystemObjectType.File && SiteStore.ListRoot(list) != null && (int?)list["BaseType"] == 1)
            {
                item["File"] = new JObject { ["UniqueId"] = Guid.NewGuid(), ["UIVersionLabel"] = "1.0", ["CheckOutType"] = (int)CheckOutType.None, ["Content"] = string.Empty };
            }
            items.Add(item);
            NormalizeList(list);
            return item;
        }

        internal static FieldType Kind(string typeAsString)
        {
            switch (typeAsString)
            {
                case "UserMulti": return FieldType.User;
                case "LookupMulti": return FieldType.Lookup;
                case "TaxonomyFieldType":
                case "TaxonomyFieldTypeMulti": return FieldType.Invalid;
                default: return Enum.TryParse<FieldType>(typeAsString, out var kind) ? kind : FieldType.Invalid;
            }
        }

        // A field value as SharePoint serves it for the field's type.
        internal static object Typed(JObject item, JObject field, JToken value)
        {
            var name = (string)field["InternalName"];
            switch (name)
            {
                case "ID": return (int)item["Id"];
                case "FSObjType": return ((int?)item["FileSystemObjectType"] ?? 0).ToString();
                case "UniqueId": return (string)(item["File"] ?? item["Folder"])?["UniqueId"];
                case "Attachments": return SiteStore.Arr(item, "Attachments").Any();
                case "_UIVersionString": return (string)item["File"]?["UIVersionLabel"] ?? "1.0";
                case "GUID": return value == null ? (object)null : (Guid)value;
                case "ContentType": return null;
            }
            if (value == null || value.Type == JTokenType.Null) return null;
            var type = (string)field["TypeAsString"] ?? "Text";
            switch (type)
            {
                case "UserMulti": return Many(value).Select(v => User(field.Root as JObject, v)).ToArray();
                case "LookupMulti": return Many(value).Select(v => v.Type == JTokenType.Object ? v.ToObject<FieldLookupValue>() : new FieldLookupValue { LookupId = (int)v }).ToArray();
                case "TaxonomyFieldType": return value.ToObject<TaxonomyFieldValue>();
                case "TaxonomyFieldTypeMulti":
                    var collection = new TaxonomyFieldValueCollection();
                    collection.Values.AddRange(Many(value).Select(v => v.ToObject<TaxonomyFieldValue>()));
                    return collection;
            }
            var kind = field["FieldTypeKind"] != null ? field["FieldTypeKind"].ToObject<FieldType>() : Kind(type);
            if (kind == FieldType.Calculated) kind = field["OutputType"]?.ToObject<FieldType>() ?? FieldType.Text;
            switch (kind)
            {
                case FieldType.Integer:
                case FieldType.Counter: return (int)value;
                case FieldType.Number:
                case FieldType.Currency: return (double)value;
                case FieldType.DateTime: return value.Type == JTokenType.Date ? (DateTime)value : DateTime.Parse((string)value).ToUniversalTime();
                case FieldType.Boolean: return (bool)value;
                case FieldType.Guid: return (Guid)value;
                case FieldType.MultiChoice: return Many(value).Select(v => (string)v).ToArray();
                case FieldType.User: return User(field.Root as JObject, value);
                case FieldType.Lookup: return value.Type == JTokenType.Object ? value.ToObject<FieldLookupValue>() : value.Type == JTokenType.Integer ? new FieldLookupValue { LookupId = (int)value } : (object)(string)value;
                case FieldType.URL: return value.Type == JTokenType.Object ? value.ToObject<FieldUrlValue>() : new FieldUrlValue { Url = (string)value, Description = (string)value };
                case FieldType.Geolocation: return value.ToObject<FieldGeolocationValue>();
                case FieldType.GridChoice: return value.ToObject<FieldRatingScaleQuestionAnswer[]>();
                default: return value.Type == JTokenType.Object || value.Type == JTokenType.Array ? value.ToString() : (string)value;
            }
        }

        private static IEnumerable<JToken> Many(JToken value) => value is JArray array ? array : new JArray(value);

        private static FieldUserValue User(JObject site, JToken value)
        {
            var result = value.Type == JTokenType.Object ? value.ToObject<FieldUserValue>() : new FieldUserValue { LookupId = (int)value };
            var user = Sp.UserById(site, result.LookupId);
            if (user != null)
            {
                result.LookupValue = result.LookupValue ?? (string)user["Title"];
                result.Email = result.Email ?? (string)user["Email"];
            }
            return result;
        }

        // Reads a field's definition from its schema XML (ID, Name, StaticName, DisplayName, Type, and the other attributes).
        internal static void ReadFieldXml(JObject node, string xml)
        {
            if (string.IsNullOrEmpty(xml)) return;
            var element = XElement.Parse(xml);
            string A(string name) => (string)element.Attribute(name);
            bool? B(string name) => A(name) == null ? (bool?)null : string.Equals(A(name), "TRUE", StringComparison.OrdinalIgnoreCase);
            if (A("ID") != null) node["Id"] = Guid.Parse(A("ID"));
            var internalName = A("Name") ?? A("StaticName") ?? (string)node["InternalName"] ?? A("DisplayName");
            node["InternalName"] = internalName;
            node["StaticName"] = A("StaticName") ?? internalName;
            node["Title"] = A("DisplayName") ?? (string)node["Title"] ?? internalName;
            node["TypeAsString"] = A("Type") ?? (string)node["TypeAsString"] ?? "Text";
            node["FieldTypeKind"] = (int)Kind((string)node["TypeAsString"]);
            foreach (var flag in new[] { "Hidden", "Required", "ReadOnly", "Indexed", "Sealed", "EnforceUniqueValues" })
            {
                if (B(flag) != null) node[flag == "ReadOnly" ? "ReadOnlyField" : flag] = B(flag);
            }
            foreach (var text in new[] { "Group", "Description", "Direction", "JSLink" })
            {
                if (A(text) != null) node[text] = A(text);
            }
            if (A("ResultType") != null) node["OutputType"] = (int)Kind(A("ResultType"));
            if (element.Element("Default") != null) node["DefaultValue"] = element.Element("Default").Value;
            if (element.Element("Formula") != null) node["Formula"] = element.Element("Formula").Value;
            node["SchemaXml"] = xml;
        }

        internal static JObject ParentContentType(JObject node)
        {
            if (node == null) return null;
            var store = SiteStore.Current();
            var id = (string)node["Id"];
            var parentId = (string)node["ParentId"];
            var all = Sp.Chain(store.WebOf(node)).SelectMany(w => SiteStore.Arr(w, "ContentTypes")).ToList();
            if (parentId != null) return all.FirstOrDefault(c => (string)c["Id"] == parentId);
            return all.Where(c => c != node && id.StartsWith((string)c["Id"]) && id != (string)c["Id"]).OrderByDescending(c => ((string)c["Id"]).Length).FirstOrDefault() ?? node;
        }

        internal static string FolderUrl(JObject node)
        {
            if (node == null) return null;
            var owner = SiteStore.Owner(node.Parent);
            if (owner?["FieldValues"] != null) return (string)owner["FieldValues"]["FileRef"];
            return (string)node["ServerRelativeUrl"] ?? SiteStore.Rel(owner);
        }

        // Writing a file that is not checked out adds a version: the current content goes to the history.
        internal static void WriteVersion(SiteStore store, JObject file, byte[] data)
        {
            // Every write to a file that is not checked out adds a major version here and keeps
            // the old content in the history, and the list's versioning settings are not
            // consulted. SharePoint keeps no version history for a library that has versioning
            // turned off.
            if ((int?)file["CheckOutType"] != (int)CheckOutType.Online)
            {
                var label = (string)file["UIVersionLabel"] ?? "1.0";
                PushVersion(store, file);
                file["UIVersionLabel"] = (int.Parse(label.Split('.')[0]) + 1) + ".0";
            }
            SiteStore.SetContent(file, data);
        }

        internal static void PushVersion(SiteStore store, JObject file)
        {
            var item = (JObject)file.Parent.Parent;
            var version = new JObject
            {
                ["VersionLabel"] = file["UIVersionLabel"] ?? "1.0", ["Created"] = item["FieldValues"]["Modified"] ?? DateTime.UtcNow,
                ["CheckInComment"] = file["CheckInComment"] ?? string.Empty, ["CreatedById"] = Sp.CurrentUser(store)?["Id"], ["Content"] = Convert.ToBase64String(SiteStore.Content(file))
            };
            SiteStore.EnsureArr(file, "Versions").Add(version);
        }

        // Check-in after a check-out makes the next version (the checked-out-from one went to the history at check-out).
        internal static void CheckIn(SiteStore store, JObject file, string comment, CheckinType type)
        {
            file["CheckInComment"] = comment ?? string.Empty;
            var from = (string)file["CheckedOutFrom"];
            if (from == null) return;
            var parts = from.Split('.').Select(int.Parse).ToArray();
            if (type == CheckinType.OverwriteCheckIn)
            {
                SiteStore.Arr(file, "Versions").LastOrDefault(v => (string)v["VersionLabel"] == from)?.Remove();
                file["UIVersionLabel"] = from;
            }
            else
            {
                file["UIVersionLabel"] = type == CheckinType.MajorCheckIn ? (parts[0] + 1) + ".0" : parts[0] + "." + (parts[1] + 1);
            }
            file["CheckOutType"] = (int)CheckOutType.None;
            file.Remove("CheckedOutFrom");
        }

        internal static string VersionUrl(JObject version, int id)
        {
            var file = SiteStore.Owner(version.Parent);
            var fileRef = (string)file.Parent.Parent["FieldValues"]["FileRef"];
            var web = SiteStore.Rel(SiteStore.Current().WebOf(file)).TrimEnd('/');
            return "_vti_history/" + id + fileRef.Substring(web.Length);
        }

        internal static string AttachmentUrl(JObject attachment)
        {
            var item = SiteStore.Owner(attachment.Parent);
            var list = SiteStore.Current().ListOf(item);
            return SiteStore.ListRoot(list) + "/Attachments/" + (int)item["Id"] + "/" + (string)attachment["FileName"];
        }

        internal static JObject AttachmentNode(SiteStore store, string url)
        {
            foreach (var list in store.AllLists())
            {
                var prefix = SiteStore.ListRoot(list) + "/Attachments/";
                if (!url.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) continue;
                var parts = url.Substring(prefix.Length).Split(new[] { '/' }, 2);
                if (parts.Length < 2 || !int.TryParse(parts[0], out var id)) return null;
                var item = SiteStore.Arr(list, "Items").FirstOrDefault(i => (int)i["Id"] == id);
                return SiteStore.Arr(item, "Attachments").FirstOrDefault(a => string.Equals((string)a["FileName"], parts[1], StringComparison.OrdinalIgnoreCase));
            }
            return null;
        }

        internal static void AttachmentsChanged(SiteStore store, JObject item)
        {
            var list = store.ListOf(item);
            item["FieldValues"]["Modified"] = DateTime.UtcNow;
            store.Record(ChangeType.Update, "Item", store.WebOf(list), (Guid)list["Id"], (int)item["Id"]);
        }

        internal static string ViewTypeName(ViewType type)
        {
            switch (type & ~ViewType.Recurrence)
            {
                case ViewType.Grid: return "GRID";
                case ViewType.Calendar: return "CALENDAR";
                case ViewType.Chart: return "CHART";
                case ViewType.Gantt: return "GANTT";
                default: return (type & ViewType.Recurrence) == ViewType.Recurrence && type != ViewType.Html ? "RECURRENCE" : "HTML";
            }
        }
    }
}
