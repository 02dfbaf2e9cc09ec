/*
 * Backs up SharePoint list items. Each item is turned into database models for the item, its file,
 * its file versions and its attachments, and these are written through the backup database access.
 * The item's folder, attachments and file content go through a separate file service.
 * DoForListItemCollection sends a batch to SaveListItems. SaveListItems converts each item with
 * GetListItemEx and ConvertCSOMToArc, collects the results in dictionaries keyed by item Id, then
 * saves settings, files and attachments in that order. DoForListItem handles one item: it calls
 * the overridable SaveListItem, passes the task manager to the file service, then saves the
 * folder, attachments and file, and callbacks mark the item failed when a save fails. If any part
 * of a batch fails, every item in it is marked failed and the whole batch is returned.
 */
using Pellara.Office365.Log;
using Pellara.Office365.Util;
using EvroZa.Db;
using EvroZa.DbModel;
using EvroZa.Ex;
using EvroZa.Model;
using EvroZa.Network;
using EvroZa.Network.Model;
using EvroZa.Network.Utils;
using EvroZa.Service;
using EvroZa.Util;
using Microsoft.SharePoint.Client;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ArcModel = EvroZa.DbModel;

namespace EvroZa
{
    public class DefaultArcListItemServiceForBackup : IArcListItemServiceForBackup, IArcListItemService
    {
        public readonly UriEx RootUri;

        public readonly string RootFolder;

        /// <summary>
        /// Turns a client list item into its database model; GetListItemEx casts the result to
        /// ArcListItem.
        /// </summary>
        private IDataConvertToDb DataConvertToDb =new DataConvertToDb();

        public DefaultArcListItemServiceForBackup(UriEx rootUrl, string rootFolder)
        {
            this.RootFolder = rootFolder;
            this.RootUri = rootUrl;
            // Database access comes from a shared pool, and both the save callbacks and
            // SaveListItems write through it.
            this.DbAccess = SharePointDbContextPool.Instance.GetDbAccess();
            this.FileService = NetworkServiceFactory.NewArcListItemFileServiceForBackup(rootUrl,rootFolder);
        }

        public IArcListItemFileServiceForBackup FileService { get; private set; }

        public ISharePointDbAccessForBackup DbAccess { get; private set; }

        public virtual void DoForListItem(IArcWeb parentWeb, IArcList parentList, IArcListItem listItem, SelectType parentListSelectType, ITaskManager taskManager)
        {         
            // SaveListItem is empty here, so unless a subclass overrides it, only the file service
            // work below runs for the item.
            SaveListItem(parentWeb, parentList, listItem, parentListSelectType);
            // The task manager must be set before the Save calls below, which run on the file
            // service.
            FileService.TaskManager = taskManager;
            FileService.SaveListItemAsFolder(parentWeb, parentList, listItem, parentListSelectType);
         
            if(listItem.HasAttachments)
            {
                // If saving the attachments fails, this callback marks the whole item as failed in
                // the database.
                FileService.SaveListItemAsAttachment(parentWeb, parentList, listItem, parentListSelectType,()=>
                {
                    DbAccess.SaveOrUpdateListItemFailed(parentWeb, parentList, listItem);
                });
            }

            // File content is saved only for items in a document list that actually carry a file.
            if (parentList.IsDocument()
                && listItem.HasFile)
            {
                // The first callback gets the saved versions and stores them against the item; the
                // second logs the file URL and version id, then marks the item failed.
                FileService.SaveListItemAsFile(parentWeb, parentList, listItem, parentListSelectType, (versionListItems) =>
                {
                    DbAccess.SaveArcVersionListItems(versionListItems, parentWeb, parentList, listItem);
                }, (fileGuid, versionId) =>
                {
                    LogFactory.LogInstance.WriteError($"SaveOrUpdateListItemFileFailed, fileRelativeUrl:{((IArcListItemEx)listItem).RelativeUrl}, versionId:{versionId}");
                    DbAccess.SaveOrUpdateListItemFailed(parentWeb, parentList, listItem);
                });
            }
        }

        public IEnumerable<IArcListItem> DoForListItemCollection(IEnumerable<IArcListItem> allListItems, IArcWeb parentWeb, IArcList parentList, SelectType parentListSelectType, int startIndex, int count)
        {
            LogFactory.LogInstance.WriteProg($"Save List item start");
            // Gets back an empty list when the batch saves, or the whole input when it fails.
            var failedItems = SaveListItems(allListItems, parentWeb, parentList, parentListSelectType);
            LogFactory.LogInstance.WriteProg($"Save List item end");

            return failedItems;
        }

        /// <summary>
        /// Empty method that DoForListItem calls first; subclasses may override it to save the
        /// single item.
        /// </summary>
        public virtual void SaveListItem(IArcWeb parentWeb, IArcList parentList, IArcListItem listItem, SelectType parentListSelectType)
        {
        }

        #region  Save

        /// <summary>
        /// Builds the database model for one item and, through out parameters, its file, its file
        /// versions keyed by version ID, and its attachments; each out value stays null when the
        /// item has no file or no attachments. Both branches expect the item to be an
        /// ArcListItemWithClientObject that wraps a CSOM ListItem with File and AttachmentFiles
        /// loaded.
        /// </summary>
        protected ArcModel.ArcListItem GetListItemEx(IArcListItem item, IArcList parentList, IArcWeb parentWeb,
            out List<ArcModel.ArcAttachment> arcAttachments, out ArcModel.ArcFile arcFile, out Dictionary<int, ArcModel.ArcFileVersion> fileVersions)
        {
            var arcListItem = DataConvertToDb.Convert(item) as ArcModel.ArcListItem;
            // Links the item row to its list through the list's PID.
            arcListItem.ParentListPId = parentList.PID;
            arcFile = null;
            arcAttachments = null;
            fileVersions = null;
            if (parentList.IsDocument() && item.HasFile)
            {
                var clientListItem = (item as ArcListItemWithClientObject).ClientObject as ListItem;
                arcFile = ConvertCSOMToArc(clientListItem.File, parentWeb, parentList, item) as ArcModel.ArcFile;
                // Versions are converted after the file because ConvertCSOMToArc copies the file's
                // UniqueId and PID into each version as FileId and FilePId.
                fileVersions = new Dictionary<int, ArcModel.ArcFileVersion>(clientListItem.File.Versions.Count);
                {
                    foreach (FileVersion fileVersion in clientListItem.File.Versions)
                    {
                        var version = ConvertCSOMToArc(fileVersion, parentWeb, parentList, item, arcFile) as ArcModel.ArcFileVersion;
                        // Two versions with the same ID make Add throw; SaveListItems catches that
                        // and fails the whole batch.
                        fileVersions.Add(version.ID, version);
                    }
                }
            }

            if(item.HasAttachments)
            {
                var clientListItem = (item as ArcListItemWithClientObject).ClientObject as ListItem;
                int i = 0;
                arcAttachments = new List<ArcModel.ArcAttachment>(clientListItem.AttachmentFiles.Count);
                foreach (Attachment attachment in clientListItem.AttachmentFiles)
                {
                    var arcAttachment = ConvertCSOMToArc(attachment, parentWeb, parentList, item) as ArcModel.ArcAttachment;
                    // OrderN records the attachment's position in AttachmentFiles, starting at 0,
                    // so the third attachment gets 2.
                    arcAttachment.OrderN = i++;
                    arcAttachments.Add(arcAttachment);
                }
            }

            return arcListItem;
        }

        /// <summary>
        /// Saves a batch of items in one pass and returns an empty list on success or the whole
        /// input on failure, so the caller can handle every item of a failed batch.
        /// </summary>
        public IEnumerable<IArcListItem> SaveListItems(IEnumerable<IArcListItem> allListItems, IArcWeb parentWeb, IArcList parentList, SelectType parentListSelectType)
        {
            try
            {
                // allListItems is enumerated here, in the loop, and again on save or failure; a
                // lazy sequence is evaluated anew each time.
                var arcListItems = new List<ArcModel.ArcListItem>(allListItems.Count());
                var fileOnlyDic = new Dictionary<int, ArcModel.ArcFile>();
                var fileVersionOnlyDic = new Dictionary<int, Dictionary<int, ArcModel.ArcFileVersion>>();
                var attachmentOnlyDic = new Dictionary<int, List<ArcModel.ArcAttachment>>();
                var ListItemIdToArc = new Dictionary<int, ArcModel.ArcListItem>();
                foreach (var arcListItem in allListItems)
                {
                    ArcModel.ArcFile arcFile;
                    Dictionary<int, ArcModel.ArcFileVersion> ArcFileVersions;
                    List<ArcModel.ArcAttachment> arcAttachments;
                    var arcListItemEx = GetListItemEx(arcListItem, parentList, parentWeb, out arcAttachments, out arcFile, out ArcFileVersions);
                    arcListItems.Add(arcListItemEx);
                    // Items are keyed by Id; two items with the same Id make Add throw and fail
                    // the batch.
                    ListItemIdToArc.Add(arcListItemEx.Id, arcListItemEx);
                    if (arcFile != null)
                    {
                        fileOnlyDic.Add(arcListItemEx.Id, arcFile);
                        // Versions are recorded only when the item has a file and at least one
                        // version was found.
                        if (ArcFileVersions != null
                            && ArcFileVersions.Count > 0)
                        {
                            fileVersionOnlyDic.Add(arcListItemEx.Id, ArcFileVersions);
                        }
                    }
                    // Only items with at least one attachment get an entry.
                    if(arcAttachments!=null
                        && arcAttachments.Count > 0)
                    {
                        attachmentOnlyDic.Add(arcListItem.Id, arcAttachments);
                    }
                }
                // Settings are saved first, then files with their versions, then attachments; each
                // call gets the Id-to-model map so its rows can be matched to their item.
                DbAccess.SaveArcListItemSettings(parentList, allListItems, arcListItems);
                DbAccess.SaveArcFiles(parentWeb, parentList, ListItemIdToArc, fileOnlyDic, fileVersionOnlyDic);
                DbAccess.SaveArcAttachments(parentList, ListItemIdToArc, attachmentOnlyDic);
                return new List<IArcListItem>(0);
            }
            catch (Exception e)
            {
                LogFactory.LogInstance.WriteWarning($"Save [{parentWeb.Url}]'s list [{parentList.Title}][{parentList.Id}]'s list items failed.");                 
                // Each item is marked failed here; if that also throws, the error is logged and
                // rethrown instead of returning the batch.
                try
                {
                    foreach (var listItem in allListItems)
                    {
                        DbAccess.SaveOrUpdateListItemFailed(parentWeb, parentList, listItem);
                    }
                }
                catch (Exception e1)
                {
                    LogFactory.LogInstance.WriteError($"Save [{parentWeb.Url}]'s list [{parentList.Title}][{parentList.Id}]'s failed list items failed.");
                    throw;
                }
                // Returning the full input tells the caller that every item in the batch failed.
                return allListItems;
            }
        }
        #region SP convert to Arc
        /// <summary>
        /// Maps a CSOM File, FileVersion or Attachment to its database model, and returns null for
        /// any other type. parents must hold the web, list and item at indexes 0 to 2, and for a
        /// FileVersion also the converted ArcFile at index 3.
        /// </summary>
        public object ConvertCSOMToArc(object obj, params object[] parents)
        {
            // With a local server set, PageRenderType is stored as 0, and the decoded
            // server-relative path, site id and decoded attachment paths are left unset.
            bool localServer = Pellara.Office365.Exchange.Util.Setting.CloudConfig.Instance.SharePointLocalServer;
            IArcWeb parentWeb = parents[0] as IArcWeb;
            IArcList parentList = parents[1] as IArcList;
            IArcListItem listItem = parents[2] as IArcListItem;
            if (obj is Microsoft.SharePoint.Client.File)
            {
                var csomFile = obj as Microsoft.SharePoint.Client.File;
                var arcFile = new ArcModel.ArcFile()
                {
                    ListItemId = listItem.Id,
                    ListPId = parentList.PID,
                    LinkingUrl = csomFile.LinkingUrl,
                    Level = (int)csomFile.Level,
                    Length = csomFile.Length,
                    IrmEnabled = csomFile.IrmEnabled,
                    Exists = csomFile.Exists,
                    ETag = csomFile.ETag,
                    ListId = parentList.Id,
                    CustomizedPageStatus = (int)csomFile.CustomizedPageStatus,
                    ContentTag = csomFile.ContentTag,
                    MajorVersion = csomFile.MajorVersion,
                    MinorVersion = csomFile.MinorVersion,
                    Name = csomFile.Name,
                    PageRenderType = localServer? 0: (int)csomFile.PageRenderType,
                    TimeCreated = csomFile.TimeCreated,
                    TimeLastModified = csomFile.TimeLastModified,
                    Title = csomFile.Title,
                    UIVersion = csomFile.UIVersion,
                    UIVersionLabel = csomFile.UIVersionLabel,
                    UniqueId = csomFile.UniqueId,
                    CheckOutType = (int)csomFile.CheckOutType,
                    CheckInComment = csomFile.CheckInComment
                };                
                if (!localServer)
                {
                    arcFile.DecodedServerRelativePath = csomFile.ServerRelativePath.DecodedUrl;
                    arcFile.SiteId = csomFile.SiteId;
                }
                return arcFile;
            }
            if (obj is Microsoft.SharePoint.Client.FileVersion)
            {
                var arcFile = parents[3] as ArcModel.ArcFile;
                var clientFileVersion = obj as Microsoft.SharePoint.Client.FileVersion;
                var fileVersion = new ArcModel.ArcFileVersion()
                {
                    ListId = parentList.Id,
                    ListItemId = listItem.Id,
                    ListPId = parentList.PID,
                    FileId = arcFile.UniqueId,
                    FilePId = arcFile.PID,
                    CheckInComment = clientFileVersion.CheckInComment,
                    Created = clientFileVersion.Created,                  
                    ID = clientFileVersion.ID,
                    IsCurrentVersion = clientFileVersion.IsCurrentVersion,
                    Length = clientFileVersion.Length,
                    Size = clientFileVersion.Size,
                    Url = clientFileVersion.Url,                    
                    VersionLabel = clientFileVersion.VersionLabel
                };

                // Reading CreatedBy can throw; the version is still returned without CreatedById,
                // and a warning is logged.
                try
                {
                    fileVersion.CreatedById = clientFileVersion.CreatedBy.Id;
                }
                catch (Exception e)
                {
                    LogFactory.LogInstance.WriteWarning($"cant set file [{arcFile.ServerRelativeUrl}] version [{clientFileVersion.VersionLabel}]'s create by. {e.Message}");
                }
                return fileVersion;
            }
            if(obj is Microsoft.SharePoint.Client.Attachment)
            {
                var attachment = obj as Microsoft.SharePoint.Client.Attachment;
                var arcAttachment = new ArcModel.ArcAttachment()
                {
                    FileName = attachment.FileName,
                    ListId = parentList.Id,
                    ListItemId = listItem.Id,
                    ListPId = parentList.PID,
                    ServerRelativeUrl = attachment.ServerRelativeUrl
                };
                if (!localServer)
                {
                    arcAttachment.FileNameAsPathDecodeUrl = attachment.FileNameAsPath.DecodedUrl;
                    arcAttachment.ServerRelativePathDecodeUrl = attachment.ServerRelativePath.DecodedUrl;
                }
                return arcAttachment;
            }
            // Callers cast the result with as, so a null here gives null models.
            return null;
        }
        #endregion
        #endregion 
    }

}
