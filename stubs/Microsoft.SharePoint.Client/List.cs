// Stand-in for the SharePoint client object model (CSOM) and SharePoint Online: lists and list items, served from the site file (see SiteStore).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace Microsoft.SharePoint.Client
{
    public class ListCollection : ClientObjectCollection<List>
    {
        internal Web Web;

        public List GetById(Guid id)
        {
            return new List().Bind<List>(Ctx, () => SiteStore.Arr(Web.J, "Lists").FirstOrDefault(l => (Guid)l["Id"] == id),
                string.Format("List does not exist.\n\nThe page you selected contains a list that does not exist.  It may have been deleted by another user. ({0})", id));
        }

        public List GetByTitle(string title)
        {
            return new List().Bind<List>(Ctx, () => SiteStore.Arr(Web.J, "Lists").FirstOrDefault(l => string.Equals((string)l["Title"], title, StringComparison.OrdinalIgnoreCase)),
                string.Format("List '{0}' does not exist at site with URL '{1}'.", title, Web.Url));
        }

        public List Add(ListCreationInformation parameters)
        {
            var list = new List().Bind<List>(Ctx, null);
            Ctx.Queue(store =>
            {
                var web = Web.Must;
                if (SiteStore.Arr(web, "Lists").Any(l => string.Equals((string)l["Title"], parameters.Title, StringComparison.OrdinalIgnoreCase)))
                {
                    throw new ServerException(string.Format("A list, survey, discussion board, or document library with the specified title already exists in this Web site.  Please choose another title."));
                }
                var template = Sp.Templates.FirstOrDefault(t => (int)t["ListTemplateTypeKind"] == parameters.TemplateType);
                bool library = (int?)template?["BaseType"] == 1;
                // Url, when given, is the list's address relative to the web; otherwise it follows the title
                var rootUrl = SiteStore.Rel(web).TrimEnd('/') + (parameters.Url != null ? "/" + parameters.Url : (library ? "/" : "/Lists/") + parameters.Title);
                var ctParent = Sp.Chain(web).SelectMany(w => SiteStore.Arr(w, "ContentTypes"))
                    .FirstOrDefault(c => (string)c["Id"] == (library ? "0x0101" : "0x01"));
                var node = new JObject
                {
                    ["Id"] = Guid.NewGuid(), ["Title"] = parameters.Title, ["Description"] = parameters.Description ?? string.Empty,
                    ["BaseTemplate"] = parameters.TemplateType, ["BaseType"] = library ? 1 : 0,
                    ["TemplateFeatureId"] = parameters.TemplateFeatureId != Guid.Empty ? parameters.TemplateFeatureId : (Guid?)template?["FeatureId"] ?? Guid.Empty,
                    ["OnQuickLaunch"] = parameters.QuickLaunchOption == QuickLaunchOptions.On, ["Created"] = DateTime.UtcNow,
                    ["EnableAttachments"] = !library, ["EnableFolderCreation"] = library,
                    ["RootFolder"] = new JObject { ["UniqueId"] = Guid.NewGuid(), ["ServerRelativeUrl"] = rootUrl },
                    ["ContentTypes"] = new JArray(), ["Views"] = new JArray(), ["Items"] = new JArray()
                };
                if (parameters.DataSourceProperties != null && parameters.DataSourceProperties.Count > 0) node["DataSource"] = JObject.FromObject(parameters.DataSourceProperties);
                if (ctParent != null)
                {
                    var ct = (JObject)ctParent.DeepClone();
                    ct["ParentId"] = ct["Id"];
                    ct["Id"] = Sp.NewCtId((string)ctParent["Id"]);
                    ((JArray)node["ContentTypes"]).Add(ct);
                }
                ((JArray)node["Views"]).Add(new JObject
                {
                    ["Id"] = Guid.NewGuid(), ["Title"] = library ? "All Documents" : "All Items", ["DefaultView"] = true, ["Paged"] = true, ["RowLimit"] = 30,
                    ["ViewType"] = "HTML", ["ViewFields"] = new JArray(library ? new[] { "DocIcon", "LinkFilename", "Modified", "Editor" } : new[] { "LinkTitle" }),
                    ["ServerRelativeUrl"] = rootUrl + (library ? "/Forms/AllItems.aspx" : "/AllItems.aspx")
                });
                SiteModel.NormalizeList(node);
                SiteStore.EnsureArr(web, "Lists").Add(node);
                list.J = node;
                store.Record(ChangeType.Add, "List", web, (Guid)node["Id"]);
            });
            return list;
        }
    }

    public class ListCreationInformation
    {
        public string Description { get; set; }
        public QuickLaunchOptions QuickLaunchOption { get; set; }
        public Guid TemplateFeatureId { get; set; }
        public int TemplateType { get; set; }
        public string Title { get; set; }
        public string Url { get; set; }
        public IDictionary<string, string> DataSourceProperties { get; set; }
    }

    public class ListDataSource : ClientValueObject
    {
        public IDictionary<string, string> Properties { get; internal set; }
    }

    public class List : ClientObject
    {
        public bool HasUniqueRoleAssignments { get => G<bool>(); set => S(value); }
        public bool IrmReject { get => G<bool>(); set => S(value); }
        public bool IrmExpire { get => G<bool>(); set => S(value); }
        public bool IrmEnabled { get => G<bool>(); set => S(value); }
        public bool Hidden { get => G<bool>(); set => S(value); }
        public bool HasExternalDataSource { get => G<bool>(); set => S(value); }
        public bool ForceCheckout { get => G<bool>(); set => S(value); }
        public bool FileSavePostProcessingEnabled { get => G<bool>(); set => S(value); }
        public bool ExemptFromBlockDownloadOfNonViewableFiles { get => G<bool>(); set => S(value); }
        public bool EnableVersioning { get => G<bool>(); set => S(value); }
        public bool EnableModeration { get => G<bool>(); set => S(value); }
        public bool EnableMinorVersions { get => G<bool>(); set => S(value); }
        public bool EnableFolderCreation { get => G<bool>(); set => S(value); }
        public bool EnableAttachments { get => G<bool>(); set => S(value); }
        public bool EnableAssignToEmail { get => G<bool>(); set => S(value); }
        public bool IsApplicationList { get => G<bool>(); set => S(value); }
        public bool IsCatalog { get => G<bool>(); set => S(value); }
        public bool IsPrivate { get => G<bool>(); set => S(value); }
        public bool IsSiteAssetsLibrary { get => G<bool>(); set => S(value); }
        public bool ServerTemplateCanCreateFolders { get => G<bool>(); set => S(value); }
        public bool ParserDisabled { get => G<bool>(); set => S(value); }
        public bool OnQuickLaunch { get => G<bool>(); set => S(value); }
        public bool NoCrawl { get => G<bool>(); set => S(value); }
        public bool MultipleDataList { get => G<bool>(); set => S(value); }
        public bool IsSystemList { get => G<bool>(); set => S(value); }
        public bool AllowContentTypes { get => G<bool>(); set => S(value); }
        public bool AllowDeletion { get => G<bool>(); set => S(value); }
        public bool ContentTypesEnabled { get => G<bool>(); set => S(value); }
        public bool CrawlNonDefaultViews { get => G<bool>(); set => S(value); }
        public bool DefaultItemOpenUseListSetting { get => G<bool>(); set => S(value); }
        public string Title { get => G<string>(); set => S(value); }
        public string Description { get => G<string>(); set => S(value); }
        public string ImageUrl { get => G<string>(); set => S(value); }
        public string EntityTypeName { get => G<string>(); set => S(value); }
        public string DocumentTemplateUrl { get => G<string>(); set => S(value); }
        public string ValidationMessage { get => G<string>(); set => S(value); }
        public string ValidationFormula { get => G<string>(); set => S(value); }
        public string ListItemEntityTypeFullName { get => G<string>(); set => S(value); }
        public string DefaultDisplayFormUrl { get => G<string>(); set => S(value); }
        public string DefaultEditFormUrl { get => G<string>(); set => S(value); }
        public string DefaultNewFormUrl { get => G<string>(); set => S(value); }
        public int ReadSecurity { get => G<int>(); set => S(value); }
        public int MajorWithMinorVersionsLimit { get => G<int>(); set => S(value); }
        public int MajorVersionLimit { get => G<int>(); set => S(value); }
        public int WriteSecurity { get => G<int>(); set => S(value); }
        public DateTime LastItemUserModifiedDate { get => G<DateTime>(); set => S(value); }
        public DateTime LastItemModifiedDate { get => G<DateTime>(); set => S(value); }
        public DateTime LastItemDeletedDate { get => G<DateTime>(); set => S(value); }
        public DateTime Created { get => G<DateTime>(); set => S(value); }
        public Guid TemplateFeatureId { get => G<Guid>(); set => S(value); }
        public Guid DefaultContentApprovalWorkflowId { get => G<Guid>(); set => S(value); }
        public DraftVisibilityType DraftVersionVisibility { get => G<DraftVisibilityType>(); set => S(value); }
        public ListPageRenderType PageRenderType { get => G<ListPageRenderType>(); set => S(value); }
        public ListExperience ListExperienceOptions { get => G<ListExperience>(); set => S(value); }
        public BrowserFileHandling BrowserFileHandling { get => G<BrowserFileHandling>(); set => S(value); }
        public Guid Id => G<Guid>();
        public int BaseTemplate => G<int>(100);
        public BaseType BaseType => G<BaseType>();
        public string Direction { get => G<string>("none"); set => S(value); }
        public int ItemCount => SiteStore.Arr(J, "Items").Count();
        /// <summary>
        /// In this stub, SchemaXml holds only the ID, Title, BaseType and ServerTemplate
        /// attributes. SharePoint's list schema also carries the list's fields, views and other
        /// settings.
        /// </summary>
        public string SchemaXml => string.Format("<List ID=\"{{{0}}}\" Title=\"{1}\" BaseType=\"{2}\" ServerTemplate=\"{3}\" />", Id, Title, (int)BaseType, BaseTemplate);
        public ResourcePath ImagePath { get => ResourcePath.Of(G<string>(ImageUrl)); set => S(value); }
        public string DefaultViewUrl => DefaultView.ServerRelativeUrl;
        public ResourcePath DefaultViewPath => ResourcePath.Of(DefaultViewUrl);
        public string ParentWebUrl { get { lock (SiteStore.Sync) return SiteStore.Current()?.WebOf(J) is JObject w ? SiteStore.Rel(w) : null; } }
        public Web ParentWeb => Child(() => new Web().Bind<Web>(Ctx, () => SiteStore.Current()?.WebOf(J), null));
        public Folder RootFolder => Child(() => Make<Folder>(Ctx, (JObject)J?["RootFolder"]));
        public View DefaultView => Child(() => new View().Bind<View>(Ctx, () => SiteStore.Arr(J, "Views").FirstOrDefault(v => (bool?)v["DefaultView"] == true), null));
        public ListDataSource DataSource => J?["DataSource"] is JObject d ? new ListDataSource { Properties = d.ToObject<Dictionary<string, string>>() } : null;
        public FieldCollection Fields => Child(() => new FieldCollection { Owner = this }.Src(Ctx, J, () => SiteStore.Arr(J, "Fields").Select(f => Field.Of(Ctx, f))));
        public ViewCollection Views => Child(() => new ViewCollection { List = this }.Src(Ctx, J, () => SiteStore.Arr(J, "Views").Select(v => Make<View>(Ctx, v))));
        public ContentTypeCollection ContentTypes => Child(() => new ContentTypeCollection { Owner = this }.Src(Ctx, J, () => SiteStore.Arr(J, "ContentTypes").Select(c => Make<ContentType>(Ctx, c))));
        public RoleAssignmentCollection RoleAssignments => Child(() => new RoleAssignmentCollection().Src(Ctx, J, () => SiteStore.Arr(J, "RoleAssignments").Select(r => Make<RoleAssignment>(Ctx, r))));

        public ListItemCollection GetItems(CamlQuery query)
        {
            var result = new ListItemCollection();
            // This stub reads only Scope, RowLimit and the paging position from the query and
            // returns items in Id order. SharePoint also applies the Where, OrderBy and ViewFields
            // parts, which are ignored here.
            var xml = query?.ViewXml ?? string.Empty;
            // In this stub the pattern also matches RecursiveAll, and recursive results include
            // folder items. In SharePoint, Recursive leaves folder items out and RecursiveAll
            // includes them.
            bool recursive = Regex.IsMatch(xml, "Scope\\s*=\\s*['\"]Recursive", RegexOptions.IgnoreCase);
            var limitMatch = Regex.Match(xml, "<RowLimit[^>]*>\\s*(\\d+)\\s*</RowLimit>", RegexOptions.IgnoreCase);
            int limit = limitMatch.Success ? int.Parse(limitMatch.Groups[1].Value) : int.MaxValue;
            var paging = query?.ListItemCollectionPosition?.PagingInfo;
            var after = paging == null ? 0 : int.Parse(Regex.Match(paging, "p_ID=(\\d+)").Groups[1].Value);
            return result.Src(Ctx, J, () =>
            {
                var list = Must;
                var dir = SiteStore.ListRoot(list);
                var all = SiteStore.Arr(list, "Items").Where(i => (int)i["Id"] > after)
                    .Where(i => recursive ? ((string)i["FieldValues"]["FileDirRef"]).StartsWith(dir, StringComparison.OrdinalIgnoreCase)
                        : string.Equals((string)i["FieldValues"]["FileDirRef"], dir, StringComparison.OrdinalIgnoreCase))
                    .OrderBy(i => (int)i["Id"]).ToList();
                var page = all.Take(limit).ToList();
                result.ListItemCollectionPosition = all.Count > page.Count ? new ListItemCollectionPosition { PagingInfo = "Paged=TRUE&p_ID=" + (int)page.Last()["Id"] } : null;
                return page.Select(i => Make<ListItem>(Ctx, i));
            });
        }

        public ListItem GetItemById(int id)
        {
            return new ListItem().Bind<ListItem>(Ctx, () => SiteStore.Arr(J, "Items").FirstOrDefault(i => (int)i["Id"] == id),
                "Item does not exist. It may have been deleted by another user.");
        }

        public ListItem AddItem(ListItemCreationInformation parameters)
        {
            var item = new ListItem().Bind<ListItem>(Ctx, null);
            item.Creating = true;
            Ctx.Queue(store =>
            {
                var list = Must;
                var dir = parameters.FolderUrl == null ? SiteStore.ListRoot(list) : store.ServerRelative(parameters.FolderUrl);
                if (dir.StartsWith("http", StringComparison.OrdinalIgnoreCase)) dir = store.ServerRelative(dir);
                var node = SiteModel.NewItem(store, list, dir, parameters.UnderlyingObjectType, parameters.LeafName);
                item.J = node;
            });
            return item;
        }

        public void Update() => QueueUpdate("List", (s, n) => s.WebOf(n), n => (Guid)n["Id"]);

        public void DeleteObject()
        {
            Ctx.Queue(store =>
            {
                var node = Must;
                var web = store.WebOf(node);
                node.Remove();
                store.Record(ChangeType.DeleteObject, "List", web, (Guid)node["Id"]);
            });
        }
    }

    public class CamlQuery
    {
        public string ViewXml { get; set; }
        public ListItemCollectionPosition ListItemCollectionPosition { get; set; }
    }

    public class ListItemCollectionPosition : ClientValueObject
    {
        public string PagingInfo { get; set; }
    }

    public class ListItemCollection : ClientObjectCollection<ListItem>
    {
        internal ListItemCollection()
        {
            Snapshot = true;
        }

        private ListItemCollectionPosition _position;

        public ListItemCollectionPosition ListItemCollectionPosition
        {
            get { return Items != null ? _position : null; }
            internal set { _position = value; }
        }
    }

    public class ListItemCreationInformation
    {
        public FileSystemObjectType UnderlyingObjectType { get; set; }
        public string FolderUrl { get; set; }
        public string LeafName { get; set; }
    }

    public class ListItem : ClientObject
    {
        internal bool Creating;

        public int Id => G<int>();
        public FileSystemObjectType FileSystemObjectType => G<FileSystemObjectType>();
        public List ParentList => Child(() => new List().Bind<List>(Ctx, () => SiteStore.Current()?.ListOf(J), null));
        public string DisplayName => J?["File"] != null ? Path.GetFileNameWithoutExtension(V("FileLeafRef") as string ?? string.Empty) : J?["Folder"] != null ? V("FileLeafRef") as string : V("Title") as string;
        public string Client_Title => V("Title") as string;
        public bool CommentsDisabled => G<bool>();
        public CommentsDisabledScope CommentsDisabledScope => G<CommentsDisabledScope>();
        public string ServerRedirectedEmbedUri => G<string>();
        public string ServerRedirectedEmbedUrl => G<string>();
        public bool HasUniqueRoleAssignments => G<bool>();
        public File File => Child(() => new File().Bind<File>(Ctx, () => J?["File"] as JObject, null));
        public Folder Folder => Child(() => new Folder().Bind<Folder>(Ctx, () => J?["Folder"] as JObject, null));
        public AttachmentCollection AttachmentFiles => Child(() => new AttachmentCollection { Item = this }.Src(Ctx, J, () => SiteStore.Arr(J, "Attachments").Select(a => Make<Attachment>(Ctx, a))));
        public ContentType ContentType => Child(() => new ContentType().Bind<ContentType>(Ctx, () =>
        {
            var list = SiteStore.Current()?.ListOf(J);
            var id = V("ContentTypeId") as string;
            return SiteStore.Arr(list, "ContentTypes").FirstOrDefault(c => (string)c["Id"] == id);
        }, null));

        // Field values typed as SharePoint serves them, keyed by the list's field internal names.
        public Dictionary<string, object> FieldValues
        {
            get
            {
                lock (SiteStore.Sync)
                {
                    var result = new Dictionary<string, object>();
                    var node = J;
                    var list = SiteStore.Current()?.ListOf(node);
                    var values = node?["FieldValues"] as JObject;
                    foreach (var definition in SiteStore.Arr(list, "Fields"))
                    {
                        var name = (string)definition["InternalName"];
                        result[name] = Pend.TryGetValue(name, out var pending) ? pending : SiteModel.Typed(node, definition, values?[name]);
                    }
                    return result;
                }
            }
        }

        private object V(string name) => FieldValues.TryGetValue(name, out var value) ? value : null;

        public object this[string fieldName]
        {
            get => V(fieldName);
            set => S(value, fieldName);
        }

        public void Update()
        {
            bool adding = Creating;
            Creating = false;
            Ctx.Queue(store =>
            {
                var node = Must;
                var values = (JObject)node["FieldValues"];
                lock (SiteStore.Sync)
                {
                    values["Modified"] = DateTime.UtcNow;
                    foreach (var kv in Pend) values[kv.Key] = ToToken(kv.Value);
                    Pend.Clear();
                }
                var list = store.ListOf(node);
                store.Record(adding ? ChangeType.Add : ChangeType.Update, "Item", store.WebOf(list), (Guid)list["Id"], (int)node["Id"]);
            });
        }

        public void DeleteObject()
        {
            Ctx.Queue(store =>
            {
                var node = Must;
                var list = store.ListOf(node);
                var prefix = (string)node["FieldValues"]["FileRef"] + "/";
                foreach (var child in SiteStore.Arr(list, "Items").Where(i => ((string)i["FieldValues"]["FileRef"]).StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).ToList())
                {
                    child.Remove();
                    store.Record(ChangeType.DeleteObject, "Item", store.WebOf(list), (Guid)list["Id"], (int)child["Id"]);
                }
                node.Remove();
                list["LastItemDeletedDate"] = DateTime.UtcNow;
                store.Record(ChangeType.DeleteObject, "Item", store.WebOf(list), (Guid)list["Id"], (int)node["Id"]);
            });
        }
    }
}
