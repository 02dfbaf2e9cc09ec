// Stand-in for the SharePoint client object model (CSOM) and SharePoint Online: sites and webs, served from the site file (see SiteStore).
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Microsoft.SharePoint.Client
{
    public class Site : ClientObject
    {
        public Guid Id => G<Guid>();
        public ChangeToken CurrentChangeToken { get { lock (SiteStore.Sync) return new ChangeToken { StringValue = SiteStore.Current()?.CurrentToken }; } }
    }

    public class Navigation : ClientObject
    {
        public bool UseShared { get => G<bool>(false, "NavigationUseShared"); set => S(value, "NavigationUseShared"); }
    }

    public class Web : ClientObject
    {
        public bool HasUniqueRoleAssignments { get => G<bool>(); set => S(value); }
        public bool DocumentLibraryCalloutOfficeWebAppPreviewersDisabled { get => G<bool>(); set => S(value); }
        public bool EnableMinimalDownload { get => G<bool>(); set => S(value); }
        public bool IsMultilingual { get => G<bool>(); set => S(value); }
        public bool DisableFlows { get => G<bool>(); set => S(value); }
        public bool DisableAppViews { get => G<bool>(); set => S(value); }
        public bool CommentsOnSitePagesDisabled { get => G<bool>(); set => S(value); }
        public bool ContainsConfidentialInfo { get => G<bool>(); set => S(value); }
        public bool MembersCanShare { get => G<bool>(); set => S(value); }
        public bool NoCrawl { get => G<bool>(); set => S(value); }
        public bool NotificationsInOneDriveForBusinessEnabled { get => G<bool>(); set => S(value); }
        public bool SyndicationEnabled { get => G<bool>(); set => S(value); }
        public bool TenantTagPolicyEnabled { get => G<bool>(); set => S(value); }
        public bool ThirdPartyMdmEnabled { get => G<bool>(); set => S(value); }
        public bool TreeViewEnabled { get => G<bool>(); set => S(value); }
        public bool UIVersionConfigurationEnabled { get => G<bool>(); set => S(value); }
        public bool NotificationsInSharePointEnabled { get => G<bool>(); set => S(value); }
        public bool OverwriteTranslationsOnChange { get => G<bool>(); set => S(value); }
        public bool PreviewFeaturesEnabled { get => G<bool>(); set => S(value); }
        public bool QuickLaunchEnabled { get => G<bool>(); set => S(value); }
        public bool RecycleBinEnabled { get => G<bool>(); set => S(value); }
        public bool SaveSiteAsTemplateEnabled { get => G<bool>(); set => S(value); }
        public bool ShowUrlStructureForCurrentUser { get => G<bool>(); set => S(value); }
        public bool AllowCreateDeclarativeWorkflowForCurrentUser { get => G<bool>(); set => S(value); }
        public bool AllowDesignerForCurrentUser { get => G<bool>(); set => S(value); }
        public bool AllowAutomaticASPXPageIndexing { get => G<bool>(); set => S(value); }
        public bool AllowRevertFromTemplateForCurrentUser { get => G<bool>(); set => S(value); }
        public bool AllowRssFeeds { get => G<bool>(); set => S(value); }
        public bool AllowSaveDeclarativeWorkflowAsTemplateForCurrentUser { get => G<bool>(); set => S(value); }
        public bool AllowSavePublishDeclarativeWorkflowForCurrentUser { get => G<bool>(); set => S(value); }
        public bool AllowMasterPageEditingForCurrentUser { get => G<bool>(); set => S(value); }
        public bool HorizontalQuickLaunch { get => G<bool>(); set => S(value); }
        public string Title { get => G<string>(); set => S(value); }
        public string Description { get => G<string>(); set => S(value); }
        public string AlternateCssUrl { get => G<string>(); set => S(value); }
        public string MasterUrl { get => G<string>(); set => S(value); }
        public string DesignerDownloadUrlForCurrentUser { get => G<string>(); set => S(value); }
        public string CustomMasterUrl { get => G<string>(); set => S(value); }
        public string ThemedCssFolderUrl { get => G<string>(); set => S(value); }
        public string WebTemplate { get => G<string>(); set => S(value); }
        public string SiteLogoUrl { get => G<string>(); set => S(value); }
        public string SiteLogoDescription { get => G<string>(); set => S(value); }
        public string RequestAccessEmail { get => G<string>(); set => S(value); }
        public Guid DesignPackageId { get => G<Guid>(); set => S(value); }
        public Guid AppInstanceId { get => G<Guid>(); set => S(value); }
        public DateTime Created { get => G<DateTime>(); set => S(value); }
        public DateTime LastItemModifiedDate { get => G<DateTime>(); set => S(value); }
        public DateTime LastItemUserModifiedDate { get => G<DateTime>(); set => S(value); }
        public Guid Id => G<Guid>();
        public uint Language { get => G<uint>(1033); set => S(value); }
        public short Configuration { get => G<short>(); set => S(value); }
        public int UIVersion { get => G<int>(15); set => S(value); }
        public IEnumerable<int> SupportedUILanguageIds { get => G<int[]>(new[] { (int)Language }); set => S(value?.ToArray()); }
        public string ServerRelativeUrl => G<string>();
        public string Url { get { lock (SiteStore.Sync) return SiteStore.Current()?.Host + ServerRelativeUrl; } }
        public ResourcePath ResourcePath => ResourcePath.Of(Url);
        public ResourcePath ServerRelativePath => ResourcePath.Of(ServerRelativeUrl);
        public ChangeToken CurrentChangeToken { get { lock (SiteStore.Sync) return new ChangeToken { StringValue = SiteStore.Current()?.CurrentToken }; } }
        public Navigation Navigation => Child(() => Make<Navigation>(Ctx, J));
        public User CurrentUser => Child(() => new User().Bind<User>(Ctx, () => Sp.CurrentUser(SiteStore.Current()), null));
        public List SiteUserInfoList => Child(() => Make<List>(Ctx, new JObject { ["Id"] = Sp.Site(this)?["UserInfoListId"] ?? Guid.Empty, ["Title"] = "User Information List" }));
        public Folder RootFolder => Child(() => Make<Folder>(Ctx, (JObject)J?["RootFolder"]));
        public Group AssociatedMemberGroup => Sp.GroupRef(this, "AssociatedMemberGroupId");
        public Group AssociatedOwnerGroup => Sp.GroupRef(this, "AssociatedOwnerGroupId");
        public Group AssociatedVisitorGroup => Sp.GroupRef(this, "AssociatedVisitorGroupId");
        /// <summary>
        /// Typed as Web here. In CSOM, ParentWeb is a WebInformation, which carries only a few
        /// properties of the parent site.
        /// </summary>
        public Web ParentWeb => Child(() => new Web().Bind<Web>(Ctx, () => { var w = J; return w == null || w.Parent is JProperty ? null : SiteStore.Owner(w.Parent); }, null));

        public ListCollection Lists => Child(() => new ListCollection { Web = this }.Src(Ctx, J, () => SiteStore.Arr(J, "Lists").Select(l => Make<List>(Ctx, l))));
        public WebCollection Webs => Child(() => new WebCollection().Src(Ctx, J, () => SiteStore.Arr(J, "Webs").Select(w => Make<Web>(Ctx, w))));
        public FieldCollection Fields => Child(() => new FieldCollection { Owner = this }.Src(Ctx, J, () => SiteStore.Arr(J, "Fields").Select(f => Field.Of(Ctx, f))));
        public FieldCollection AvailableFields => Child(() => new FieldCollection { Owner = this }.Src(Ctx, J, () => Sp.Chain(J).SelectMany(w => SiteStore.Arr(w, "Fields")).Select(f => Field.Of(Ctx, f))));
        public ContentTypeCollection ContentTypes => Child(() => new ContentTypeCollection { Owner = this }.Src(Ctx, J, () => SiteStore.Arr(J, "ContentTypes").Select(c => Make<ContentType>(Ctx, c))));
        public ContentTypeCollection AvailableContentTypes => Child(() => new ContentTypeCollection { Owner = this }.Src(Ctx, J, () => Sp.Chain(J).SelectMany(w => SiteStore.Arr(w, "ContentTypes")).Select(c => Make<ContentType>(Ctx, c))));
        /// <summary>
        /// Only each list's root folder is returned. In SharePoint, Web.Folders lists every
        /// top-level folder of the site, which also includes folders that belong to no list.
        /// </summary>
        public FolderCollection Folders => Child(() => new FolderCollection().Src(Ctx, J, () => SiteStore.Arr(J, "Lists").Select(l => Make<Folder>(Ctx, (JObject)l["RootFolder"]))));
        public GroupCollection SiteGroups => Child(() => new GroupCollection().Src(Ctx, J, () => SiteStore.Arr(Sp.Site(this), "Groups").Select(g => Make<Group>(Ctx, g))));
        public UserCollection SiteUsers => Child(() => new UserCollection().Src(Ctx, J, () => SiteStore.Arr(Sp.Site(this), "Users").Select(u => Make<User>(Ctx, u))));
        public RoleDefinitionCollection RoleDefinitions => Child(() => new RoleDefinitionCollection().Src(Ctx, J, () => SiteStore.Arr(Sp.Site(this), "RoleDefinitions").Select(r => Make<RoleDefinition>(Ctx, r))));
        public RoleAssignmentCollection RoleAssignments => Child(() => new RoleAssignmentCollection().Src(Ctx, J, () => SiteStore.Arr(J, "RoleAssignments").Select(r => Make<RoleAssignment>(Ctx, r))));
        public ListTemplateCollection ListTemplates => Child(() => new ListTemplateCollection().Src(Ctx, J, () => Sp.Templates.Select(t => Make<ListTemplate>(Ctx, t))));

        /// <summary>
        /// Only ChangeTokenStart is read, and the result is capped at 1000 changes by number. The
        /// query's change-type and object-type flags, ChangeTokenEnd and FetchLimit are ignored,
        /// whereas CSOM returns only the kinds of change whose flags are set.
        /// </summary>
        public ChangeCollection GetChanges(ChangeQuery query)
        {
            var start = SiteStore.TokenNumber(query?.ChangeTokenStart?.StringValue);
            return new ChangeCollection().Src(Ctx, J, () =>
            {
                var store = SiteStore.Current();
                var id = (string)Must["Id"];
                return SiteStore.Arr(store.Root, "Changes")
                    .Where(c => (int)c["Number"] > start && ((string)c["WebId"] == id || (string)c["ParentWebId"] == id))
                    .OrderBy(c => (int)c["Number"]).Take(1000).Select(c => Change.Of(Ctx, c));
            });
        }

        public File GetFileByServerRelativeUrl(string serverRelativeUrl)
        {
            return new File().Bind<File>(Ctx, () => (JObject)SiteStore.Current()?.FindItemByUrl(serverRelativeUrl, out _)?["File"],
                string.Format("File Not Found. {0}", serverRelativeUrl));
        }

    }

    public class WebCollection : ClientObjectCollection<Web>
    {
    }

    public class ListTemplate : ClientObject
    {
        public Guid FeatureId => G<Guid>();
        public string Name => G<string>();
    }

    public class ListTemplateCollection : ClientObjectCollection<ListTemplate>
    {
    }

    // Lookups over the site's data shared by the client objects.
    internal static class Sp
    {
        /// <summary>
        /// Every web reports this same fixed set of eleven templates. A real web returns the
        /// templates that its activated features make available, which differ from site to site.
        /// </summary>
        internal static readonly JObject[] Templates = new[]
        {
            T(100, "Custom List", "00bfea71-de22-43b2-a848-c05709900100", 0), T(101, "Document Library", "00bfea71-e717-4e80-aa17-d0c71b360101", 1),
            T(103, "Links", "00bfea71-2062-426c-90bf-714c59600103", 0), T(104, "Announcements", "00bfea71-d1ce-42de-9c63-a44004ce0104", 0),
            T(105, "Contacts", "00bfea71-7e6d-4186-9ba8-c047ac750105", 0), T(106, "Calendar", "00bfea71-ec85-4903-972d-ebe475780106", 0),
            T(107, "Tasks", "00bfea71-a83e-497e-9ba0-7a5c597d0107", 0), T(108, "Discussion Board", "00bfea71-6a49-43fa-b535-d15c05500108", 3),
            T(109, "Picture Library", "00bfea71-52d4-45b3-b544-b1c71b620109", 1), T(119, "Site Pages", "00bfea71-c796-4402-9f2f-0eb9a6e71b18", 1),
            T(120, "Custom List in Datasheet View", "00bfea71-3a1d-41d3-a0ee-651d11570120", 0)
        };

        private static JObject T(int type, string name, string feature, int baseType) =>
            new JObject { ["ListTemplateTypeKind"] = type, ["Name"] = name, ["InternalName"] = name.Replace(" ", ""), ["FeatureId"] = feature, ["BaseType"] = baseType };

        internal static JObject Site(ClientObject o) { lock (SiteStore.Sync) return o.J?.Root as JObject; }

        internal static IEnumerable<JObject> Chain(JObject web)
        {
            for (var w = web; w != null; w = w.Parent is JProperty ? null : SiteStore.Owner(w.Parent)) yield return w;
        }

        internal static Group GroupRef(Web web, string name)
        {
            return new Group().Bind<Group>(web.Ctx, () =>
            {
                var id = (int?)web.J?[name];
                return id == null ? null : SiteStore.Arr(Site(web), "Groups").FirstOrDefault(g => (int)g["Id"] == id);
            }, null);
        }

        /// <summary>
        /// The current user is matched by login-name suffix or email against the account name. If
        /// nothing matches, the first user in the site file is returned instead of the
        /// authenticated user that SharePoint would give.
        /// </summary>
        internal static JObject CurrentUser(SiteStore store)
        {
            var login = (string)store?.Root["Account"]?["UserName"] ?? string.Empty;
            var users = SiteStore.Arr(store?.Root, "Users").ToList();
            return users.FirstOrDefault(u => ((string)u["LoginName"] ?? string.Empty).EndsWith(login, StringComparison.OrdinalIgnoreCase)
                || string.Equals((string)u["Email"], login, StringComparison.OrdinalIgnoreCase)) ?? users.FirstOrDefault();
        }

        internal static JObject UserById(JObject site, int id) => SiteStore.Arr(site, "Users").Concat(SiteStore.Arr(site, "Groups")).FirstOrDefault(u => (int?)u["Id"] == id);

        // The folder at a server-relative URL: a web's or list's root folder, or a folder item's folder.
        internal static JObject FolderNode(SiteStore store, string url)
        {
            if (store == null) return null;
            var rel = store.ServerRelative(url);
            foreach (var web in store.AllWebs())
            {
                if (string.Equals(SiteStore.Rel(web), rel, StringComparison.OrdinalIgnoreCase)) return (JObject)web["RootFolder"];
                foreach (var list in SiteStore.Arr(web, "Lists"))
                {
                    if (string.Equals(SiteStore.ListRoot(list), rel, StringComparison.OrdinalIgnoreCase)) return (JObject)list["RootFolder"];
                }
            }
            return (JObject)store.FindItemByUrl(rel, out _)?["Folder"];
        }

        internal static string NewCtId(string parent) => parent + "00" + Guid.NewGuid().ToString("N").ToUpperInvariant();
    }
}
