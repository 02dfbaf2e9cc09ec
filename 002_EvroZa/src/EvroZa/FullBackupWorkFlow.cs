/*
 * Backs up one SharePoint site collection in two phases: it builds a tree of the selected sites
 * and lists, enumerates the lists, and then downloads files. DoBackup first builds the full tree
 * and filters it by SelectedItems, then hands off to the base workflow. List collections are
 * queued on _listTaskManager, and each list item is passed to ArcListItemService together with
 * _downloadTaskManager. Once the list phase signals its event, UpdateDB fixes parent keys and the
 * download phase starts. Static counters, updated with Interlocked, track list success, list
 * failure and file totals across the worker threads, and every stage reports its start, end or
 * failure to ProgressManager.
 */
using Pellara.Office365.Exchange.DbUtil;
using Pellara.Office365.Exchange.Util.Setting;
using Pellara.Office365.Log;
using Pellara.Office365.Util;
using EvroZa.Db;
using EvroZa.DbModel;
using EvroZa.Model;
using EvroZa.Network.Utils;
using EvroZa.Util;
using EvroZa.Util.Tree;
using Microsoft.SharePoint.Client;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using System.Threading;

namespace EvroZa
{
    public class FullBackupWorkFlow : BackupWorkFlow
    {
        /// <summary>
        /// Both events start unsignalled. DoBackup passes them to the task managers as finished
        /// handles and waits on them, then disposes them in its finally block, so an instance
        /// supports only one DoBackup call.
        /// </summary>
        private readonly AutoResetEvent _listTaskManagerFinishedEvent = new AutoResetEvent(false);
        private readonly AutoResetEvent _downloadTaskManagerFinishedEvent = new AutoResetEvent(false);
        /// <summary>
        /// The counters are static, so all instances and threads share them. Worker threads change
        /// them through Interlocked, and ProgressManager and IsAllListBackupFailed read them.
        /// </summary>
        public static int m_fileCount = 0;

        public static int m_BackupListTotalCount = 0;
        public static int m_BackupListSuccessCount = 0;
        public static int m_BackupListFailedCount = 0;

        /// <summary>
        /// The constructor resets the file, success and failure counters. The list total is not
        /// reset here; CreateBackupTree overwrites it from the filtered tree.
        /// </summary>
        public FullBackupWorkFlow(String userName, String password, string rootFolder) : base(userName, password)
        {
            RootFolder = rootFolder;
            m_fileCount = m_BackupListSuccessCount = m_BackupListFailedCount = 0;
            DbAccess = new Db.SharePointDbAccessForBackup();

            _listTaskManager = TaskManagerFactory.NewBackupSiteTaskManager(CloudConfig.Instance.SharepointListMaxThreadCount, "");
            _downloadTaskManager = TaskManagerFactory.NewDownloadTaskManager(CloudConfig.Instance.SharePointDownloadInitThreadCount, CloudConfig.Instance.SharePointDownloadMaxThreadCount, "");
        }

        protected ITaskManager _listTaskManager { get; set; }
        protected ITaskManager _downloadTaskManager { get; set; }
        protected SharePointTreeWithSelect SharePointTreeWithSelect { get; set; }

        public SelectedItemCollection SelectedItems { get; set; }

        public ISharePointDbAccessForBackup DbAccess { get; set; }
        public String RootFolder { get; set; }
        /// <summary>
        /// Returns true when every list failed or no list succeeded. For example, total 5, success
        /// 0, failed 2 gives true through the zero-success test; total 3, success 2, failed 1 gives
        /// false. With total 0 it is true, which matches the early return in DoBackup.
        /// </summary>
        public virtual bool IsAllListBackupFailed()
        {
            if (m_BackupListTotalCount == m_BackupListFailedCount || m_BackupListSuccessCount == 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// The services are bound to the given site, and the list item service also receives
        /// RootFolder, so InitService must run before any tree building or enumeration.
        /// </summary>
        protected virtual void InitService(UriEx site)
        {
            ArcWebService = ServiceFactory.NewArcWebService(site);
            ArcListService = ServiceFactory.NewArcListService(site);
            ArcListItemService = ServiceFactory.NewArcListItemService(site, RootFolder);
        }
        /// <summary>
        /// Hook for subclasses that runs after the tree is filtered and the list total is known,
        /// and before base.DoBackup starts the walk.
        /// </summary>
        protected virtual void AfterCreateTree(UriEx site)
        {

        }
        /// <summary>
        /// The order matters: services, then tree, then walk, then wait. If nothing is selected for
        /// backup, the method returns early, and the finally block still disposes the task managers
        /// and events.
        /// </summary>
        public override void DoBackup(UriEx site)
        {
            ProgressManager.Instance.SiteCollectionStart(site);
            try
            {
                InitService(site);
                CreateBackupTree(site);
                if(m_BackupListTotalCount == 0)
                {
                    LogFactory.LogInstance.WriteWarning(string.Format("!!!No list need to backup, so set backup job as failed!!!"));
                    return;
                }
                AfterCreateTree(site);
                base.DoBackup(site);
                // The list finished handle is set only after base.DoBackup has queued the list
                // tasks.
                _listTaskManager.SetFinishedWaitHandle(_listTaskManagerFinishedEvent);
                // The callback updates the database, arms the download finished handle, marks the
                // download phase and retunes the download thread count.
                ProgressManager.Instance.WaitJobFinished(_downloadTaskManagerFinishedEvent, _listTaskManagerFinishedEvent, () =>
                {
                    UpdateDB();
                    _downloadTaskManager.SetFinishedWaitHandle(_downloadTaskManagerFinishedEvent);
                    ProgressManager.Instance.FileDownloadPhaseStart();
                    _downloadTaskManager.ChangeThreadCount();
                });

                ProgressManager.Instance.SiteCollectionEnd(site, m_BackupListTotalCount, m_BackupListSuccessCount, m_BackupListFailedCount);

                // After the wait, the method writes out the context state, clears the SQLite
                // connection pools and forces a full garbage collection with finalizers before
                // returning.
                ContextManager.Instance.Output();
                SQLiteConnection.ClearAllPools();
                LogFactory.LogInstance.WriteDebug("Start Gc");
                GC.Collect();
                GC.WaitForPendingFinalizers();
                LogFactory.LogInstance.WriteDebug("End Gc");
            }
            catch (Exception ex)
            {
                // The failure is reported with the counters as they stood and then rethrown, so
                // the caller still sees the exception.
                ProgressManager.Instance.SiteCollectionFailed(site, m_BackupListTotalCount, m_BackupListSuccessCount, m_BackupListFailedCount, ex);
                throw;
            }
            finally
            {
                _listTaskManager.Dispose();
                _downloadTaskManager.Dispose();

                _listTaskManagerFinishedEvent.Dispose();
                _downloadTaskManagerFinishedEvent.Dispose();
            }

        }

        /// <summary>
        /// Runs in the callback between the list phase and the download phase, using the pooled
        /// web-level context, which the using block disposes.
        /// </summary>
        protected virtual void UpdateDB()
        {
            try
            {
                using (var dbContext = SharePointDbContextPool.Instance.GetDbContext(SharePointDbContextPool.ListIdForWeb))
                {
                    // The correlated subquery copies into parentwebpid the pid of the row whose id
                    // equals this row's parentwebid. A row whose parent is not in arcweb gets
                    // NULL.
                    String sql = "update arcweb set parentwebpid = (select t.pid from arcweb t where arcweb.parentwebid = t.id)";
                    dbContext.WebContext.Database.ExecuteSqlCommand(sql);

                    dbContext.SaveChanges(true);

                    // The getter hands UpdateIncrementPID every stored ArcListChanges row. The
                    // callback adds each new entry as an ArcListChangeToken, copying its name and
                    // increment value, and saves once for the batch.
                    TableInformationForSqlite.UpdateIncrementPID(
                        getDbAccessFunc: () => dbContext.WebContext.ArcListChanges.Select(m => m).ToList(),
                        addItems: (newItems, updateItems) =>
                            {
                                foreach (var newItem in newItems)
                                {
                                    var dbItem = new ArcListChangeToken
                                    {
                                        DbName = newItem.DbName,
                                        DbIncrementStringValue = newItem.DbIncrementStringValue,
                                    };

                                    dbContext.WebContext.ArcListChanges.Add(dbItem);
                                }

                                dbContext.WebContext.SaveChanges();
                            });
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Builds the complete tree with a separate CreateBackupTreeWorkFlow, then narrows it to
        /// the selection. SelectedItems must be set before this runs.
        /// </summary>
        protected void CreateBackupTree(UriEx uri)
        {
            ProgressManager.Instance.SiteCollectionBuildTreeStart(uri);
            var createBackupTreeWorkFlow = new CreateBackupTreeWorkFlow(uri, UserName, Password);
            createBackupTreeWorkFlow.DoBackup(uri);

            var tree = createBackupTreeWorkFlow.SharePointTree;
            ProgressManager.Instance.SiteCollectionBuildTreeEnd(uri, tree.Count);

            // An empty selection is turned into a selection of the root web, so a backup with
            // nothing chosen covers the whole site collection.
            if (SelectedItems.Count() == 0)
            {
                SelectedItems.Items.Add(new SelectedItem { Id = createBackupTreeWorkFlow.RootWeb.Id, Title = createBackupTreeWorkFlow.RootWeb.Title });
            }

            //根据已选择的Site更新树
            ProgressManager.Instance.SiteCollectionFilterTreeStart(uri, SelectedItems.Count());
            // The root is DirectSelect only when it is itself selected. Otherwise it is kept as
            // ItsChildSelected, so the walk can reach the selected descendants through it.
            var selectType = SelectedItems.IsSelected(createBackupTreeWorkFlow.RootWeb) ? SelectType.DirectSelect : SelectType.ItsChildSelected;
            SharePointTreeWithSelect = new SharePointTreeWithSelect(new Pellara.Office365.Exchange.Util.TreeNode<ClientObjectWithSelect, Guid>
            { Data = new ClientObjectWithSelect { ClientObject = createBackupTreeWorkFlow.RootWeb, SelectType = selectType }, Key = createBackupTreeWorkFlow.RootWeb.Id });
            SharePointTreeWithSelect.BuildTree(tree, SelectedItems);
            ProgressManager.Instance.SiteCollectionFilterTreeEnd(uri, SharePointTreeWithSelect.Count);

            ProgressManager.Instance.SiteCollectionSetListTotalCount(uri, SharePointTreeWithSelect.ListCount);
            // This list count becomes the denominator that IsAllListBackupFailed and the progress
            // reports compare the success and failure counters against.
            m_BackupListTotalCount = SharePointTreeWithSelect.ListCount;
            ProgressManager.Instance.SiteCollectionSetSiteTotalCount(uri, SharePointTreeWithSelect.WebCount);
        }

        /// <summary>
        /// Hook that can skip the base backup of one site by returning false. The after hook and
        /// SiteEnd still run in that case.
        /// </summary>
        protected virtual bool DoBackupForEachSiteBefore(UriEx site, bool isRootSite, IArcWeb parentWeb, SelectType selectType = SelectType.None)
        {
            return true;
        }

        protected virtual void DoBackupForEachSiteAfter(UriEx site, bool isRootSite, IArcWeb parentWeb, IArcWeb currentWeb, SelectType selectType = SelectType.None)
        {
        }
        /// <summary>
        /// A failure in one site is recorded in the database and reported but not rethrown, so it
        /// does not propagate to the caller of DoBackupForEachSite.
        /// </summary>
        protected override void DoBackupForEachSite(UriEx site, bool isRootSite, IArcWeb parentWeb, ref IArcWeb currentWeb, SelectType selectType = SelectType.None)
        {
            ProgressManager.Instance.SiteStart(site, parentWeb);
            try
            {
                if (DoBackupForEachSiteBefore(site, isRootSite, parentWeb, selectType))
                {
                    base.DoBackupForEachSite(site, isRootSite, parentWeb, ref currentWeb, selectType);
                }
                DoBackupForEachSiteAfter(site, isRootSite, parentWeb, currentWeb, selectType);
                ProgressManager.Instance.SiteEnd(site, parentWeb, currentWeb);
            }
            catch (Exception ex)
            {
                DbAccess.SaveOrUpdateSiteFailed(site, currentWeb);
                ProgressManager.Instance.SiteFailed(site, parentWeb, currentWeb, ex);
            }
        }

        /// <summary>
        /// Like the other loader and processor overrides below, this reports start and end around
        /// the base call, and on failure reports it and rethrows.
        /// </summary>
        protected override IArcWeb LoadWeb(UriEx webUrl, IArcWeb parentWeb, SelectType selectType)
        {
            ProgressManager.Instance.SiteLoadStart(webUrl);
            try
            {
                var properties = base.LoadWeb(webUrl, parentWeb, selectType);
                ProgressManager.Instance.SiteLoadEnd(webUrl, properties);
                return properties;
            }
            catch (Exception ex)
            {
                ProgressManager.Instance.SiteLoadFailed(webUrl, null, ex);
                throw;
            }
        }
        protected override void DoForWebAfterLoad(IArcWeb web, bool isRootWeb, SelectType selectType)
        {
            ProgressManager.Instance.SiteDoStart(web, isRootWeb, selectType);
            try
            {
                base.DoForWebAfterLoad(web, isRootWeb, selectType);
                ProgressManager.Instance.SiteDoEnd(web, isRootWeb, selectType);
            }
            catch (Exception ex)
            {
                ProgressManager.Instance.SiteDoFailed(web, isRootWeb, selectType, ex);
                throw;
            }
        }

        protected override IEnumerable<IArcWeb> LoadSubWebs(UriEx url, IArcWeb parentWeb, SelectType selectType)
        {
            ProgressManager.Instance.SiteLoadSubWebsStart(url, parentWeb, selectType);
            try
            {
                var subWebs = base.LoadSubWebs(url, parentWeb, selectType);
                ProgressManager.Instance.SiteLoadSubWebsEnd(url, parentWeb, selectType, subWebs);
                return subWebs;
            }
            catch (Exception ex)
            {
                ProgressManager.Instance.SiteLoadSubWebsFailed(url, parentWeb, selectType, null, ex);
                throw;
            }
        }

        protected override IEnumerable<IArcList> LoadLists(UriEx url, IArcWeb parentWeb, SelectType selectType)
        {
            ProgressManager.Instance.SiteLoadSubListsStart(url, parentWeb, selectType);
            try
            {
                var lists = base.LoadLists(url, parentWeb, selectType);
                ProgressManager.Instance.SiteLoadSubListsEnd(url, parentWeb, selectType, lists);
                return lists;
            }
            catch (Exception ex)
            {
                ProgressManager.Instance.SiteLoadSubListsFailed(url, parentWeb, selectType, null, ex);
                throw;
            }
        }


        /// <summary>
        /// Hook that can skip one list by returning false. A skipped list is counted as neither
        /// success nor failure.
        /// </summary>
        protected virtual bool BeforeEnumList(IArcWeb web, SelectType parentWebSelectType, IArcList list)
        {
            return true;
        }

        /// <summary>
        /// After enumeration, the list's item folder ids are updated through DbAccess.
        /// </summary>
        protected override void AfterEnumList(IArcWeb web, SelectType parentWebSelectType, IArcList list)
        {
            DbAccess.UpdateListItemFolderId(list);
        }
        /// <summary>
        /// Any exception from the hook or the base enumeration marks the list as failed: it is
        /// reported, the shared failure counter is incremented and the failure is stored. It is
        /// then swallowed so the list task ends normally.
        /// </summary>
        protected override void EnumList(IArcWeb web, SelectType parentWebSelectType, IArcList list)
        {
            try
            {
                if (BeforeEnumList(web, parentWebSelectType, list))
                {
                    base.EnumList(web, parentWebSelectType, list);
                }
            }
            catch (Exception e)
            {
                ProgressManager.Instance.ListEnumFailed(web, list, e);
                Interlocked.Increment(ref m_BackupListFailedCount);

                DbAccess.SaveOrUpdateListFailed(web, list);
            }
        }

        /// <summary>
        /// If the base call throws, ListEnumEnd is not reported and the success counter is not
        /// incremented.
        /// </summary>
        protected override void EnumListAfterFilter(IArcWeb web, SelectType parentWebSelectType, IArcList list, SelectType listSelectType)
        {
            ProgressManager.Instance.ListEnumStart(web, list);
            base.EnumListAfterFilter(web, parentWebSelectType, list, listSelectType);
            ProgressManager.Instance.ListEnumEnd(web, list);
            // 只有遍历成功的才算成功
            Interlocked.Increment(ref m_BackupListSuccessCount);
          }

        protected override void EnumerableWebSubLists(IArcWeb web, SelectType parentWebSelectType)
        {
            ProgressManager.Instance.WebListsStart(web);
            try
            {
                base.EnumerableWebSubLists(web, parentWebSelectType);
                ProgressManager.Instance.WebListsEnd(web);
            }
            catch (Exception ex)
            {
                ProgressManager.Instance.WebListsFailed(web, ex);
                throw;
            }
        }
        protected override void DoForList(IArcWeb parentWeb, SelectType webSelectType, IArcList list, SelectType listSelectType)
        {
            ProgressManager.Instance.ListDoStart(parentWeb, list);
            try
            {
                base.DoForList(parentWeb, webSelectType, list, listSelectType);
                ProgressManager.Instance.ListDoEnd(parentWeb, list);
            }
            catch (Exception ex)
            {
                ProgressManager.Instance.ListDoFailed(parentWeb, list, ex);
                throw;
            }
        }

        /// <summary>
        /// File counts are added only after the base call succeeds and its end has been reported.
        /// </summary>
        protected override IEnumerable<IArcListItem> DoForListItemCollection(IEnumerable<IArcListItem> allListItems, IArcWeb parentWeb, IArcList parentList, SelectType parentListSelectType, int startIndex, int count)
        {
            ProgressManager.Instance.ListItemCollectionDoStart(allListItems, parentWeb, parentList, parentListSelectType, startIndex, count);
            try
            {
                var data = base.DoForListItemCollection(allListItems, parentWeb, parentList, parentListSelectType, startIndex, count);
                ProgressManager.Instance.ListItemCollectionDoEnd(allListItems, parentWeb, parentList);
                SetFileCounts(parentList, allListItems);
                return data;
            }
            catch (Exception ex)
            {
                ProgressManager.Instance.ListItemCollectionDoFailed(allListItems, parentWeb, parentList, ex);
                throw;
            }
        }
        /// <summary>
        /// Counts the files an item collection will produce and adds them to the shared total with
        /// a single Interlocked.Add. Items are expected to be ClientObjectBase&lt;ListItem&gt; so
        /// their client objects can be read. In a document list, an item with 2 attachments and a
        /// file with 3 versions adds 2 + 3 + 1 = 6, the extra one being the current file.
        /// </summary>
        private void SetFileCounts(IArcList parentList, IEnumerable<IArcListItem> allListItems)
        {
            int fileCount = 0;
            foreach (var item in allListItems)
            {
                if (item.HasAttachments)
                {
                    var commonItem = (item as Network.Model.ClientObjectBase<ListItem>).ClientObject;
                    fileCount = fileCount + commonItem.AttachmentFiles.Count;
                }
                if (parentList.IsDocument() && item.HasFile)
                {
                    var commonItem = (item as Network.Model.ClientObjectBase<ListItem>).ClientObject;
                    fileCount = fileCount + commonItem.File.Versions.Count + 1;
                }
            }

            Interlocked.Add(ref m_fileCount, fileCount);
        }

        protected override IEnumerable<IArcListItem> LoadListItems(IArcWeb parentWeb, IArcList parentList, UriEx siteUrl, SelectType parentListSelectType)
        {
            ProgressManager.Instance.ListItemsLoadStart(parentWeb, parentList);
            try
            {
                var data = base.LoadListItems(parentWeb, parentList, siteUrl, parentListSelectType);
                ProgressManager.Instance.ListItemsLoadEnd(parentWeb, parentList, data);

                // The total sent here is the running value of m_fileCount, which includes only
                // collections already counted, so the reported download total grows as lists are
                // processed.
                ProgressManager.Instance.SetDownloadFileTotalCount(m_fileCount);

                return data;
            }
            catch (Exception ex)
            {
                ProgressManager.Instance.ListItemsLoadFailed(parentWeb, parentList, null, ex);
                throw;
            }
        }
        /// <summary>
        /// The base method is not called here: the item goes to ArcListItemService with
        /// _downloadTaskManager, so downloads are queued there. A failing item is stored and
        /// reported but not rethrown, so the rest of the list continues.
        /// </summary>
        protected override void DoForListItem(IArcWeb parentWeb, IArcList parentList, IArcListItem listItem,
            SelectType parentListSelectType)
        {
            ProgressManager.Instance.ListItemDoStart(parentWeb, parentList, listItem, parentListSelectType);
            try
            {
                ArcListItemService.DoForListItem(parentWeb, parentList, listItem, parentListSelectType,
                    _downloadTaskManager);
                ProgressManager.Instance.ListItemDoEnd(parentWeb, parentList, listItem);
            }
            catch (Exception ex)
            {
                DbAccess.SaveOrUpdateListItemFailed(parentWeb, parentList, listItem);
                ProgressManager.Instance.ListItemDoFailed(parentWeb, parentList, listItem, ex);
            }
        }

        /// <summary>
        /// All select types come from the filtered tree built in CreateBackupTree, so these getters
        /// must not be called before it runs.
        /// </summary>
        protected override SelectType GetWebSelectType(IArcWeb web)
        {
            return SharePointTreeWithSelect.GetSelectType(web);
        }

        protected override SelectType GetListSelectType(IArcWeb parentWeb, SelectType parentWebSelectType, IArcList list)
        {
            return SharePointTreeWithSelect.GetSelectType(list);
        }

        /// <summary>
        /// Items have no select type of their own and take their parent list's type from the tree.
        /// </summary>
        protected override SelectType GetListItemSelectType(IArcWeb parentWeb, IArcList parentList, IArcListItem allListItems)
        {
            return SharePointTreeWithSelect.GetSelectType(parentList);
        }


        /// <summary>
        /// A web whose URL does not contain the root site URL is skipped without a report. Webs
        /// that are UnSelect or None are reported as unselected and skipped.
        /// </summary>
        protected override bool IsWebInvalidBySelectType(IArcWeb web, SelectType selectType)
        {
            if (web.Url.IndexOf(_rootSiteUrl) < 0)
            {
                return true;
            }
            if (selectType == SelectType.UnSelect || selectType == SelectType.None)
            {
                ProgressManager.Instance.WebUnSelect(web, selectType);
                return true;
            }
            return false;
        }
        /// <summary>
        /// A list is skipped when either it or its web is UnSelect or None, and also when its base
        /// template is not supported; that second case is only logged at info level.
        /// </summary>
        protected override bool IsListInvalidBySelectType(IArcWeb parentWeb, SelectType webSelectType, IArcList list, SelectType listSelectType)
        {
            if (listSelectType == SelectType.UnSelect || listSelectType == SelectType.None || webSelectType == SelectType.UnSelect || webSelectType == SelectType.None)
            {
                ProgressManager.Instance.ListUnSelect(parentWeb, webSelectType, list, listSelectType);
                return true;
            }

            if (!list.BaseTemplate.IsSupport())
            {
                LogFactory.LogInstance.WriteInfo(string.Format("List [{0}][{1}]'s type [{2}] not support.", list.Title, list.Id, list.BaseTemplate));
                return true;
            }

            return false;
        }
        /// <summary>
        /// List collections are queued as one batch on _listTaskManager and the method returns at
        /// once, so lists are processed on its threads and DoBackup waits on the list finished
        /// event. Every other type goes through the base loop.
        /// </summary>
        protected override void ForEachItems<T>(IEnumerable<T> collections, Action<T, int> doForItem, string descriptionFormat, params object[] args)
        {
            if (typeof(IArcList).IsAssignableFrom(typeof(T)))
            {
                _listTaskManager.InsertBatchTask(collections, TaskType.List, doForItem, descriptionFormat,
                    args);
                return;
            }

            base.ForEachItems(collections, doForItem, descriptionFormat, args);
        }

        /// <summary>
        /// Unlike IsWebInvalidBySelectType, only UnSelect makes a web invalid here; a web whose
        /// type is None is still accepted.
        /// </summary>
        protected override bool IsWebInvalid(IArcWeb web)
        {
            if (web.Url.IndexOf(_rootSiteUrl) < 0)
            {
                return true;
            }

            if (SharePointTreeWithSelect.GetSelectType(web) == SelectType.UnSelect)
            {
                return true;
            }

            return false;
        }


    }
}
