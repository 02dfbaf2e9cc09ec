// Stand-in for the SharePoint client object model (CSOM) and SharePoint Online: fields, content types and views, served from the site file (see SiteStore).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Microsoft.SharePoint.Client
{
    public class Field : ClientObject
    {
        public bool Indexed { get => G<bool>(); set => S(value); }
        public bool NoCrawl { get => G<bool>(); set => S(value); }
        public bool PinnedToFiltersPane { get => G<bool>(); set => S(value); }
        public bool ReadOnlyField { get => G<bool>(); set => S(value); }
        public bool Required { get => G<bool>(); set => S(value); }
        public bool Sortable { get => G<bool>(); set => S(value); }
        public bool Hidden { get => G<bool>(); set => S(value); }
        public bool AutoIndexed { get => G<bool>(); set => S(value); }
        public bool EnforceUniqueValues { get => G<bool>(); set => S(value); }
        public bool Filterable { get => G<bool>(); set => S(value); }
        public string InternalName { get => G<string>(); set => S(value); }
        public string JSLink { get => G<string>(); set => S(value); }
        public string Scope { get => G<string>(); set => S(value); }
        public string StaticName { get => G<string>(); set => S(value); }
        public string Title { get => G<string>(); set => S(value); }
        public string TypeDisplayName { get => G<string>(); set => S(value); }
        public string TypeShortDescription { get => G<string>(); set => S(value); }
        public string Group { get => G<string>(); set => S(value); }
        public string ValidationFormula { get => G<string>(); set => S(value); }
        public string ClientSideComponentProperties { get => G<string>(); set => S(value); }
        public string CustomFormatter { get => G<string>(); set => S(value); }
        public string DefaultFormula { get => G<string>(); set => S(value); }
        public string Description { get => G<string>(); set => S(value); }
        public string EntityPropertyName { get => G<string>(); set => S(value); }
        public string DefaultValue { get => G<string>(); set => S(value); }
        public string ValidationMessage { get => G<string>(); set => S(value); }
        public string SchemaXmlWithResourceTokens { get => G<string>(SchemaXml); set => S(value); }
        public Guid ClientSideComponentId { get => G<Guid>(); set => S(value); }
        public ShowInFiltersPaneStatus ShowInFiltersPane { get => G<ShowInFiltersPaneStatus>(); set => S(value); }
        public Guid Id => G<Guid>();
        public string TypeAsString { get => G<string>("Text"); set => S(value); }
        public FieldType FieldTypeKind { get => G<FieldType>(SiteModel.Kind(TypeAsString)); set => S(value); }
        public bool Sealed => G<bool>();
        public bool FromBaseType => G<bool>();
        public bool CanBeDeleted => G<bool>(!FromBaseType && !Sealed);
        public string Direction { get => G<string>("none"); set => S(value); }
        public string SchemaXml
        {
            get => G<string>(string.Format("<Field ID=\"{{{0}}}\" Name=\"{1}\" StaticName=\"{2}\" DisplayName=\"{3}\" Type=\"{4}\" />", Id, InternalName, StaticName ?? InternalName, Title, TypeAsString));
            set => S(value);
        }

        internal static Field Of(ClientContext context, JObject node)
        {
            return (string)node["TypeAsString"] == "Calculated" ? Make<FieldCalculated>(context, node) : Make<Field>(context, node);
        }

        public void Update()
        {
            Ctx.Queue(store =>
            {
                var node = Must;
                ApplyPending(node);
                SiteModel.ReadFieldXml(node, (string)node["SchemaXml"]);
                RecordOwner(store, node, ChangeType.Update);
            });
        }

        public void DeleteObject()
        {
            RemoveFromOwner(this);
        }

        // Removes the object from the web, list or content type that holds it, as a change of that owner.
        internal static void RemoveFromOwner(ClientObject obj)
        {
            obj.Ctx.Queue(store =>
            {
                var node = obj.Must;
                var owner = SiteStore.Owner(node.Parent);
                node.Remove();
                RecordOwner(store, owner, ChangeType.Update);
            });
        }

        internal static void RecordOwner(SiteStore store, JObject node, ChangeType type)
        {
            var list = store.ListOf(node);
            store.Record(type, list == null ? "Web" : "List", store.WebOf(node), list == null ? Guid.Empty : (Guid)list["Id"]);
        }
    }

    public class FieldCalculated : Field
    {
        public FieldType OutputType { get => G<FieldType>(FieldType.Text); set => S(value); }
    }

    public class FieldCollection : ClientObjectCollection<Field>
    {
        internal ClientObject Owner;

        /// <summary>
        /// The options argument is ignored in this stub, so every AddFieldOptions value gives the
        /// same result. In CSOM, options such as AddFieldInternalNameHint or
        /// AddToDefaultContentType change which internal name the field gets or also add it to the
        /// default content type.
        /// </summary>
        public Field AddFieldAsXml(string schemaXml, bool addToDefaultView, AddFieldOptions options)
        {
            var field = new Field().Bind<Field>(Ctx, null);
            Ctx.Queue(store =>
            {
                var node = new JObject();
                SiteModel.ReadFieldXml(node, schemaXml);
                if (node["Id"] == null) node["Id"] = Guid.NewGuid();
                var owner = Owner.Must;
                var fields = SiteStore.EnsureArr(owner, "Fields");
                if (SiteStore.Arr(owner, "Fields").Any(f => (string)f["InternalName"] == (string)node["InternalName"] || (Guid)f["Id"] == (Guid)node["Id"]))
                {
                    throw new ServerException(string.Format("A duplicate field name \"{0}\" was found.", node["InternalName"]));
                }
                fields.Add(node);
                if (addToDefaultView && SiteStore.Arr(owner, "Views").FirstOrDefault(v => (bool?)v["DefaultView"] == true) is JObject view)
                {
                    SiteStore.EnsureArr(view, "ViewFields").Add((string)node["InternalName"]);
                }
                field.J = node;
                Field.RecordOwner(store, node, ChangeType.Update);
            });
            return field;
        }

        public Field Add(Field field)
        {
            var added = new Field().Bind<Field>(Ctx, null);
            Ctx.Queue(store =>
            {
                var owner = Owner.Must;
                var node = (JObject)field.Must.DeepClone();
                if (!SiteStore.Arr(owner, "Fields").Any(f => (Guid)f["Id"] == (Guid)node["Id"])) SiteStore.EnsureArr(owner, "Fields").Add(node);
                added.J = SiteStore.Arr(owner, "Fields").First(f => (Guid)f["Id"] == (Guid)node["Id"]);
                Field.RecordOwner(store, added.J, ChangeType.Update);
            });
            return added;
        }
    }

    public class ContentTypeId : ClientValueObject
    {
        public ContentTypeId()
        {
        }

        internal ContentTypeId(string value)
        {
            StringValue = value;
        }

        public string StringValue { get; set; }
        public override string ToString() => StringValue;
    }

    public class ContentType : ClientObject
    {
        public bool Sealed { get => G<bool>(); set => S(value); }
        public bool ReadOnly { get => G<bool>(); set => S(value); }
        public bool Hidden { get => G<bool>(); set => S(value); }
        public string Name { get => G<string>(); set => S(value); }
        public string Scope { get => G<string>(); set => S(value); }
        public string SchemaXmlWithResourceTokens { get => G<string>(); set => S(value); }
        public string NewFormUrl { get => G<string>(); set => S(value); }
        public string NewFormTemplateName { get => G<string>(); set => S(value); }
        public string MobileNewFormUrl { get => G<string>(); set => S(value); }
        public string MobileEditFormUrl { get => G<string>(); set => S(value); }
        public string MobileDisplayFormUrl { get => G<string>(); set => S(value); }
        public string JSLink { get => G<string>(); set => S(value); }
        public string Group { get => G<string>(); set => S(value); }
        public string EditFormUrl { get => G<string>(); set => S(value); }
        public string EditFormTemplateName { get => G<string>(); set => S(value); }
        public string DocumentTemplate { get => G<string>(); set => S(value); }
        public string DisplayFormUrl { get => G<string>(); set => S(value); }
        public string DisplayFormTemplateName { get => G<string>(); set => S(value); }
        public string Description { get => G<string>(); set => S(value); }
        public ContentTypeId Id => Child(() => new ContentTypeId(G<string>()));
        public string StringId => G<string>(null, "Id");
        public string DocumentTemplateUrl => G<string>(DocumentTemplate);
        public string SchemaXml => G<string>(string.Format("<ContentType ID=\"{0}\" Name=\"{1}\" Group=\"{2}\"><FieldRefs>{3}</FieldRefs></ContentType>", StringId, Name, Group,
            string.Concat(SiteStore.Arr(J, "FieldLinks").Select(l => string.Format("<FieldRef ID=\"{{{0}}}\" Name=\"{1}\" />", l["Id"], l["Name"])))));
        public ContentType Parent => Child(() => new ContentType().Bind<ContentType>(Ctx, () => SiteModel.ParentContentType(J), null));
        public FieldLinkCollection FieldLinks => Child(() => new FieldLinkCollection { Owner = this }.Src(Ctx, J, () => SiteStore.Arr(J, "FieldLinks").Select(l => Make<FieldLink>(Ctx, l))));

        /// <summary>
        /// updateChildren is ignored in this stub, and only this content type's node changes. In
        /// CSOM, passing true also pushes the change down to the content types that inherit from
        /// this one.
        /// </summary>
        public void Update(bool updateChildren)
        {
            Ctx.Queue(store =>
            {
                var node = Must;
                ApplyPending(node);
                Field.RecordOwner(store, node, ChangeType.Update);
            });
        }

        public void DeleteObject()
        {
            Field.RemoveFromOwner(this);
        }
    }

    public class ContentTypeCollection : ClientObjectCollection<ContentType>
    {
        internal ClientObject Owner;

        public ContentType AddExistingContentType(ContentType contentType)
        {
            var added = new ContentType().Bind<ContentType>(Ctx, null);
            Ctx.Queue(store =>
            {
                var owner = Owner.Must;
                var source = contentType.Must;
                var node = (JObject)source.DeepClone();
                node["ParentId"] = source["Id"];
                node["Id"] = Sp.NewCtId((string)source["Id"]);
                SiteStore.EnsureArr(owner, "ContentTypes").Add(node);
                foreach (var link in SiteStore.Arr(node, "FieldLinks"))
                {
                    var field = Sp.Chain(store.WebOf(owner)).SelectMany(w => SiteStore.Arr(w, "Fields")).FirstOrDefault(f => (Guid)f["Id"] == (Guid)link["Id"]);
                    if (field != null && !SiteStore.Arr(owner, "Fields").Any(f => (Guid)f["Id"] == (Guid)link["Id"])) SiteStore.EnsureArr(owner, "Fields").Add(field.DeepClone());
                }
                added.J = node;
                Field.RecordOwner(store, node, ChangeType.Update);
            });
            return added;
        }
    }

    public class FieldLink : ClientObject
    {
        public bool Hidden { get => G<bool>(); set => S(value); }
        public bool Required { get => G<bool>(); set => S(value); }
        public bool ReadOnly { get => G<bool>(); set => S(value); }
        public bool ShowInDisplayForm { get => G<bool>(); set => S(value); }
        public string DisplayName { get => G<string>(); set => S(value); }
        public Guid Id => G<Guid>();
        public string Name => G<string>();

        public void DeleteObject()
        {
            Field.RemoveFromOwner(this);
        }
    }

    public class FieldLinkCollection : ClientObjectCollection<FieldLink>
    {
        internal ContentType Owner;

        public FieldLink GetById(Guid id) => new FieldLink().Bind<FieldLink>(Ctx, () => SiteStore.Arr(Owner.J, "FieldLinks").FirstOrDefault(l => (Guid)l["Id"] == id), null);

        public FieldLink Add(FieldLinkCreationInformation parameters)
        {
            var added = new FieldLink().Bind<FieldLink>(Ctx, null);
            Ctx.Queue(store =>
            {
                var field = parameters.Field.Must;
                var node = new JObject { ["Id"] = field["Id"], ["Name"] = field["InternalName"], ["Hidden"] = field["Hidden"] ?? false, ["Required"] = field["Required"] ?? false };
                SiteStore.EnsureArr(Owner.Must, "FieldLinks").Add(node);
                added.J = node;
                Field.RecordOwner(store, node, ChangeType.Update);
            });
            return added;
        }
    }

    public class FieldLinkCreationInformation
    {
        public Field Field { get; set; }
    }

    public class View : ClientObject
    {
        public bool OrderedView { get => G<bool>(); set => S(value); }
        public bool Paged { get => G<bool>(); set => S(value); }
        public bool PersonalView { get => G<bool>(); set => S(value); }
        public bool ReadOnlyView { get => G<bool>(); set => S(value); }
        public bool RequiresClientIntegration { get => G<bool>(); set => S(value); }
        public string ModerationType { get => G<string>(); set => S(value); }
        public bool TabularView { get => G<bool>(); set => S(value); }
        public bool Threaded { get => G<bool>(); set => S(value); }
        public bool MobileView { get => G<bool>(); set => S(value); }
        public bool DefaultView { get => G<bool>(); set => S(value); }
        public bool MobileDefaultView { get => G<bool>(); set => S(value); }
        public bool EditorModified { get => G<bool>(); set => S(value); }
        public bool DefaultViewForContentType { get => G<bool>(); set => S(value); }
        public bool IncludeRootFolder { get => G<bool>(); set => S(value); }
        public bool Hidden { get => G<bool>(); set => S(value); }
        public string ViewProjectedFields { get => G<string>(); set => S(value); }
        public string ViewQuery { get => G<string>(); set => S(value); }
        public string StyleId { get => G<string>(); set => S(value); }
        public string Title { get => G<string>(); set => S(value); }
        public string Toolbar { get => G<string>(); set => S(value); }
        public string ToolbarTemplateName { get => G<string>(); set => S(value); }
        public string ViewData { get => G<string>(); set => S(value); }
        public string Method { get => G<string>(); set => S(value); }
        public string Aggregations { get => G<string>(); set => S(value); }
        public string AggregationsStatus { get => G<string>(); set => S(value); }
        public string BaseViewId { get => G<string>(); set => S(value); }
        public string Formats { get => G<string>(); set => S(value); }
        public string ImageUrl { get => G<string>(); set => S(value); }
        public string ViewJoins { get => G<string>(); set => S(value); }
        public string JSLink { get => G<string>(); set => S(value); }
        public string ListViewXml { get => G<string>(); set => S(value); }
        public ListPageRenderType PageRenderType { get => G<ListPageRenderType>(); set => S(value); }
        public ViewScope Scope { get => G<ViewScope>(); set => S(value); }
        public uint RowLimit { get => G<uint>(); set => S(value); }
        public Guid Id => G<Guid>();
        public string ViewType => G<string>("HTML");
        public string ServerRelativeUrl => G<string>();
        public ResourcePath ServerRelativePath => ResourcePath.Of(ServerRelativeUrl);
        public ContentTypeId ContentTypeId { get => new ContentTypeId(G<string>("0x")); set => S(value?.StringValue); }
        public string HtmlSchemaXml => string.Format("<View Name=\"{{{0}}}\" DefaultView=\"{1}\" Type=\"{2}\" DisplayName=\"{3}\" Url=\"{4}\" />", Id, DefaultView ? "TRUE" : "FALSE", ViewType, Title, ServerRelativeUrl);
        public ViewFieldCollection ViewFields => Child(() => new ViewFieldCollection { View = this }.Bind<ViewFieldCollection>(Ctx, J));

        public void Update()
        {
            Ctx.Queue(store =>
            {
                var node = Must;
                ApplyPending(node);
                var list = store.ListOf(node);
                if ((bool?)node["DefaultView"] == true)
                {
                    foreach (var other in SiteStore.Arr(list, "Views").Where(v => v != node)) other["DefaultView"] = false;
                }
                store.Record(ChangeType.Update, "View", store.WebOf(list), (Guid)list["Id"], 0, (Guid)node["Id"]);
            });
        }

        public void DeleteObject()
        {
            Ctx.Queue(store =>
            {
                var node = Must;
                var list = store.ListOf(node);
                node.Remove();
                store.Record(ChangeType.DeleteObject, "View", store.WebOf(list), (Guid)list["Id"], 0, (Guid)node["Id"]);
            });
        }
    }

    public class ViewFieldCollection : ClientObject, IEnumerable<string>
    {
        internal View View;

        private List<string> Names { get { lock (SiteStore.Sync) return SiteStore.Current() == null ? new List<string>() : (J?["ViewFields"] as JArray)?.Select(t => (string)t).ToList() ?? new List<string>(); } }

        public int Count => Names.Count;
        public string SchemaXml => string.Concat(Names.Select(n => "<FieldRef Name=\"" + n + "\" />"));
        public IEnumerator<string> GetEnumerator() => Names.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        /// <summary>
        /// RemoveAll and Add change the view's stored field list as soon as the queued batch runs,
        /// with no call to View.Update. In CSOM, changes to ViewFields are saved only when
        /// View.Update is called and the query is executed.
        /// </summary>
        public void RemoveAll() => Ctx.Queue(store => View.Must["ViewFields"] = new JArray());
        public void Add(string strField) => Ctx.Queue(store => SiteStore.EnsureArr(View.Must, "ViewFields").Add(strField));
    }

    public class ViewCollection : ClientObjectCollection<View>
    {
        internal List List;

        public View Add(ViewCreationInformation parameters)
        {
            var view = new View().Bind<View>(Ctx, null);
            Ctx.Queue(store =>
            {
                var list = List.Must;
                var root = SiteStore.ListRoot(list);
                var library = (int?)list["BaseType"] == 1;
                var node = new JObject
                {
                    ["Id"] = Guid.NewGuid(), ["Title"] = parameters.Title, ["Paged"] = parameters.Paged, ["PersonalView"] = parameters.PersonalView,
                    ["ViewQuery"] = parameters.Query ?? string.Empty, ["RowLimit"] = parameters.RowLimit, ["DefaultView"] = parameters.SetAsDefaultView,
                    ["ViewType"] = SiteModel.ViewTypeName(parameters.ViewTypeKind), ["ViewFields"] = new JArray(parameters.ViewFields ?? new string[0]),
                    ["ServerRelativeUrl"] = root + (library ? "/Forms/" : "/") + (parameters.Title ?? "View").Replace(" ", "") + ".aspx"
                };
                if (parameters.SetAsDefaultView) foreach (var other in SiteStore.Arr(list, "Views")) other["DefaultView"] = false;
                SiteStore.EnsureArr(list, "Views").Add(node);
                view.J = node;
                store.Record(ChangeType.Add, "View", store.WebOf(list), (Guid)list["Id"], 0, (Guid)node["Id"]);
            });
            return view;
        }
    }

    public class ViewCreationInformation
    {
        public bool Paged { get; set; }
        public bool PersonalView { get; set; }
        public string Query { get; set; }
        public uint RowLimit { get; set; }
        public bool SetAsDefaultView { get; set; }
        public string Title { get; set; }
        public string[] ViewFields { get; set; }
        public ViewType ViewTypeKind { get; set; }
    }
}
