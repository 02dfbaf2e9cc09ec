// Stand-in for the SharePoint client object model (CSOM) and SharePoint Online: folders, files, versions and attachments, served from the site file (see SiteStore).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;

namespace Microsoft.SharePoint.Client
{
    public class Folder : ClientObject
    {
        public string ProgID { get => G<string>(); set => S(value); }
        public string WelcomePage { get => G<string>(); set => S(value); }
        public bool IsWOPIEnabled { get => G<bool>(); set => S(value); }
        public Guid UniqueId => G<Guid>();
        public string ServerRelativeUrl { get { lock (SiteStore.Sync) return SiteModel.FolderUrl(J); } }
        public ResourcePath ServerRelativePath => ResourcePath.Of(ServerRelativeUrl);
        public string Name => ServerRelativeUrl?.Split('/').Last();
        public bool Exists => J != null;
        public DateTime TimeCreated => G<DateTime>((DateTime?)J?.Parent?.Parent?["FieldValues"]?["Created"] ?? (DateTime?)Owner()?["Created"] ?? DateTime.MinValue);
        public DateTime TimeLastModified => G<DateTime>((DateTime?)J?.Parent?.Parent?["FieldValues"]?["Modified"] ?? TimeCreated);
        public int ItemCount { get { lock (SiteStore.Sync) return Children().Count(); } }
        public IList<ContentTypeId> ContentTypeOrder => SiteStore.Arr(SiteStore.Current()?.ListOf(J), "ContentTypes").Where(c => !((string)c["Id"]).StartsWith("0x0120")).Select(c => new ContentTypeId((string)c["Id"])).ToList();
        public IList<ContentTypeId> UniqueContentTypeOrder
        {
            get => G<string[]>()?.Select(s => new ContentTypeId(s)).ToList();
            set => S(value?.Select(c => c.StringValue).ToArray());
        }
        public Folder ParentFolder => Child(() => new Folder().Bind<Folder>(Ctx, () =>
        {
            var url = ServerRelativeUrl;
            if (url == null || SiteStore.Current()?.FindWeb(url) is JObject web && string.Equals(SiteStore.Rel(web), url, StringComparison.OrdinalIgnoreCase)) return null;
            return Sp.FolderNode(SiteStore.Current(), url.Substring(0, Math.Max(1, url.LastIndexOf('/'))));
        }, null));
        public ListItem ListItemAllFields => Child(() => new ListItem().Bind<ListItem>(Ctx, () => J?.Parent?.Parent as JObject is JObject item && item["FieldValues"] != null ? item : null, null));
        public FileCollection Files => Child(() => new FileCollection { Folder = this }.Src(Ctx, J, () => Children().Where(i => i["File"] != null).Select(i => Make<File>(Ctx, (JObject)i["File"]))));
        public FolderCollection Folders => Child(() => new FolderCollection { Folder = this }.Src(Ctx, J, () => Children().Where(i => i["Folder"] != null).Select(i => Make<Folder>(Ctx, (JObject)i["Folder"]))));

        private JObject Owner() => J == null ? null : SiteStore.Owner(J.Parent);

        private IEnumerable<JObject> Children()
        {
            var url = ServerRelativeUrl;
            var list = SiteStore.Current()?.ListOf(J);
            return SiteStore.Arr(list, "Items").Where(i => string.Equals((string)i["FieldValues"]["FileDirRef"], url, StringComparison.OrdinalIgnoreCase));
        }

        public void Update()
        {
            Ctx.Queue(store =>
            {
                var node = Must;
                ApplyPending(node);
                var list = store.ListOf(node);
                var item = node.Parent?.Parent as JObject;
                store.Record(ChangeType.Update, list == null ? "Web" : item?["FieldValues"] != null ? "Item" : "List", store.WebOf(node), list == null ? Guid.Empty : (Guid)list["Id"], item?["FieldValues"] != null ? (int)item["Id"] : 0);
            });
        }
    }

    public class FolderCollection : ClientObjectCollection<Folder>
    {
        internal Folder Folder;

        public Folder Add(string url)
        {
            var folder = new Folder().Bind<Folder>(Ctx, null);
            Ctx.Queue(store =>
            {
                var parentUrl = Folder?.ServerRelativeUrl;
                var full = url.StartsWith("/") || url.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? store.ServerRelative(url) : parentUrl + "/" + url.Trim('/');
                var existing = Sp.FolderNode(store, full);
                if (existing != null)
                {
                    folder.J = existing;
                    return;
                }
                var dir = full.Substring(0, full.LastIndexOf('/'));
                var list = store.AllLists().Where(l => full.StartsWith(SiteStore.ListRoot(l) + "/", StringComparison.OrdinalIgnoreCase)).OrderByDescending(l => SiteStore.ListRoot(l).Length).FirstOrDefault();
                if (list == null) throw new ServerException(string.Format("File Not Found. {0}", full));
                var item = SiteModel.NewItem(store, list, dir, FileSystemObjectType.Folder, full.Substring(dir.Length + 1));
                folder.J = (JObject)item["Folder"];
                store.Record(ChangeType.Add, "Item", store.WebOf(list), (Guid)list["Id"], (int)item["Id"]);
            });
            return folder;
        }
    }

    public class FileInformation
    {
        public Stream Stream { get; internal set; }
    }

    public class FileCreationInformation
    {
        public Stream ContentStream { get; set; }
        public string Url { get; set; }
        public bool Overwrite { get; set; }
    }

    public class FileCollection : ClientObjectCollection<File>
    {
        internal Folder Folder;

        public File Add(FileCreationInformation parameters)
        {
            var copy = new MemoryStream();
            parameters.ContentStream?.CopyTo(copy);
            var data = copy.ToArray();
            var file = new File().Bind<File>(Ctx, null);
            Ctx.Queue(store =>
            {
                var dir = Folder.ServerRelativeUrl;
                var url = parameters.Url.StartsWith("/") || parameters.Url.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? store.ServerRelative(parameters.Url) : dir + "/" + parameters.Url;
                var item = store.FindItemByUrl(url, out var list);
                if (list == null) throw new ServerException(string.Format("File Not Found. {0}", url));
                if (item != null && !parameters.Overwrite)
                {
                    throw new ServerException(string.Format("A file with the name {0} already exists. It was last modified by {1} on {2}.", url, Sp.CurrentUser(store)?["LoginName"], item["FieldValues"]["Modified"]));
                }
                if (item == null)
                {
                    item = SiteModel.NewItem(store, list, url.Substring(0, url.LastIndexOf('/')), FileSystemObjectType.File, url.Substring(url.LastIndexOf('/') + 1));
                    SiteStore.SetContent((JObject)item["File"], data);
                    store.Record(ChangeType.Add, "Item", store.WebOf(list), (Guid)list["Id"], (int)item["Id"]);
                }
                else
                {
                    SiteModel.WriteVersion(store, (JObject)item["File"], data);
                    store.Record(ChangeType.Update, "Item", store.WebOf(list), (Guid)list["Id"], (int)item["Id"]);
                }
                file.J = (JObject)item["File"];
            });
            return file;
        }
    }

    public class File : ClientObject
    {
        public string Title { get => G<string>(); set => S(value); }
        public string CheckInComment { get => G<string>(); set => S(value); }
        public string LinkingUrl { get => G<string>(); set => S(value); }
        public string LinkingUri { get => G<string>(); set => S(value); }
        public string ContentTag { get => G<string>(); set => S(value); }
        public bool IrmEnabled { get => G<bool>(); set => S(value); }
        public FileLevel Level { get => G<FileLevel>(); set => S(value); }
        public CustomizedPageStatus CustomizedPageStatus { get => G<CustomizedPageStatus>(); set => S(value); }
        public ListPageRenderType PageRenderType { get => G<ListPageRenderType>(); set => S(value); }
        public Guid UniqueId => G<Guid>();
        public string ServerRelativeUrl => (string)Item?["FieldValues"]?["FileRef"];
        public ResourcePath ServerRelativePath => ResourcePath.Of(ServerRelativeUrl);
        public string Name => ServerRelativeUrl?.Split('/').Last();
        public bool Exists => J != null;
        public long Length { get { lock (SiteStore.Sync) return SiteStore.Content(J).LongLength; } }
        public Guid ListId { get { lock (SiteStore.Sync) return (Guid?)SiteStore.Current()?.ListOf(J)?["Id"] ?? Guid.Empty; } }
        public Guid SiteId { get { lock (SiteStore.Sync) return SiteStore.Current()?.SiteId ?? Guid.Empty; } }
        public CheckOutType CheckOutType => G<CheckOutType>(CheckOutType.None);
        public string UIVersionLabel => G<string>("1.0");
        public int MajorVersion => int.Parse(UIVersionLabel.Split('.')[0]);
        public int MinorVersion => int.Parse(UIVersionLabel.Split('.')[1]);
        public int UIVersion => MajorVersion * 512 + MinorVersion;
        public string ETag => string.Format("\"{{{0}}},{1}\"", UniqueId.ToString().ToUpperInvariant(), UIVersion);
        public DateTime TimeCreated => G<DateTime>((DateTime?)Item?["FieldValues"]?["Created"] ?? DateTime.MinValue);
        public DateTime TimeLastModified => G<DateTime>((DateTime?)Item?["FieldValues"]?["Modified"] ?? TimeCreated);
        public ListItem ListItemAllFields => Child(() => new ListItem().Bind<ListItem>(Ctx, () => Item, null));
        public FileVersionCollection Versions => Child(() => new FileVersionCollection().Src(Ctx, J, () => SiteStore.Arr(J, "Versions").Select(v => Make<FileVersion>(Ctx, v))));

        private JObject Item { get { lock (SiteStore.Sync) return J?.Parent?.Parent as JObject; } }

        public static FileInformation OpenBinaryDirect(ClientContext context, string serverRelativeUrl)
        {
            lock (SiteStore.Sync)
            {
                var store = context.Store() ?? throw new WebException("The remote server returned an error: (404) Not Found.");
                context.CheckSignIn(store);
                var url = store.ServerRelative(serverRelativeUrl);
                var holder = (JObject)store.FindItemByUrl(url, out _)?["File"] ?? SiteModel.AttachmentNode(store, url);
                if (holder == null || holder["Content"] == null && holder["Text"] == null) throw new WebException("The remote server returned an error: (404) Not Found.");
                return new FileInformation { Stream = new MemoryStream(SiteStore.Content(holder)) };
            }
        }

        public void CheckOut()
        {
            Ctx.Queue(store =>
            {
                var node = Must;
                if ((int?)node["CheckOutType"] == (int)CheckOutType.Online) return;
                node["CheckOutType"] = (int)CheckOutType.Online;
                SiteModel.PushVersion(store, node);
                node["CheckedOutFrom"] = node["UIVersionLabel"] ?? "1.0";
                Record(store, node, ChangeType.Update);
            });
        }

        public void CheckIn(string comment, CheckinType checkInType)
        {
            Ctx.Queue(store =>
            {
                var node = Must;
                SiteModel.CheckIn(store, node, comment, checkInType);
                Record(store, node, ChangeType.Update);
            });
        }

        public ClientResult<long> StartUpload(Guid uploadId, Stream stream) => Upload(uploadId, stream, true, false);
        /// <summary>
        /// This stub ignores fileOffset in ContinueUpload and FinishUpload and appends each chunk
        /// to the session in call order. In CSOM, fileOffset gives the position in the file where
        /// the chunk starts.
        /// </summary>
        public ClientResult<long> ContinueUpload(Guid uploadId, long fileOffset, Stream stream) => Upload(uploadId, stream, false, false);

        public File FinishUpload(Guid uploadId, long fileOffset, Stream stream)
        {
            Upload(uploadId, stream, false, true);
            return this;
        }

        private ClientResult<long> Upload(Guid uploadId, Stream stream, bool start, bool finish)
        {
            var data = new MemoryStream();
            stream.CopyTo(data);
            var result = new ClientResult<long>();
            Ctx.Queue(store =>
            {
                var node = Must;
                if (start) store.Uploads[uploadId] = new MemoryStream();
                if (!store.Uploads.TryGetValue(uploadId, out var session)) throw new ServerException("The upload session was not found.");
                data.Position = 0;
                data.CopyTo(session);
                result.Value = session.Length;
                if (finish)
                {
                    store.Uploads.Remove(uploadId);
                    SiteStore.SetContent(node, session.ToArray());
                    Record(store, node, ChangeType.Update);
                }
            });
            return result;
        }

        private static void Record(SiteStore store, JObject node, ChangeType type)
        {
            var item = (JObject)node.Parent.Parent;
            var list = store.ListOf(item);
            ((JObject)item["FieldValues"])["Modified"] = DateTime.UtcNow;
            store.Record(type, "Item", store.WebOf(list), (Guid)list["Id"], (int)item["Id"]);
        }
    }

    public class FileVersion : ClientObject
    {
        public string VersionLabel => G<string>();
        public int ID => int.Parse(VersionLabel.Split('.')[0]) * 512 + int.Parse(VersionLabel.Split('.')[1]);
        public string CheckInComment => G<string>(string.Empty);
        public DateTime Created => G<DateTime>();
        public bool IsCurrentVersion => false;
        public int Size => (int)Length;
        public long Length { get { lock (SiteStore.Sync) return SiteStore.Content(J).LongLength; } }
        public string Url { get { lock (SiteStore.Sync) return SiteModel.VersionUrl(J, ID); } }
        public User CreatedBy => Child(() => new User().Bind<User>(Ctx, () => { var id = (int?)J?["CreatedById"]; return id == null ? Sp.CurrentUser(SiteStore.Current()) : Sp.UserById(J.Root as JObject, id.Value); }, null));

        public ClientResult<Stream> OpenBinaryStream()
        {
            var result = new ClientResult<Stream>();
            Ctx.Queue(store => result.Value = Must["Content"] == null && Must["Text"] == null ? throw new ServerException("File Not Found.") : new MemoryStream(SiteStore.Content(Must)));
            return result;
        }
    }

    public class FileVersionCollection : ClientObjectCollection<FileVersion>
    {
    }

    public class Attachment : ClientObject
    {
        public string FileName => G<string>();
        public string ServerRelativeUrl { get { lock (SiteStore.Sync) return SiteModel.AttachmentUrl(J); } }
        public ResourcePath FileNameAsPath => ResourcePath.Of(FileName);
        public ResourcePath ServerRelativePath => ResourcePath.Of(ServerRelativeUrl);
    }

    public class AttachmentCollection : ClientObjectCollection<Attachment>
    {
        internal ListItem Item;

        public Attachment Add(AttachmentCreationInformation attachmentCreationInfo)
        {
            var data = new MemoryStream();
            attachmentCreationInfo.ContentStream?.CopyTo(data);
            var added = new Attachment().Bind<Attachment>(Ctx, null);
            Ctx.Queue(store =>
            {
                var item = Item.Must;
                var attachments = SiteStore.EnsureArr(item, "Attachments");
                if (SiteStore.Arr(item, "Attachments").Any(a => string.Equals((string)a["FileName"], attachmentCreationInfo.FileName, StringComparison.OrdinalIgnoreCase)))
                {
                    throw new ServerException(string.Format("The specified name is already in use."));
                }
                var node = new JObject { ["FileName"] = attachmentCreationInfo.FileName };
                SiteStore.SetContent(node, data.ToArray());
                attachments.Add(node);
                added.J = node;
                SiteModel.AttachmentsChanged(store, item);
            });
            return added;
        }
    }

    public class AttachmentCreationInformation
    {
        public string FileName { get; set; }
        public Stream ContentStream { get; set; }
    }
}
