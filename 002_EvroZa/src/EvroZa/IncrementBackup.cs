/*
 * Runs an incremental SharePoint backup on top of the full backup workflow by reconciling the
 * stored database records with the freshly built site tree and with cached change sets. After the
 * tree is built, the incremental cache is filled from the site and tree, webs and lists are sorted
 * into backup, incremental and deleted sets, and webs, lists and items no longer wanted are
 * removed from the database. During enumeration, sites and lists the cache marks as deleted or
 * unchanged are skipped. The web service backs up again only the webs the cache flags and relinks
 * their stored PID afterwards. The IncrementCache singleton and the change singletons are the
 * state shared by all these steps, and the cache's change tokens are written back when the
 * database is updated.
 */
using Pellara.Office365.Exchange.Util;
using Pellara.Office365;
using Pellara.Office365.Log;
using EvroZa.Db;
using EvroZa.DbModel;
using EvroZa.Model;
using EvroZa.Util;
using EvroZa.Util.Tree;
using Pellara.Office365.Util;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.Taxonomy;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Security;
using Model = EvroZa.Model;
using File = System.IO.File;
using MsOnlineFile = Microsoft.SharePoint.Client.File;

namespace EvroZa
{
    /// <summary>
    /// Overrides hooks of the full workflow so each stage consults IncrementCache and the database
    /// before doing work.
    /// </summary>
    public class IncrementBackup : FullBackupWorkFlow
    {
        /// <summary>
        /// Database access for the incremental tables, used by every delete and query in this
        /// class.
        /// </summary>
        private DataAccessForIncrement DbAccessForIncrement = new DataAccessForIncrement();
        public IncrementBackup(string userName, string password, string rootFolder):base(userName, password, rootFolder)
        {
        }
        /// <summary>
        /// Swaps in the incremental web, list and item services, so later enumeration uses their
        /// skip and relink logic instead of the full-backup defaults.
        /// </summary>
        protected override void InitService(UriEx site)
        {
            ArcWebService = new ArcWebServiceForIncrement(site);
            ArcListService = new ArcListServiceForIncrement(site);
            ArcListItemService = new ArcListItemServiceForIncrement(site, RootFolder);
        }

        /// <summary>
        /// Runs once the tree exists: first the base step, then cache setup, then classification
        /// and deletion of stale database records. Deletions happen here, before any backup, so
        /// later enumeration starts from a pruned database.
        /// </summary>
        protected override void AfterCreateTree(UriEx site)
        {
            base.AfterCreateTree(site);
            // The cache must be initialised before the IsWebNeedDeal and IsListNeedDeal calls
            // below, which read from it.
            BeforeDoBackup(site);
            var webs = DbAccessForIncrement.QueryAllWebs();
            // URL and id lookups over the same stored webs, used later to turn a marked URL or a
            // cached deleted id back into its database row.
            var urlToWeb = CollectionUtil.Dic_ConvertToDictionary(webs, w => new UriEx(w.Url));
            var idToWeb = CollectionUtil.Dic_ConvertToDictionary(webs, w => w.Id);
            var lists = DbAccessForIncrement.QueryAllLists();
            var idToList = CollectionUtil.Dic_ConvertToDictionary(lists, l => l.Id);
            var webHashesInDb = CollectionUtil.Hash_ConvertToHash(webs, m => new UriEx(m.Url));
            var listHashesInDb = CollectionUtil.Hash_ConvertToHash(lists, m => m.Id);
            HashSet<UriEx> webHashesInTree = new HashSet<UriEx>();
            Dictionary<UriEx, IArcWeb> webDicForTree = new Dictionary<UriEx, IArcWeb>();
            Dictionary<Guid, IArcWeb> listDic2WebInTree = new Dictionary<Guid, IArcWeb>();
            // Walks the selected tree once, collecting web URLs and mapping each list id to the
            // web node directly above it; a repeated web URL or list id would make Dictionary.Add
            // throw.
            SharePointTreeWithSelect.DFS((TreeNode<ClientObjectWithSelect, Guid> node, int level) =>
            {
                if (node.Data.ClientObject is IArcWeb)
                {
                    webHashesInTree.Add(((IArcWeb)node.Data.ClientObject).Url);
                    webDicForTree.Add(((IArcWeb)node.Data.ClientObject).Url, (IArcWeb)node.Data.ClientObject);
                }
                else if (node.Data.ClientObject is IArcList)
                {
                    // The list's parent node is taken as its web; `as` yields null if that parent
                    // is not a web.
                    IArcWeb web = node.ParentNode.Data.ClientObject as IArcWeb;
                    listDic2WebInTree.Add(((IArcList)node.Data.ClientObject).Id, web);
                }
            });
            HashSet<UriEx> webMarkForBackUp = new HashSet<UriEx>();
            HashSet<UriEx> webMarkForIncBackUp = new HashSet<UriEx>();
            HashSet<UriEx> webMarkForDeleted = new HashSet<UriEx>();
            foreach(UriEx webInTree in webHashesInTree)
            {
                IArcWeb web = webDicForTree[webInTree];
                // A web found both in the tree and in the database goes to the backup set without
                // asking the cache.
                if (webHashesInDb.Contains(webInTree))
                {
                    webMarkForBackUp.Add(webInTree);
                }else 
                {
                    // A tree web missing from the database goes to the backup set only if the
                    // cache says it needs dealing; otherwise it is recorded as an incremental-plan
                    // web.
                    if (IncrementCache.Instance.IsWebNeedDeal(web.Id, web.Url, false, out ChangeReason reason))
                        webMarkForBackUp.Add(webInTree);
                    else
                        webMarkForIncBackUp.Add(webInTree);
                }
            }
            // Any stored web that landed in neither set is no longer in the selected tree, so it
            // is marked for deletion.
            foreach (UriEx webInDb in webHashesInDb)
            {
                if (webMarkForIncBackUp.Contains(webInDb) || webMarkForBackUp.Contains(webInDb))
                {
                    continue;
                }
                webMarkForDeleted.Add(webInDb);
            }
            // Passes the incremental and deleted web sets to the cache, which later answers
            // IsWebNeedDeleted from this state.
            IncrementCache.Instance.SetWebPlanChanged(webMarkForIncBackUp, webMarkForDeleted);

            // Lists are classified by id with the same three-way rule used for webs above.
            HashSet<Guid> listMarkForBackup = new HashSet<Guid>();
            HashSet<Guid> listMarkForIncBackup = new HashSet<Guid>();
            HashSet<Guid> listMarkForDeleted = new HashSet<Guid>();
            foreach (var pair in listDic2WebInTree)
            {
                if (listHashesInDb.Contains(pair.Key))
                {
                    listMarkForBackup.Add(pair.Key);
                }
                else
                {
                    if (IncrementCache.Instance.IsListNeedDeal(pair.Key, false, out ChangeReason reason))
                        listMarkForBackup.Add(pair.Key);
                    else
                        listMarkForIncBackup.Add(pair.Key);
                }
            }
                
            foreach (Guid listIdInDb in listHashesInDb)
            {
                if (listMarkForIncBackup.Contains(listIdInDb) || listMarkForBackup.Contains(listIdInDb))
                {
                    continue;
                }
                listMarkForDeleted.Add(listIdInDb);
            }
            IncrementCache.Instance.SetListPlanChanged(listMarkForIncBackup, listMarkForDeleted);
            // Deletions reported by the change caches; they are applied after the plan-based
            // deletions so duplicates can be detected.
            var deletedWebsInCache = WebChanges.Instance.GetDeletedItems();
            var deletedListsInCache = ListChanges.Instance.GetDeletedItems();
            var deletedItemsInCache = ItemChanges.Instance.GetDeletedItems();

            if (webMarkForDeleted.Count > 0)
            {
                LogFactory.LogInstance.WriteInfo("Start delete webs for plan changed.", "Total count [{0}]", webMarkForDeleted.Count);

                foreach (UriEx webUrl in webMarkForDeleted)
                {
                    // Each marked URL came from the same stored webs as urlToWeb, so this lookup
                    // finds its row.
                    var webInDb = urlToWeb[webUrl];
                    DeleteWeb(webInDb);
                }
                
            }

            if (deletedWebsInCache.Count() > 0)
            {
                foreach(var webId in deletedWebsInCache)
                {
                    // Deletes only webs still known in the database and not already removed by the
                    // plan pass, so no web is deleted twice; the rest are logged as skipped.
                    if (idToWeb.TryGetValue(webId, out ArcWeb web) && !webMarkForDeleted.Contains(web.Url))
                    {
                        DeleteWeb(web);
                    }
                    else
                    {
                        LogFactory.LogInstance.WriteInfo("[Inc][Change][Skip] delete web for changed.", "[{0}]", webId);
                    }
                }
            }


            if (listMarkForDeleted.Count > 0)
            {
                LogFactory.LogInstance.WriteInfo("Start delete lists for plan changed.", "Total count [{0}]", listMarkForDeleted.Count);
                foreach (Guid listId in listMarkForDeleted)
                {
                    var listInDb = idToList[listId];
                    DeleteList(listInDb);
                }

            }

            if (deletedListsInCache.Count() > 0)
            {
                foreach (var listId in deletedListsInCache)
                {
                    // Same guard as for webs: unknown lists and lists already deleted by the plan
                    // pass are skipped.
                    if (!listMarkForDeleted.Contains(listId) && idToList.TryGetValue(listId, out ArcList list))
                    {
                        DeleteList(list);
                    }
                    else
                    {
                        LogFactory.LogInstance.WriteInfo("[Inc][Change][Skip] delete list for changed.", "[{0}]", listId);
                    }
                }
            }

            if (deletedItemsInCache.Count > 0)
            {
                foreach (var pair in deletedItemsInCache)
                {
                    // Each entry maps a list id to its deleted-item changes; lists gone entirely
                    // or unknown in the database are skipped.
                    if (!listMarkForDeleted.Contains(pair.Key) && idToList.TryGetValue(pair.Key, out ArcList list))
                    {
                        var itemsInDbList = DbAccessForIncrement.QueryListItems(list.Id);
                        var itemsIdToItems = CollectionUtil.Dic_ConvertToDictionary(itemsInDbList, m => m.Id);
                        // Groups stored items by their parent folder id so a deleted folder's
                        // contents can be found without scanning the list again.
                        var folderIdToItems = new Dictionary<int, List<ArcListItem>>();
                        foreach(var item in itemsInDbList){
                            int folderId = item.FolderPId;
                            if (!folderIdToItems.TryGetValue(folderId, out List<ArcListItem> childItems))
                            {
                                childItems = new List<ArcListItem>();
                                folderIdToItems.Add(folderId, childItems);
                            }
                            childItems.Add(item);
                        }
                        HashSet<int> itemsNeedDelete = new HashSet<int>();
                        // Collects each deleted item's key plus, if it was a folder, everything
                        // stored beneath it; the set keeps an item reached by both paths only
                        // once.
                        foreach (var itemInfo in pair.Value)
                        {
                            ChangeItem item = itemInfo.Value.Change as ChangeItem;
                            var subItems = GetSubListItems(item.ItemId, itemsIdToItems, folderIdToItems);
                            if (!itemsNeedDelete.Contains(itemInfo.Key))
                            {
                                itemsNeedDelete.Add(itemInfo.Key);
                            }
                            foreach (var tempSubItem in subItems)
                            {
                                if (!itemsNeedDelete.Contains(tempSubItem.Id))
                                    itemsNeedDelete.Add(tempSubItem.Id);
                            }
                        }
                        foreach(var itemId in itemsNeedDelete)
                        {
                            DeleteItem(list, itemId);
                        }
                    }
                }
            }

        }

        /// <summary>
        /// Recursively gathers every stored descendant of a folder item, returning an empty list
        /// when the id is unknown, not a folder, or has no children. Example: folder 5 holds 7 (a
        /// folder) and 8, and folder 7 holds 9; the call adds [7, 8], recurses into 7 to add 9 and
        /// into 8 to add nothing, giving [7, 8, 9].
        /// </summary>
        List<ArcListItem> GetSubListItems(int itemId, Dictionary<int, ArcListItem> listItemId2ListItems, Dictionary<int, List<ArcListItem>> folderId2Childs)
        {
            List<ArcListItem> lstResult = new List<ArcListItem>();
            if (listItemId2ListItems.TryGetValue(itemId, out ArcListItem item) 
                && item.FileSystemObjectType == (int)Microsoft.SharePoint.Client.FileSystemObjectType.Folder 
                && folderId2Childs.TryGetValue(itemId,out List<ArcListItem> childs))
            {
                lstResult.AddRange(childs);
                foreach(var child in childs)
                {
                    lstResult.AddRange(GetSubListItems(child.Id, listItemId2ListItems, folderId2Childs));
                }
            }
            return lstResult;
        }

        /// <summary>
        /// Loads incomplete work and pending changes into the shared cache for this site.
        /// </summary>
        protected void BeforeDoBackup(UriEx site)
        {
            LogFactory.LogInstance.WriteInfo("Getting incompleted information and changes start.");
            // Init with the site runs first, then InitByTree with the same tree; both calls fill
            // IncrementCache.Instance, which every later decision reads.
            IncrementCache.Instance.Init(site,this.SharePointTreeWithSelect);
            IncrementCache.Instance.InitByTree(this.SharePointTreeWithSelect);
            LogFactory.LogInstance.WriteInfo("Getting incompleted information and changes end.");

        }

        /// <summary>
        /// After the base database update, stores the per-site change tokens from the cache so the
        /// next incremental run can resume from them.
        /// </summary>
        protected override void UpdateDB()
        {
            base.UpdateDB();       
            DbAccessForIncrement.UpdateWebsChangeToken(IncrementCache.Instance.SiteToChangeToken);

        }

        /// <summary>
        /// Removes a web's incomplete records by URL, its lists' incomplete records by web id, and
        /// its metadata by PID; any exception propagates to the caller unchanged.
        /// </summary>
        private void DeleteWeb(ArcWeb webInDb)
        {
            LogFactory.LogInstance.WriteInfo(string.Format("[Inc][delete] web [{0}][{1}][{2}] deleted",webInDb.Url,webInDb.Title, webInDb.Id));
            try
            {
                DbAccessForIncrement.DeleteWebIncomplete(webInDb.Url);
                DbAccessForIncrement.DeleteListOfWebIncomplete(webInDb.Id, true);
                DbAccessForIncrement.DeleteWebMetaData(webInDb.PID, true);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Returns false to skip a site whose stored web the cache marked for deletion; sites with
        /// no stored row always proceed.
        /// </summary>
        protected override bool DoBackupForEachSiteBefore(UriEx site, bool isRootSite, IArcWeb parentWeb, SelectType selectType = SelectType.None)
        {
            var webInDb = DbAccessForIncrement.QueryWeb(site);
            if (webInDb!=null && IncrementCache.Instance.IsWebNeedDeleted(webInDb.Id))
                return false;
            return true;
        }

        /// <summary>
        /// Resets the item service and publishes the stored list row, then skips lists the cache
        /// reports as deleted or with no changes and no failed items.
        /// </summary>
        protected override bool BeforeEnumList(IArcWeb web, SelectType parentWebSelectType, IArcList list)
        {
            ((ArcListItemServiceForIncrement)ArcListItemService).Init();
            // OldListInDb is static on both service classes, so this assignment is the state the
            // item and list services read for the list about to be enumerated.
            ArcListItemServiceForIncrement.OldListInDb = ArcListServiceForIncrement.OldListInDb = DbAccessForIncrement.QueryList(list.Id);
            if (IncrementCache.Instance.IsListDeleted(list.Id))
                return false;
            // A true result here means the list has changes or incomplete items left from an
            // earlier run; only then are its items enumerated.
            if (!IncrementCache.Instance.IsListHasAnyChangedOrFailed(list.Id, web.Id, web.Url, true))
            {
                LogFactory.LogInstance.WriteInfo(string.Format("List [{0}][{1}] in web [{2}] no changes and incompleted.", list.Title, list.Id, web.Url));
                return false;
            }
            return true;
        }

        /// <summary>
        /// Resets the item service again after the list, so per-list state does not carry into the
        /// next list.
        /// </summary>
        protected override void AfterEnumList(IArcWeb web, SelectType parentWebSelectType, IArcList list)
        {
            base.AfterEnumList(web,parentWebSelectType,list);
            ((ArcListItemServiceForIncrement)ArcListItemService).Init();
        }


        /// <summary>
        /// Deletes a list's metadata first, then its incomplete records.
        /// </summary>
        private void DeleteList(ArcList listInDb)
        {
            LogFactory.LogInstance.WriteInfo(string.Format("[Inc][delete] list [{0}][{1}] deleted", listInDb.Title, listInDb.Id));
            
            try
            {
                if (listInDb != null)
                {
                    this.DbAccessForIncrement.DeleteListMetaData(listInDb.Id, listInDb.PID, true);
                    this.DbAccessForIncrement.DeleteListIncomplete(listInDb.Id, true);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Deletes one stored item and then its incomplete-work record; the list's id and PID
        /// locate the item.
        /// </summary>
        private void DeleteItem(ArcList listInDb, int itemId)
        {
            LogFactory.LogInstance.WriteInfo(string.Format("[Inc][delete] item [{0}] of list [{1}][{2}] deleted", itemId, listInDb.Title, listInDb.Id));
            try
            {
                this.DbAccessForIncrement.DeleteListItem(listInDb.Id, listInDb.PID, itemId);
                this.DbAccessForIncrement.DeleteListItemInCompleted(listInDb.Id, itemId);
            }
            catch (Exception)
            {
                throw;
            }
        }
    }

    /// <summary>
    /// Web service that backs up a web only when the cache says it needs it, keeping its database
    /// PID consistent.
    /// </summary>
    class ArcWebServiceForIncrement : DefaultArcWebServiceForBackup
    {
        private DataAccessForIncrement DbAccess = new DataAccessForIncrement();
        private DataConvertToDb _dataConvertToDb = new DataConvertToDb();

        public ArcWebServiceForIncrement(UriEx rootUrl) : base(rootUrl) { }


        /// <summary>
        /// Copies the stored PID onto the web first, so a skipped web still carries its existing
        /// database link.
        /// </summary>
        public override void DoForWeb(IArcWeb web, bool isRootWeb, SelectType selectType)
        {
            var webInDb = DbAccess.QueryWeb(web.Id);
            if (webInDb != null)
            {
                web.PID = webInDb.PID;
            }
            // With the flag true, the cache also decides the reason, which controls which stored
            // records are cleared below.
            if (IncrementCache.Instance.IsWebNeedDeal(web.Id, web.Url, true, out ChangeReason reason))
            {
                LogFactory.LogInstance.WriteInfo(string.Format("[Inc][Backup] web [{0}][{1}][{2}] need backup, start, reason:[{3}]", 
                    web.Title,web.Url,web.Id,reason));
                try
                {
                    if (webInDb != null)
                    {
                        // Incomplete records are cleared only when the reason includes
                        // Incompleted; a web that is not newly added also loses its old metadata.
                        if(ChangeReasonUtil.IsFlag(reason,ChangeReason.Incompleted))
                            DbAccess.DeleteWebIncomplete(web.Url);
                        if(!ChangeReasonUtil.IsAdd(reason))
                            DbAccess.DeleteWebMetaData(webInDb.PID, false);
                        // PID is reset to 0 before the base backup, so the base writes the web as
                        // a new record.
                        web.PID = 0;
                    }

                    base.DoForWeb(web, isRootWeb, selectType);

                    // For a web that existed before and is not an add, UpdateWebChild relinks it
                    // using the old PID, and the web takes the PID returned.
                    if (webInDb != null 
                        && !ChangeReasonUtil.IsAdd(reason))
                    {
                        var webResult = DbAccess.UpdateWebChild(web, webInDb.PID);
                        web.PID = webResult.PID;
                        LogFactory.LogInstance.WriteInfo(string.Format("[Inc][Update] web [{0}][{1}][{2}] change Pid from [{3}] to [{4}].",
                           web.Title, web.Url, web.Id, webInDb.PID, webResult.PID));
                    }

                    LogFactory.LogInstance.WriteInfo(string.Format("[Inc][Backup] web [{0}][{1}][{2}] need backup, end",
                        web.Title, web.Url, web.Id));
                }
                catch (Exception)
                {
                    throw;
                }
            }
            else
            {
                // Unchanged webs are only logged at debug level; their PID stays the stored one
                // set above.
                LogFactory.LogInstance.WriteDebug(string.Format("[Inc][Skip] web [{0}][{1}][{2}] skip, no changes.",
                   web.Title, web.Url, web.Id));
            }
        }
    }
}
