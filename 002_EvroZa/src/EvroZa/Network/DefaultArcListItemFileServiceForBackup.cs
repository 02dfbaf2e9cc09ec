/*
 * Copies list item content from SharePoint into RootFolder by queuing download jobs on
 * TaskManager, which must be set before either save method queues work. For attachments, each
 * attachment gets one job. For a document, the item is first loaded synchronously, then one job is
 * queued per stored version and one for the current file, and the version descriptors are passed
 * to the caller's callback. Every job runs through the SharePointContextPool for RootUri against
 * the parent web's URL. A job that throws reports to ProgressManager and invokes the caller's
 * failure action instead of rethrowing.
 */
namespace EvroZa.Network
{
    using Pellara.Office365.SharePoint;
    using Pellara.Office365.Util;
    using EvroZa.Model;
    using EvroZa.Network.Model;
    using EvroZa.Service;
    using EvroZa.Util;
    using Microsoft.SharePoint.Client;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;

    class DefaultArcListItemFileServiceForBackup : IArcListItemFileServiceForBackup
    {
        /// <summary>
        /// Chooses which SharePointContextPool instance supplies contexts; each job resolves the
        /// pool again when it runs.
        /// </summary>
        public readonly UriEx RootUri;
        internal DefaultArcListItemFileServiceForBackup(UriEx rootUri, string rootFolder)
        {
            this.RootUri = rootUri;
            this.RootFolder = rootFolder;
        }

        public ITaskManager TaskManager { get; set; }

        /// <summary>
        /// Local destination folder handed to each download helper.
        /// </summary>
        public string RootFolder { get; set; }

        /// <summary>
        /// The item must be a ClientObjectBase&lt;ListItem&gt; whose AttachmentFiles are already
        /// loaded, because they are enumerated here with no load call; an item without attachments
        /// queues no job.
        /// </summary>
        public void SaveListItemAsAttachment(IArcWeb parentWeb, IArcList parentList, IArcListItem arcListItem, SelectType parentListSelectType, Action actionForFailed)
        {
            foreach (var attachment in ((ClientObjectBase<ListItem>)arcListItem).ClientObject.AttachmentFiles)
            {
                TaskManager.InsertTask(() =>
                {
                    try
                    {
                        SharePointContextPool.GetInstance(RootUri).ExecuteQuery(parentWeb.Url, context =>
                        {
                            Utils.File.FileUploadAndDownloadService.DownloadFile_Attachment(context, attachment, this.RootFolder);
                        }, "Save [{0}][{1}] List Item [{2}]'s Attachments [{3}]", parentWeb.Url, parentList.Title, arcListItem.Id, attachment.FileName);
                    }
                    catch (Exception ex)
                    {
                        // Reporting the exception and not rethrowing keeps one failed attachment
                        // from stopping the other queued jobs.
                        ProgressManager.Instance.FileDownloadFailed(attachment.FileName, ex);
                        actionForFailed();
                    }
                }, TaskType.DocumentDownloading, "Save [{0}][{1}] List Item [{2}]'s Attachments [{3}]", parentWeb.Url, parentList.Title, arcListItem.Id, attachment.FileName);
            }
        }
        public void SaveListItemAsFile(IArcWeb parentWeb, IArcList parentList, IArcListItem arcListItem, SelectType parentListSelectType, Action<IEnumerable<IArcVersionListItem>> saveVersionListItems, Action<Guid, int> actionForFailed)
        {
            ListItem listItem = null;
            ArcListItemWithClientObject arcListItemWithClientObject = arcListItem as ArcListItemWithClientObject;
            // This load runs before any job is queued because the version list and the file name
            // used in job descriptions come from it; if it throws, the exception reaches the
            // caller and nothing is queued.
            SharePointContextPool.GetInstance(RootUri).ExecuteQuery(parentWeb.Url, context =>
            {
                var list = context.Web.Lists.GetById(parentList.Id);
                listItem = list.GetItemById(arcListItem.Id);
                context.Load(listItem, LoadQueryExpression.expression_listItemForFileBaseInfo);
                context.ExecuteQuery();
            }, "Load item for Downloading [{0}][{1}] List Item [{2}]'s Files", parentWeb.Url, parentList.Title, arcListItem.Id);

            List<IArcVersionListItem> versionListItems = new List<IArcVersionListItem>(listItem.File.Versions.Count);
            foreach (var version in listItem.File.Versions)
            {
                // The descriptor is added whether or not its download later succeeds, so the
                // callback sees every version present at load time.
                versionListItems.Add(new ArcVersionListItemWithClientObject(listItem, version, arcListItem, listItem.File.UniqueId));
                TaskManager.InsertTask(() =>
                {
                    // Rather than reusing listItem, the job loads the item again through the
                    // context it runs in and finds the version by its VersionLabel; if no version
                    // with that label exists then, nothing is downloaded and no failure is
                    // reported.
                    ListItem listItemForVersion = null;
                    try
                    {
                        SharePointContextPool.GetInstance(RootUri).ExecuteQuery(parentWeb.Url, context =>
                        {
                            SharePointContextPool.ExecuteQuery(context, cxt =>
                            {
                                var list = cxt.Web.Lists.GetById(parentList.Id);
                                listItemForVersion = list.GetItemById(arcListItem.Id);
                                cxt.Load(listItemForVersion, LoadQueryExpression.expression_listItemForFile);
                                cxt.ExecuteQuery();
                            }, "Load item for Downloading [{0}][{1}] List Item [{2}]'s Files for versions", parentWeb.Url, parentList.Title, arcListItem.Id);
                            FileVersion fileVersion = listItemForVersion.File.Versions.Where(m => m.VersionLabel == version.VersionLabel).FirstOrDefault();
                            if (fileVersion != null)
                            {
                                Utils.File.FileUploadAndDownloadService.DownloadFile_OneVersion(context, fileVersion, listItemForVersion, this.RootFolder, parentList, parentWeb);
                            }
                        }, "Downloading [{0}][{1}] List Item [{2}]'s Files", parentWeb.Url, parentList.Title, arcListItem.Id);
                    }
                    catch (Exception ex)
                    {
                        ProgressManager.Instance.FileDownloadFailed(string.Format("[{0}],version:{1}", arcListItemWithClientObject.RelativeUrl, version.VersionLabel), ex);
                        // The failure action receives the file's UniqueId and the version ID; the
                        // latest-version job below passes -1 in place of a version ID.
                        actionForFailed(listItem.File.UniqueId, version.ID);
                    }
                }, TaskType.DocumentDownloading, "Download [{0}][{1}] List Item [{2}] file [{3}]'s version [{4}]", parentWeb.Url, parentList.Title, ((IArcListItemEx)arcListItem).RelativeUrl, listItem.File.Name, version.VersionLabel);
            }

            // The current file is queued after all version jobs, and this task reloads the item
            // the same way the version jobs do.
            TaskManager.InsertTask(() =>
                {
                    ListItem listItemForLatestVersion = null;
                    try
                    {
                        SharePointContextPool.GetInstance(RootUri).ExecuteQuery(parentWeb.Url, context =>
                        {
                            SharePointContextPool.ExecuteQuery(context, cxt =>
                            {
                                var list = cxt.Web.Lists.GetById(parentList.Id);
                                listItemForLatestVersion = list.GetItemById(arcListItem.Id);
                                cxt.Load(listItemForLatestVersion, LoadQueryExpression.expression_listItemForFile);
                                cxt.ExecuteQuery();
                            }, "Load item for Downloading [{0}][{1}] List Item [{2}]'s Files lastestVersion", parentWeb.Url, parentList.Title, arcListItem.Id);
                            Utils.File.FileUploadAndDownloadService.DownloadFile_LatestVersion(context, listItemForLatestVersion, this.RootFolder, parentList, parentWeb);
                        }, "Downloading [{0}][{1}] List Item [{2}]'s Files Latest version", parentWeb.Url, parentList.Title, arcListItem.Id);
                    }
                    catch (Exception ex)
                    {
                        ProgressManager.Instance.FileDownloadFailed(arcListItemWithClientObject.RelativeUrl, ex);
                        actionForFailed(listItem.File.UniqueId, -1);
                    }
                }, TaskType.DocumentDownloading, "Download [{0}][{1}] List Item [{2}] file [{3}]'s latest version", parentWeb.Url, parentList.Title, arcListItem.Id, listItem.File.Name);

            // Called once after every job is queued; this method does not itself wait for the
            // jobs.
            saveVersionListItems(versionListItems);
        }
        public void SaveListItemAsFolder(IArcWeb parentWeb, IArcList parentList, IArcListItem listItem, SelectType parentListSelectType)
        {
        }
        public void DeleteListItemAsAttachment(IArcWeb parentWeb, IArcList parentList, IArcListItem listItem, SelectType parentListSelectType, Action actionForFailed) { }
        public void DeleteListItemAsFile(IArcWeb parentWeb, IArcList parentList, IArcListItem listItem, SelectType parentListSelectType, Action<Guid, int> actionForFailed)
        {
        }
    }
}
