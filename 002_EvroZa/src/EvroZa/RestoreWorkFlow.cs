/*
 * Restores archived SharePoint lists from a local database back onto a live server. Restore first
 * builds a selection tree from the chosen items and walks it through RestoreNode and RestoreWeb.
 * That walk collects one RestoreListFromTree per list, each carrying its chain of ancestor webs
 * both as archived records and as server objects. Each list then goes through RestoreEachList and
 * RestoreList: the server list is created or reused, settings are applied in a preparatory pass,
 * then content types, fields and views are restored, then items, and finally the archived settings
 * are applied. The steps share instance state and so must run in this order: _selectTree is set by
 * GetRestoreLists, ListServiceNetWork is replaced per list in RestoreEachList, and the field map
 * is filled by RestoreListMetaData before RestoreListItems reads it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Pellara.Office365.Log;
using Pellara.Office365.Exchange.Util;
using Pellara.Office365.Util;
using EvroZa.Restore;
using EvroZa.Model;
using Microsoft.SharePoint.Client;
using EvroZa.DbModel;
using Pellara.Office365.Exchange.Util.Setting;
using EvroZa.Browser;
using EvroZa.Network.Utils;
using EvroZa.Util;

namespace EvroZa
{
    /// <summary>
    /// Cannot be created directly, and almost every step is virtual, so a subclass can replace any
    /// single stage of the walk or of the per-list restore while keeping the rest.
    /// SetListProperties is the one step that is static.
    /// </summary>
    public abstract class RestoreWorkFlow
    {
        /// <summary>
        /// Composite format string holding one literal {0} placeholder for an original list name or
        /// title. The construction time is already baked in, so every list renamed by one workflow
        /// instance gets the same stamp.
        /// </summary>
        public string RestoreNewNameFormatString;
        /// <summary>
        /// restore success count for each list.
        /// Now we just handle the list's file and item.
        /// </summary>
        public Pellara.Office365.LockObject m_LockForRestoreListCount = new Pellara.Office365.LockObject();
        /// <summary>
        /// Selection tree built by GetRestoreLists. It stays null until that method runs, and is
        /// then handed to every RestoreListFromTree and to each item restorer.
        /// </summary>
        private Pellara.Office365.Exchange.Util.Tree<TreeData, string> _selectTree;
        /// <summary>
        /// Stores the options, the selection and the root folder, and opens database access over
        /// rootFolder. ListServiceNetWork is not created here; it is created per list in
        /// RestoreEachList, so any list-level call made before that point has no target.
        /// </summary>
        public RestoreWorkFlow(string userName, string password, string rootFolder, RestoreOption option, SelectedItemInUrlCollection selectedItems)
        {
            this.RestoreOptions = option;
            this.SelectedItems = selectedItems;
            this.RootFolder = rootFolder;
            DbAccess = new Db.ISharePointDbAccessForRestore(rootFolder);
            this.WebServiceNetWork = new WebServiceNetworkForRestore();
            // The inner string.Format inserts the text "{0}" itself as an argument, so the stored
            // value keeps a usable placeholder, e.g. "Restore_{0}_" followed by a yyyyMMdd_HHmmss
            // stamp. GetNewListTitle and GetNewListName later fill that placeholder, turning
            // "Tasks" into "Restore_Tasks_" plus the stamp.
            this.RestoreNewNameFormatString = string.Format("Restore_{0}_{1}", "{0}", DateTime.Now.ToString(@"yyyyMMdd_HHmmss"));
        }
        /// <summary>
        /// Archive root folder, passed to the database access and to every item restorer.
        /// </summary>
        public string RootFolder { get; set; }
        SelectedItemInUrlCollection SelectedItems { get; set; }
        RestoreOption RestoreOptions { get; set; }
        /// <summary>
        /// this is restore the success file or item count for each lists
        /// we have considered the list for file restore
        /// </summary>
        public int m_RestoreListSuccessCount
        {
            // Reads and writes go through m_LockForRestoreListCount so a value is never read in
            // the middle of an update from another thread.
            get
            {
                lock (m_LockForRestoreListCount)
                {
                    return _RestoreListSuccessCount;
                }
            }
            set
            {
                lock (m_LockForRestoreListCount)
                {
                    _RestoreListSuccessCount = value;
                }
            }
        }
        /// <summary>
        /// Backing store for m_RestoreListSuccessCount; only the property wraps access in the lock.
        /// </summary>
        public int _RestoreListSuccessCount = 0;
        /// <summary>
        /// Restore sets this to the number of collected lists before any list is processed.
        /// </summary>
        public int m_RestoreListTotalCount
        {
            get
            {
                lock (m_LockForRestoreListCount)
                {
                    return _RestoreListTotalCount;
                }
            }
            set
            {
                lock (m_LockForRestoreListCount)
                {
                    _RestoreListTotalCount = value;
                }
            }
        }
        /// <summary>
        /// Backing store for m_RestoreListTotalCount.
        /// </summary>
        public int _RestoreListTotalCount = 0;
        /// <summary>
        /// Failure counter guarded by the same lock as the success and total counters.
        /// </summary>
        public int m_RestoreListFailedCount
        {
            get
            {
                lock (m_LockForRestoreListCount)
                {
                    return _RestoreListFailedCount;
                }
            }
            set
            {
                lock (m_LockForRestoreListCount)
                {
                    _RestoreListFailedCount = value;
                }
            }
        }
        /// <summary>
        /// Backing store for m_RestoreListFailedCount.
        /// </summary>
        public int _RestoreListFailedCount = 0;
        /// <summary>
        /// Archive access shared with the tree builder, the content type and field restorers, and
        /// the item restorers.
        /// </summary>
        Db.ISharePointDbAccessForRestore DbAccess { get; set; }
        /// <summary>
        /// Points at a single list at a time. RestoreEachList builds a new one for each list, and
        /// CreateOrGetList changes its ListTitle when the list gets a new title.
        /// </summary>
        IListServiceNetWorkForRestore ListServiceNetWork { get; set; }
        /// <summary>
        /// Server web access created once in the constructor and used to locate webs and list
        /// templates.
        /// </summary>
        IWebServiceNetworkForRestore WebServiceNetWork { get; set; }
        /// <summary>
        /// Collects every list to restore, logs their titles, records the total, then restores the
        /// lists one after another. The bool from RestoreEachList is ignored here. An exception
        /// from RestoreList, thrown when no server list could be obtained, leaves this loop, so the
        /// lists after it are not restored.
        /// </summary>
        public virtual void Restore()
        {
            // Must run before any RestoreEachList call because it is what sets _selectTree.
            List<RestoreListFromTree> lList = GetRestoreLists();
            LogFactory.LogInstance.WriteInfo("Selected lists for restore:");
            foreach(var xList in lList)
            {
                LogFactory.LogInstance.WriteInfo(xList.ListInDb.Title);
            }
            // Total is set from the collected count; for an empty selection it becomes 0 and the
            // loop below does nothing.
            m_RestoreListTotalCount = lList.Count;
            foreach (RestoreListFromTree list in lList)
            {
                RestoreEachList(list);
            }
        }
        /// <summary>
        /// Builds the selection tree and starts the recursive walk at its root with level 0 and
        /// empty ancestor chains. The returned list is in walk order, and that is the order in
        /// which Restore processes the lists.
        /// </summary>
        public virtual List<RestoreListFromTree> GetRestoreLists()
        {
            SharePointTreeUtilForRestore sharePointTree = new SharePointTreeUtilForRestore(SelectedItems, DbAccess);
            _selectTree = sharePointTree.CreateTree();
            List<EvroZa.Model.IClientObject> parentInDb = new List<EvroZa.Model.IClientObject>();
            List<Microsoft.SharePoint.Client.ClientObject> parentInServer = new List<Microsoft.SharePoint.Client.ClientObject>();
            List<RestoreListFromTree> restoreLists = new List<RestoreListFromTree>();
            // RestoreNode only acts on Web and List nodes, so a root of any other type yields an
            // empty result.
            RestoreNode(_selectTree.Root, 0, parentInDb, parentInServer, restoreLists);
            return restoreLists;
        }
        /// <summary>
        /// Prepares the list-scoped network helper for one list, then delegates to RestoreList and
        /// returns its result: true when no item failed.
        /// </summary>
        public virtual bool RestoreEachList(RestoreListFromTree list)
        {
            #region temp code
            // The last entry of the server ancestor chain is the web that directly holds the list.
            // This requires at least one ancestor, and the last one must be a Web, otherwise the
            // as-cast yields null and ParentWeb.Url throws.
            Web ParentWeb = list.parentsInServer[list.parentsInServer.Count - 1] as Web;

            #endregion
            // A new helper per list means ParentWebUrl and ListTitle from an earlier list cannot
            // leak into this one.
            ListServiceNetWork = new ListServiceNetWorkForRestore()
            {
                ParentWebUrl = ParentWeb.Url,
                ListTitle = list.ListInDb.Title
            };
            return RestoreList(list);
        }
        /// <summary>
        /// Handles a web beneath a fully selected web, so everything below it is included without
        /// looking at the selection tree. If the web no longer exists on the server, a warning is
        /// logged and its whole subtree is skipped.
        /// </summary>
        public virtual void RestoreWeb(DbModel.ArcWeb webInDb, int level, List<EvroZa.Model.IClientObject> parentsInDb,
            List<Microsoft.SharePoint.Client.ClientObject> parentsInServer,
            List<RestoreListFromTree> restoreLists,
            SelectType webSelectType

            )
        {
            // The server web is looked up by the archived URL together with the archived id.
            Microsoft.SharePoint.Client.Web currentWebInServer = WebServiceNetWork.QueryWeb(webInDb.Url, webInDb.Id);
            if (currentWebInServer == null)
            {
                LogFactory.LogInstance.WriteWarning("Web [{0}][{1}] is not in server, will not restore the web and it's children.", webInDb.Title, webInDb.Url);
                return;
            }
            // Copying the ancestor chains gives each branch its own lists, so sibling webs do not
            // see each other's entries. All lists of this web share the two copies, which are not
            // changed afterwards.
            List<IClientObject> newparentsInDb = new List<IClientObject>(parentsInDb);
            newparentsInDb.Add(webInDb);
            List<Microsoft.SharePoint.Client.ClientObject> newparentsInServer = new List<Microsoft.SharePoint.Client.ClientObject>(parentsInServer);
            newparentsInServer.Add(currentWebInServer);
            // Child webs and lists are fetched by the parent's PID, not by its Id.
            IEnumerable<DbModel.ArcWeb> subwebs = DbAccess.GetSubWebs(webInDb.PID);
            if (subwebs != null && subwebs.Count() > 0)
            {
                foreach (DbModel.ArcWeb subWeb in subwebs)
                {
                    // Children of a whole-selected web are marked ItsParentSelected, so the whole
                    // subtree is taken.
                    RestoreWeb(subWeb, level + 1, newparentsInDb, newparentsInServer, restoreLists, SelectType.ItsParentSelected);
                }
            }
            IEnumerable<DbModel.ArcList> subLists = DbAccess.GetSubLists(webInDb.PID);
            if (subLists != null && subLists.Count() > 0)
            {
                foreach (DbModel.ArcList subList in subLists)
                {
                    // Lists found this way get no ListNode, and IsBackupAllItems is true, so every
                    // archived item of the list is restored.
                    restoreLists.Add(
                        new RestoreListFromTree()
                        {
                            ListInDb = subList,
                            parentsInDb = newparentsInDb,
                            parentsInServer = newparentsInServer,
                            Tree = _selectTree,
                            IsBackupAllItems = true
                        }
                        );
                }
            }
        }
        /// <summary>
        /// Walks the user's selection tree. For a fully selected web (directly or through its
        /// parent) the archive supplies the whole subtree. For any other selected web only the
        /// web's children in the tree are visited. A list node becomes one RestoreListFromTree that
        /// keeps its tree node, so the item restorer can see which items were picked. Node types
        /// other than Web and List add nothing.
        /// </summary>
        public virtual void RestoreNode(Pellara.Office365.Exchange.Util.TreeNode<TreeData, string> node, int level,
            List<EvroZa.Model.IClientObject> parentsInDb,
            List<Microsoft.SharePoint.Client.ClientObject> parentsInServer,
            List<RestoreListFromTree> restorelists
            )
        {
            TreeData data = node.Data;
            SPItemType type = data.Data.Type;
            switch (type)
            {
                case SPItemType.Web:
                    {
                        // Web nodes in the tree are expected to be selected in some way; an unset
                        // or UnSelect value stops the walk with an exception.
                        if (data.SelectType == default(SelectType) || data.SelectType == SelectType.UnSelect)
                            throw new NotSupportedException("code error.");
                        // The tree node keeps only the archive Pid; the full web record is loaded
                        // to get the URL and Id used for the server lookup.
                        DbModel.ArcWeb web = DbAccess.GetWeb(data.Data.Pid);
                        Microsoft.SharePoint.Client.Web currentWebInServer = WebServiceNetWork.QueryWeb(web.Url, web.Id);
                        if (currentWebInServer == null)
                        {
                            LogFactory.LogInstance.WriteWarning("Web [{0}][{1}] is not in server, will not restore the web and it's children.", web.Title, web.Url);
                            // Returning here drops this web and every list under it from the
                            // result, including lists the user picked individually.
                            return;
                        }

                        // Ancestor chains are copied before appending, so the caller's lists stay
                        // unchanged for the node's siblings.
                        List<IClientObject> newparentsInDb = new List<IClientObject>(parentsInDb);
                        newparentsInDb.Add(web);
                        List<Microsoft.SharePoint.Client.ClientObject> newparentsInServer = new List<Microsoft.SharePoint.Client.ClientObject>(parentsInServer);
                        newparentsInServer.Add(currentWebInServer);
                        // A web chosen as a whole is expanded from the archive, so items not
                        // present as tree children are still restored.
                        if (data.SelectType == SelectType.DirectSelect || data.SelectType == SelectType.ItsParentSelected)
                        {
                            // check subs and add subs to the list.
                            IEnumerable<DbModel.ArcWeb> subwebs = DbAccess.GetSubWebs(web.PID);
                            if (subwebs != null && subwebs.Count() > 0)
                            {
                                foreach (DbModel.ArcWeb subWeb in subwebs)
                                {
                                    RestoreWeb(subWeb, level + 1, newparentsInDb, newparentsInServer, restorelists, SelectType.ItsParentSelected);
                                }
                            }
                            IEnumerable<DbModel.ArcList> subLists = DbAccess.GetSubLists(web.PID);
                            if (subLists != null && subLists.Count() > 0)
                            {
                                foreach (DbModel.ArcList subList in subLists)
                                {
                                    restorelists.Add(
                                        new RestoreListFromTree()
                                        {
                                            ListInDb = subList,
                                            parentsInDb = newparentsInDb,
                                            parentsInServer = newparentsInServer,
                                            Tree = _selectTree,
                                            IsBackupAllItems = true
                                        }
                                        );
                                }
                            }
                        }
                        else
                        {
                            // A partly selected web: only its children present in the selection
                            // tree are visited, with this web appended to both ancestor chains.
                            foreach (TreeNode<TreeData, string> childNode in node.Childrens)
                            {
                                RestoreNode(childNode, level + 1, newparentsInDb, newparentsInServer, restorelists);
                            }
                        }
                        break;
                    }    
                case SPItemType.List:
                    {
                        // Same guard as for webs: a list node must carry a select state other than
                        // unset or UnSelect.
                        if (data.SelectType == default(SelectType) || data.SelectType == SelectType.UnSelect)
                            throw new NotSupportedException("code error.");
                        DbModel.ArcList listInDb = DbAccess.GetList(data.Data.Pid);
                        RestoreListFromTree list;
                        
                        // A list is not a web, so the ancestor chains are passed on unchanged;
                        // their last entry stays the web holding the list.
                        list = new RestoreListFromTree()
                        {
                            ListInDb = listInDb,
                            parentsInDb = parentsInDb,
                            parentsInServer = parentsInServer,
                            Tree = _selectTree,
                            ListNode = node
                        };
                        // Only a fully selected list restores all items; otherwise
                        // IsBackupAllItems keeps its default false and the item restorer relies on
                        // ListNode's children.
                        if(data.SelectType == SelectType.DirectSelect || data.SelectType == SelectType.ItsParentSelected)
                        {
                            list.IsBackupAllItems = true;
                        }                        
                        restorelists.Add(list);
                        break;
                    }

            }
        }

        #region about iisstes restore server location
        /// <summary>
        /// Fills the workflow's rename format, e.g. "Announcements" becomes
        /// "Restore_Announcements_" plus the construction stamp.
        /// </summary>
        public virtual string GetNewListTitle(string title)
        {
            return string.Format(RestoreNewNameFormatString, title);
        }
        /// <summary>
        /// Same rename rule as for titles, applied to the root folder name that CreateList turns
        /// into the list URL.
        /// </summary>
        public virtual string GetNewListName(string name)
        {
            return string.Format(RestoreNewNameFormatString, name);
        }
        /// <summary>
        /// Chooses between reusing and creating the server list and reports the final name and
        /// title through the out parameters. With RestoreWithNewName the server is not queried and
        /// a renamed list is created. Otherwise a list missing on the server is recreated under its
        /// original name, a document library is reused, and any other existing list gets a renamed
        /// copy. Returns null with isNew false when no template is found.
        /// </summary>
        public virtual List CreateOrGetList(RestoreListFromTree listFromTree, out bool isNew, out string listName, out string listTitle)
        {
            bool isCreateNewList = RestoreOptions.RestoreWithNewName;
            bool isCreateNewListNameAndTitleBasedOld = false;
            // Defaults are the archived names; they are replaced only when a renamed copy is
            // created.
            listName = listFromTree.ListInDb.RootFolderName;
            listTitle = listFromTree.ListInDb.Title;
            Microsoft.SharePoint.Client.List currentListInServer = null;
            if (RestoreOptions.RestoreWithNewName)
            {
                isCreateNewList = true;
                isCreateNewListNameAndTitleBasedOld = true;
            }
            else
            {
                // Looks the list up by its archived Id, so a list renamed on the server is still
                // found.
                currentListInServer = ListServiceNetWork.QueryListById(listFromTree.ListInDb.Id);
                if (currentListInServer == null)
                {
                    //we will create new list forcely
                    isCreateNewList = true;
                }
                else if (ListExtension.IsDocument(listFromTree.ListInDb.BaseTemplate))
                {
                    //it's a library, we will not change the list attribute, just restore files with the file server location.
                    isCreateNewList = false;
                }
                else
                {
                    isCreateNewList = true;
                    isCreateNewListNameAndTitleBasedOld = true;
                }
            }
            // This check overrides the branches above: whenever an existing list was found and the
            // conflict option is Skip or OverWrite, that list is reused, even a non-library list
            // that was marked for a renamed copy. With RestoreWithNewName the list is never
            // queried, so this check does not apply.
            if (currentListInServer != null && (RestoreOptions.ConflictOption == RestoreConflictOption.Skip | RestoreOptions.ConflictOption == RestoreConflictOption.OverWrite))
            {
                isNew = false;
                return currentListInServer;
            }
            if (isCreateNewList)
            {
                if (isCreateNewListNameAndTitleBasedOld)
                {
                    listName = GetNewListName(listName);
                    listTitle = GetNewListTitle(listTitle);
                }
                #region temp code
                // Parent web comes from the end of the server ancestor chain, as in
                // RestoreEachList.
                Microsoft.SharePoint.Client.Web ParentWeb = listFromTree.parentsInServer[listFromTree.parentsInServer.Count - 1] as Microsoft.SharePoint.Client.Web;
                #endregion
                ListTemplate template = GetListTemplateFromWeb(ParentWeb, listFromTree.ListInDb, listFromTree.parentsInDb);
                if (template == null)
                {
                    Pellara.Office365.Log.LogFactory.LogInstance.WriteError("Can't create list [{0}][{1}].", listFromTree.ListInDb.Title, listFromTree.ListInDb.Id);
                    isNew = false;
                    return null;
                }
                // Uses the possibly renamed name and title, so a custom list "Tasks" marked for a
                // renamed copy is created at "Lists/Restore_Tasks_" plus the stamp.
                ListCreationInformation listInfoCreation = CreateList(listFromTree.ListInDb, template, listName, listTitle);
                isNew = true;
                // ListTitle is updated before creation so that later calls through the helper
                // address the new list rather than the archived title.
                ListServiceNetWork.ListTitle = listTitle;
                return ListServiceNetWork.CreateList(ParentWeb, listInfoCreation);
            }
            else
            {
                //we will have restore each item and its file.
                isNew = false;
                return currentListInServer;
            }
        }
        /// <summary>
        /// Fixed order per list: obtain the list, apply preparatory settings, restore content
        /// types, fields and views, restore items, then apply the archived settings. Returns true
        /// only when the item restorer reports zero failures. Throws when CreateOrGetList returns
        /// null, which also stops the loop in Restore.
        /// </summary>
        public virtual bool RestoreList(RestoreListFromTree listFromTree)
        {
            #region how to restore
            //create or update list by conflict option
            //RestoreList:
            //  create or update the list
            //  restore list metadata
            //  restore list items using the list

            #endregion
            #region temp code
            Microsoft.SharePoint.Client.Web ParentWeb = listFromTree.parentsInServer[listFromTree.parentsInServer.Count - 1] as Microsoft.SharePoint.Client.Web;
            #endregion
            bool isNew = false;
            string listName = string.Empty;
            string listTitle = string.Empty;
            // listTitle receives the final title, renamed or not, so both settings passes keep the
            // title the list actually has.
            Microsoft.SharePoint.Client.List currentList = CreateOrGetList(listFromTree, out isNew, out listName, out listTitle);

            if (currentList == null)
            {
                string exceptionMsg = string.Format("Can't restore list [{0}][{1}].", listFromTree.ListInDb.Title, listFromTree.ListInDb.Id);
                Pellara.Office365.Log.LogFactory.LogInstance.WriteError(exceptionMsg);
                throw new Exception(exceptionMsg);
            }
            // First pass with beforeRestoreMetaData true. It forces content types, versioning,
            // folder creation and either force checkout or attachments on, and moderation off,
            // while metadata and items are written.
            UpdateListSetting(currentList, listFromTree.ListInDb, listTitle);
            // Maps archived content type ids to server content types; views and items both use it
            // to place content under the matching server type.
            Dictionary<string, Microsoft.SharePoint.Client.ContentType> dbContentTypeId2NewContentType = RestoreListMetaData(currentList,
                listFromTree.ListInDb,
                ParentWeb,
                listFromTree.parentsInDb,
                isNew);
            int result = RestoreListItems(listFromTree,
                ParentWeb,
                isNew,
                currentList
                , dbContentTypeId2NewContentType);
            // Second pass with beforeRestoreMetaData false applies the archived values for the
            // settings the first pass forced. It runs after the items, so the forced settings
            // apply to every item write.
            ListServiceNetWork.UpdateListSetting(currentList, (List newList) =>
            {
                return SetListProperties(newList, listFromTree.ListInDb, listTitle, false);
            });
            // Any failed item makes the list count as not restored, e.g. 1 failure out of 500
            // items still returns false.
            return result == 0;
        }

        /// <summary>
        /// Picks the file restorer when the server list is a document library and the plain item
        /// restorer otherwise, hands it the shared workflow state, and returns its failure count.
        /// It relies on _oldFieldInDb2CurrentFieldInServer having been filled by
        /// RestoreListMetaData for this same list.
        /// </summary>
        public virtual int RestoreListItems(RestoreListFromTree listFromTree,
            Microsoft.SharePoint.Client.Web parentWebInServer,
            bool isNew,
            Microsoft.SharePoint.Client.List currentListInServer
            , Dictionary<string, ContentType> dbContentTypeId2NewContentType)
        {
            RestoreListItem restoreListItem = null;
            // The choice is based on the server list's template, not on the archived one.
            if (ListExtension.IsDocument(currentListInServer.BaseTemplate))
            {
                restoreListItem = new RestoreListItemFile(parentWebInServer, currentListInServer, listFromTree.ListInDb, isNew, RestoreOptions, RootFolder);
            }
            else
            {
                restoreListItem = new RestoreListItem(parentWebInServer, currentListInServer, listFromTree.ListInDb, isNew, RestoreOptions, RootFolder);
            }
            // Failure count is reset before the run, so the returned value counts only this list.
            restoreListItem.FailedCount = 0;
            restoreListItem.DbAccess = DbAccess;
            // Field map from the metadata step, used to write archived values into the matching
            // server fields.
            restoreListItem.OldFieldInDb2CurrentFieldInServer = _oldFieldInDb2CurrentFieldInServer;
            restoreListItem.ListServiceNetWork = ListServiceNetWork;
            restoreListItem.SelectedTree = _selectTree;
            restoreListItem.IsNewList = isNew;
            // ListNode is null for lists taken through a whole-web selection; IsBackupAllItems is
            // true for those.
            restoreListItem.ParentListNode = listFromTree.ListNode;
            restoreListItem.ListFromTree = listFromTree;
            restoreListItem.DbContentTypeId2NewContentType = dbContentTypeId2NewContentType;
            // Archived items are loaded before the restore pass, which depends on them.
            restoreListItem.InitAllListItemsInDb();
            restoreListItem.RestoreListItems();
            return restoreListItem.FailedCount;
        }
        /// <summary>
        /// Preparatory settings pass; the delegate runs SetListProperties with
        /// beforeRestoreMetaData true against the list the helper passes in.
        /// </summary>
        public virtual void UpdateListSetting(List currentListInServer, DbModel.ArcList listInDb, string listTitle)
        {
            ListServiceNetWork.UpdateListSetting(currentListInServer, (List newList) =>
            {
                return SetListProperties(newList, listInDb, listTitle, true);
            });
        }
        /// <summary>
        /// Resolves the server list template by the archived template feature id on the parent web.
        /// With an empty ancestor list it returns null, and CreateOrGetList then logs and gives up
        /// on the list.
        /// </summary>
        public virtual ListTemplate GetListTemplateFromWeb(Microsoft.SharePoint.Client.Web parentWeb, 
            DbModel.ArcList listInDb, 
            IList<EvroZa.Model.IClientObject> parentObjs)
        {
            Guid listTemplateFeatureId = listInDb.TemplateFeatureId;
            Guid listTemplateFeatureParentId = listInDb.TemplateFeaturePId;
            for (int i = parentObjs.Count - 1; i >= 0; --i)
            {
                Guid webId = (parentObjs[i] as DbModel.ArcWeb).Id;
                return WebServiceNetWork.GetListTemplate(parentWeb, listTemplateFeatureId);
            }
            return null;
        }        
        /// <summary>
        /// Builds the creation request from the archived list using the final name and title. A
        /// library is placed at the web root under its name, and any other list under "Lists/",
        /// e.g. name "Tasks" gives "Tasks" for a library and "Lists/Tasks" for a list.
        /// </summary>
        public virtual ListCreationInformation CreateList(DbModel.ArcList listInDb, ListTemplate listTemplate, string listName, string listTitle)
        {
            ListCreationInformation info = new ListCreationInformation();
            info.Description = listInDb.Description;
            info.QuickLaunchOption = listInDb.OnQuickLaunch ? QuickLaunchOptions.On : QuickLaunchOptions.Off;
            info.TemplateFeatureId = listInDb.TemplateFeatureId;
            info.TemplateType = listInDb.BaseTemplate;
            info.Title = listTitle;
            info.Url = ListExtension.IsDocument(listInDb.BaseTemplate) ? listName : "Lists/" + listName;
            // The archive stores the data source as a string; it is converted back to the
            // structure the creation request expects.
            info.DataSourceProperties = listInDb.DataSource.ConvertStrToDataSource();
            return info;
        }

        /// <summary>
        /// Copies archived list settings onto a server list. Each CompareUtil.Compare call gets the
        /// server value, the wanted value and a setter delegate, and the results are ORed, so the
        /// method returns true if any call returned true. beforeRestoreMetaData chooses between
        /// fixed preparatory values and archived values for the content type, versioning,
        /// moderation, checkout, attachment and folder settings. The title is always the given
        /// listTitle, not the archived one.
        /// </summary>
        public static bool SetListProperties(List newList, DbModel.ArcList list, string listTitle, bool beforeRestoreMetaData)
        {
            // When the configuration targets an on-premises server, the last group of properties
            // below is skipped entirely.
            bool isListInSharePointLocalServer = CloudConfig.Instance.SharePointLocalServer;
            bool isChange = false;
            // The title to apply is the caller's final title, which may be the renamed
            // "Restore_..." form, not the archived title.
            isChange |= CompareUtil.Compare(newList.Title, listTitle,
                delegate ()
                {
                    newList.Title = listTitle;
                });
            newList.Title = listTitle;
            isChange |= CompareUtil.Compare(newList.Hidden, list.Hidden,
                delegate ()
                {
                    newList.Hidden = list.Hidden;
                });
            isChange |= CompareUtil.Compare(newList.Direction, list.Direction,
                delegate ()
                {
                    newList.Direction = list.Direction;
                });
            isChange |= CompareUtil.Compare(newList.Description, list.Description,
               delegate ()
               {
                   newList.Description = list.Description;
               });
            // An empty archived image path leaves the server image untouched rather than clearing
            // it.
            if (!string.IsNullOrEmpty(list.DecodedImagePath))
            {
                isChange |= CompareUtil.Compare(newList.ImagePath.DecodedUrl, list.DecodedImagePath,
                    delegate ()
                    {
                        newList.ImagePath = ResourcePath.FromDecodedUrl(list.DecodedImagePath);
                    });
            }
            // The archive stores enum settings as integers, so the server value is cast to int for
            // comparison and the archived value is cast back when assigned.
            isChange |= CompareUtil.Compare((int)newList.DraftVersionVisibility, list.DraftVersionVisibility,
               delegate ()
               {
                   newList.DraftVersionVisibility = (DraftVisibilityType)list.DraftVersionVisibility;
               });
            isChange |= CompareUtil.Compare(newList.IsApplicationList, list.IsApplicationList,
                delegate ()
                {
                    newList.IsApplicationList = list.IsApplicationList;
                });
            isChange |= CompareUtil.Compare(newList.ValidationMessage, list.ValidationMessage,
                delegate ()
                {
                    newList.ValidationMessage = list.ValidationMessage;
                });
            isChange |= CompareUtil.Compare(newList.ValidationFormula, list.ValidationFormula,
                delegate ()
                {
                    newList.ValidationFormula = list.ValidationFormula;
                });
            isChange |= CompareUtil.Compare(newList.ParserDisabled, list.ParserDisabled,
                delegate ()
                {
                    newList.ParserDisabled = list.ParserDisabled;
                });
            isChange |= CompareUtil.Compare(newList.OnQuickLaunch, list.OnQuickLaunch,
                delegate ()
                {
                    newList.OnQuickLaunch = list.OnQuickLaunch;
                });
            isChange |= CompareUtil.Compare(newList.NoCrawl, list.NoCrawl,
                delegate ()
                {
                    newList.NoCrawl = list.NoCrawl;
                });
            isChange |= CompareUtil.Compare(newList.MultipleDataList, list.MultipleDataList,
                delegate ()
                {
                    newList.MultipleDataList = list.MultipleDataList;
                });
            isChange |= CompareUtil.Compare(newList.LastItemModifiedDate, list.LastItemModifiedDate,
                delegate ()
                {
                    newList.LastItemModifiedDate = list.LastItemModifiedDate;
                });
            isChange |= CompareUtil.Compare(newList.CrawlNonDefaultViews, list.CrawlNonDefaultViews,
                delegate ()
                {
                    newList.CrawlNonDefaultViews = list.CrawlNonDefaultViews;
                });
            isChange |= CompareUtil.Compare(newList.DefaultContentApprovalWorkflowId, list.DefaultContentApprovalWorkflowId,
                delegate ()
                {
                    newList.DefaultContentApprovalWorkflowId = list.DefaultContentApprovalWorkflowId;
                });
            // Minor versions exist only on document libraries, so other lists skip this property.
            if (ListExtension.IsDocument(newList.BaseTemplate))
            {
                isChange |= CompareUtil.Compare(newList.EnableMinorVersions, list.EnableMinorVersions,
                    delegate ()
                    {
                        newList.EnableMinorVersions = list.EnableMinorVersions;
                    });
            }
            // Archived values are used only in the final pass, after items are restored.
            if (!beforeRestoreMetaData)
            {
                isChange |= CompareUtil.Compare(newList.ContentTypesEnabled, list.ContentTypesEnabled,
                    delegate ()
                    {
                        newList.ContentTypesEnabled = list.ContentTypesEnabled;
                    });
                isChange |= CompareUtil.Compare(newList.EnableVersioning, list.EnableVersioning,
                    delegate ()
                    {
                        newList.EnableVersioning = list.EnableVersioning;
                    });
                isChange |= CompareUtil.Compare(newList.EnableModeration, list.EnableModeration,
                    delegate ()
                    {
                        newList.EnableModeration = list.EnableModeration;
                    });
                // Libraries get the checkout setting and other lists the attachment setting; each
                // property is handled only on its own kind of list.
                if (ListExtension.IsDocument(newList.BaseTemplate))
                {
                    isChange |= CompareUtil.Compare(newList.ForceCheckout, list.ForceCheckout,
                        delegate ()
                        {
                            newList.ForceCheckout = list.ForceCheckout;
                        });
                }
                else
                {
                    isChange |= CompareUtil.Compare(newList.EnableAttachments, list.EnableAttachments,
                        delegate ()
                        {
                            newList.EnableAttachments = list.EnableAttachments;
                        });
                }
                isChange |= CompareUtil.Compare(newList.EnableFolderCreation, list.EnableFolderCreation,
                    delegate ()
                    {
                        newList.EnableFolderCreation = list.EnableFolderCreation;
                    });
            }
            else
            {
                // Preparatory values: content types and versioning on, moderation off, and
                // checkout or attachments plus folder creation on, so content types and folders
                // can be created and items written.
                isChange |= CompareUtil.Compare(newList.ContentTypesEnabled, true,
                    delegate ()
                    {
                        newList.ContentTypesEnabled = true;
                    });
                isChange |= CompareUtil.Compare(newList.EnableVersioning, true,
                    delegate ()
                    {
                        newList.EnableVersioning = true;
                    });
                isChange |= CompareUtil.Compare(newList.EnableModeration, false,
                    delegate ()
                    {
                        newList.EnableModeration = false;
                    });
                if (ListExtension.IsDocument(newList.BaseTemplate))
                {
                    isChange |= CompareUtil.Compare(newList.ForceCheckout, true,
                        delegate ()
                        {
                            newList.ForceCheckout = true;
                        });
                }
                else
                {
                    isChange |= CompareUtil.Compare(newList.EnableAttachments, true,
                        delegate ()
                        {
                            newList.EnableAttachments = true;
                        });
                }
                isChange |= CompareUtil.Compare(newList.EnableFolderCreation, true,
                    delegate ()
                    {
                        newList.EnableFolderCreation = true;
                    });
            }
            // These five properties are applied only when the configuration is not an on-premises
            // server.
            if (!isListInSharePointLocalServer)
            {
                isChange |= CompareUtil.Compare(newList.EnableAssignToEmail, list.EnableAssignToEmail,
                    delegate ()
                    {
                        newList.EnableAssignToEmail = list.EnableAssignToEmail;
                    });
                // Same int round trip as DraftVersionVisibility: compared as an int, assigned back
                // as ListExperience.
                isChange |= CompareUtil.Compare((int)newList.ListExperienceOptions, list.ListExperienceOptions,
                    delegate ()
                    {
                        newList.ListExperienceOptions = (ListExperience)list.ListExperienceOptions;
                    });
                isChange |= CompareUtil.Compare(newList.WriteSecurity, list.WriteSecurity,
                    delegate ()
                    {
                        newList.WriteSecurity = list.WriteSecurity;
                    });
                isChange |= CompareUtil.Compare(newList.AllowDeletion, list.AllowDeletion,
                    delegate ()
                    {
                        newList.AllowDeletion = list.AllowDeletion;
                    });
                isChange |= CompareUtil.Compare(newList.LastItemUserModifiedDate, list.LastItemUserModifiedDate,
                    delegate ()
                    {
                        newList.LastItemUserModifiedDate = list.LastItemUserModifiedDate;
                    });
            }
            return isChange;
        }
        /// <summary>
        /// Maps an archived field internal name to its server field for the list being restored.
        /// RestoreListMetaData overwrites it for each list, and RestoreListItems hands it to the
        /// item restorer.
        /// </summary>
        private Dictionary<string, Microsoft.SharePoint.Client.Field> _oldFieldInDb2CurrentFieldInServer;
        /// <summary>
        /// Restores list structure in dependency order. Content types go first and report the field
        /// ids they added. The list is then reloaded so those fields are visible. Fields are
        /// restored next, given the added ids, and views last because they need both the content
        /// type map and the field map. Returns the content type map for use by the item restore.
        /// </summary>
        public virtual Dictionary<string, Microsoft.SharePoint.Client.ContentType> RestoreListMetaData(List currentList,
            DbModel.ArcList list, Microsoft.SharePoint.Client.Web parentWebInServer,
            IEnumerable<IClientObject> parentObjs, bool isNewList)
        {
            Dictionary<string, ContentType> dbContentTypeIdToNewContentType;
            HashSet<Guid> listNewFields;
            RestoreListContentTypes(currentList, list, parentWebInServer, parentObjs, isNewList, out listNewFields, out dbContentTypeIdToNewContentType);
            // Without this reload the field step would work from list data fetched before the
            // content types added their fields.
            ListServiceNetWork.ReloadList(currentList, null, true);
            // Stored in the instance field as well as passed on, because RestoreListItems reads it
            // later from the field.
            _oldFieldInDb2CurrentFieldInServer = RestoreListFields(currentList, list, parentWebInServer, parentObjs, isNewList, listNewFields);
            RestoreListViews(currentList, list, dbContentTypeIdToNewContentType, parentWebInServer, parentObjs, _oldFieldInDb2CurrentFieldInServer, isNewList);
            RestoreListRoleAssignments(currentList, list, parentObjs);
            return dbContentTypeIdToNewContentType;
        }

        /// <summary>
        /// Uses the last archived ancestor as the web the list belongs to. That entry is expected
        /// to be an ArcWeb, which RestoreNode and RestoreWeb ensure by appending the web before
        /// collecting its lists.
        /// </summary>
        public virtual void RestoreListContentTypes(List currentList,
            DbModel.ArcList list, Microsoft.SharePoint.Client.Web parentWebInServer,
            IEnumerable<IClientObject> parentObjs, bool isNewList,
            out HashSet<Guid> newFieldsInContentType, out Dictionary<string, ContentType> dbContentTypeIdToNewContentType)
        {
            EvroZa.DbModel.ArcWeb webInDb = (parentObjs.ElementAt(parentObjs.Count() - 1) as EvroZa.DbModel.ArcWeb);
            EvroZa.Restore.RestoreListContentType rct = new RestoreListContentTypeWithoutChangeExist(currentList, list, webInDb, DbAccess, ListServiceNetWork);
            rct.IsNewList = isNewList;
            // The map is keyed by archived content type id; NewFields is read afterwards, so it
            // holds the ids added by this call.
            dbContentTypeIdToNewContentType = rct.RestoreListContentTypes(parentWebInServer);
            newFieldsInContentType = rct.NewFields;
        }

        /// <summary>
        /// Restores the list's fields matched by id and returns the
        /// archived-internal-name-to-server-field map used by views and items.
        /// </summary>
        public virtual Dictionary<string, Microsoft.SharePoint.Client.Field> RestoreListFields(List currentList,
            DbModel.ArcList list, Microsoft.SharePoint.Client.Web parentWebInServer,
            IEnumerable<IClientObject> parentObjs, bool isNewList,
            HashSet<Guid> newFieldsInContentType)
        {
            RestoreFieldsOfListById rc = new RestoreFieldsOfListById(DbAccess, currentList, list, parentWebInServer, ListServiceNetWork);
            return rc.RestoreListFields(parentObjs, newFieldsInContentType, isNewList);
        }
        public virtual void RestoreListRoleAssignments(List newList, DbModel.ArcList list, IEnumerable<IClientObject> parentObjs)
        {
        }

        /// <summary>
        /// restore list views using the order
        /// </summary>       
        public virtual void RestoreListViews(Microsoft.SharePoint.Client.List newList, 
            DbModel.ArcList list, Dictionary<string, Microsoft.SharePoint.Client.ContentType> dbContentTypeIdToNewContentType,
            Microsoft.SharePoint.Client.Web parentWebInServer, 
            IEnumerable<IClientObject> parentObjs, 
            Dictionary<string, Microsoft.SharePoint.Client.Field> dbFieldInternalNameToFieldInServer,
            bool isNew)
        {
            // Archived views come in their stored order, so views added below are created in that
            // order.
            IEnumerable<DbModel.ArcView> views = DbAccess.GetListViewWithOrder(list.Id, list.PID);
            // Server views keyed by title; the archived views are keyed the same way next, so
            // views are matched by title only.
            Dictionary<string, Microsoft.SharePoint.Client.View> curViews = Pellara.Office365.CollectionUtil.Dic_ConvertToDictionary<string, Microsoft.SharePoint.Client.View>(
                from m in newList.Views select m,
                    (Microsoft.SharePoint.Client.View v) => { return v.Title; });
            IEnumerable<DbModel.ArcView> shouldRestoredViews = views;
            Dictionary<string, DbModel.ArcView> shouldRestoredViewsDic = Pellara.Office365.CollectionUtil.Dic_ConvertToDictionary(
                    shouldRestoredViews, (DbModel.ArcView v) => { return v.Title; });

            List<Microsoft.SharePoint.Client.View> endViews = new List<View>();

            List<string> sameTitleViews, shouldDeleteRestoredViewsTitle, shouldRecretedViewsTitle;
            // Splits titles three ways. One set is on both sides and is used to index server
            // views, one is only in the archive and is used to index archived views for creation,
            // and one is only on the server and is used to index server views for deletion.
            Pellara.Office365.CollectionUtil.Dic_CompareTwoDictionary<string, Microsoft.SharePoint.Client.View>(
                curViews,
                from m in shouldRestoredViews select m.Title,
                out sameTitleViews,
                out shouldRecretedViewsTitle,
                out shouldDeleteRestoredViewsTitle);

            // Each view missing from the server is created from the archived definition, then
            // added to endViews so its detailed properties are applied below.
            foreach (string viewTitle in shouldRecretedViewsTitle)
            {
                DbModel.ArcView viewInDb = shouldRestoredViewsDic[viewTitle];
                ViewCreationInformation newView = new ViewCreationInformation()
                {
                    Paged = viewInDb.Paged,
                    PersonalView = viewInDb.PersonalView,
                    Query = viewInDb.ViewQuery,
                    RowLimit = viewInDb.RowLimit,
                    SetAsDefaultView = viewInDb.DefaultView,
                    Title = viewInDb.Title,
                    ViewFields = viewInDb.ViewFields.GetViewFields().ToArray()
                };
                ViewType viewTypeKind;
                if (viewInDb.ViewType.TryGetViewType(out viewTypeKind))
                {
                    // An archived Calendar view is created with the Recurrence flag added, e.g.
                    // Calendar becomes Calendar | Recurrence.
                    if (viewTypeKind == ViewType.Calendar)
                    {
                        viewTypeKind = ViewType.Calendar | ViewType.Recurrence;
                    }
                    newView.ViewTypeKind = viewTypeKind;
                }
                Microsoft.SharePoint.Client.View viewInServer = ListServiceNetWork.AddView(newList,
                newView);
                // A view the server refuses is only logged and gets no further updates; the
                // restore of the list continues.
                if (viewInServer != null)
                {
                    endViews.Add(viewInServer);
                }
                else
                {
                    Pellara.Office365.Log.LogFactory.LogInstance.WriteError(string.Format("Can't add view [{0}] of list [{1}][{2}] in the web [{3}][{4}].",
                        viewTitle, list.Title, list.Id, parentWebInServer.Title, parentWebInServer.Id));
                }
            }

            // Only a newly created list loses the server views that have no archived counterpart;
            // views on an existing list are left in place.
            if (isNew)
            {
                foreach (string viewName in shouldDeleteRestoredViewsTitle)
                {
                    Microsoft.SharePoint.Client.View viewInServer = curViews[viewName];
                    ListServiceNetWork.DeleteView(newList, viewInServer);
                }
            }

            // For an existing list, views that already share a title with an archived view are not
            // updated; only newly added views receive the archived details.
            if (isNew)
            {
                foreach (string viewName in sameTitleViews)
                {
                    endViews.Add(curViews[viewName]);
                }
            }

            // restore view items
            foreach (Microsoft.SharePoint.Client.View viewInServer in endViews)
            {
                // Looks up the archived view by the server view's title, which matches because
                // views were paired or created by title.
                DbModel.ArcView viewInDb = shouldRestoredViewsDic[viewInServer.Title];
                // Properties are applied first and view fields second, each through its own update
                // call on the helper.
                ListServiceNetWork.UpdateView(viewInServer, (Microsoft.SharePoint.Client.View v) =>
                {
                    return SetViewProperties(v, viewInDb, dbContentTypeIdToNewContentType, dbFieldInternalNameToFieldInServer);
                });
                ListServiceNetWork.UpdateViewFields(viewInServer, (Microsoft.SharePoint.Client.View v) =>
                {
                    return SetViewFieldProperties(v, viewInDb, dbFieldInternalNameToFieldInServer);
                });
            }
        }
        /// <summary>
        /// Rebuilds the view's columns in archived order. The current columns are cleared, then
        /// each archived field name is added under the internal name of its mapped server field.
        /// Names without a mapping are logged and left out, e.g. three archived columns with one
        /// unmapped give a view of two columns. Always returns true.
        /// </summary>
        public virtual bool SetViewFieldProperties(Microsoft.SharePoint.Client.View viewInServer,
            DbModel.ArcView viewInDb, Dictionary<string, Microsoft.SharePoint.Client.Field> oldInternalNameToFieldForServer)
        {
            string viewsInServer = viewInServer.ViewFields.ToList().GetViewFieldsStr();
            var viewFieldsInDb = viewInDb.ViewFields.GetViewFields();
            // Clearing first makes the result the archived column list rather than a merge with
            // the server's columns.
            viewInServer.ViewFields.RemoveAll();
            foreach (string viewField in viewFieldsInDb)
            {
                Microsoft.SharePoint.Client.Field fieldInServer = null;
                if (oldInternalNameToFieldForServer.TryGetValue(viewField, out fieldInServer))
                {
                    viewInServer.ViewFields.Add(fieldInServer.InternalName);
                }
                else
                {
                    Pellara.Office365.Log.LogFactory.LogInstance.WriteWarning(string.Format("Field [{0}] is not in current list, so can't add to view.", viewField));
                }
            }
            return true;
        }
        /// <summary>
        /// Copies archived view settings onto a server view using the same Compare-and-set pattern
        /// as SetListProperties and returns whether any call returned true. The content type id is
        /// translated through the restored content type map, and TabularView is applied only when
        /// the target is not an on-premises server.
        /// </summary>
        public virtual bool SetViewProperties(Microsoft.SharePoint.Client.View viewInServer,
            DbModel.ArcView viewInDb, 
            Dictionary<string, Microsoft.SharePoint.Client.ContentType> dbContentTypeIdToNewContentType,
            Dictionary<string, Microsoft.SharePoint.Client.Field> oldInternalNameToFieldForServer)
        {
            bool isChange = false;
            isChange |= CompareUtil.Compare(viewInServer.Paged, viewInDb.Paged,
                delegate ()
                {
                    viewInServer.Paged = viewInDb.Paged;
                });
            isChange |= CompareUtil.Compare(viewInServer.ViewProjectedFields, viewInDb.ViewProjectedFields,
                delegate ()
                {
                    viewInServer.ViewProjectedFields = viewInDb.ViewProjectedFields;
                });
            isChange |= CompareUtil.Compare(viewInServer.ViewQuery, viewInDb.ViewQuery,
                delegate ()
                {
                    viewInServer.ViewQuery = viewInDb.ViewQuery;
                });
            isChange |= CompareUtil.Compare(viewInServer.RowLimit, viewInDb.RowLimit,
                delegate ()
                {
                    viewInServer.RowLimit = viewInDb.RowLimit;
                });
            isChange |= CompareUtil.Compare((int)viewInServer.Scope, viewInDb.Scope,
                delegate ()
                {
                    viewInServer.Scope = (ViewScope)viewInDb.Scope;
                });
            isChange |= CompareUtil.Compare(viewInServer.Title, viewInDb.Title,
                delegate ()
                {
                    viewInServer.Title = viewInDb.Title;
                });
            isChange |= CompareUtil.Compare(viewInServer.Toolbar, viewInDb.Toolbar,
                delegate ()
                {
                    viewInServer.Toolbar = viewInDb.Toolbar;
                });
            isChange |= CompareUtil.Compare(viewInServer.ViewData, viewInDb.ViewData,
                delegate ()
                {
                    viewInServer.ViewData = viewInDb.ViewData;
                });
            isChange |= CompareUtil.Compare(viewInServer.MobileView, viewInDb.MobileView,
                delegate ()
                {
                    viewInServer.MobileView = viewInDb.MobileView;
                });
            isChange |= CompareUtil.Compare(viewInServer.Method, viewInDb.Method,
                delegate ()
                {
                    viewInServer.Method = viewInDb.Method;
                });
            isChange |= CompareUtil.Compare(viewInServer.Aggregations, viewInDb.Aggregations,
                delegate ()
                {
                    viewInServer.Aggregations = viewInDb.Aggregations;
                });
            isChange |= CompareUtil.Compare(viewInServer.AggregationsStatus, viewInDb.AggregationsStatus,
                delegate ()
                {
                    viewInServer.AggregationsStatus = viewInDb.AggregationsStatus;
                });
            // The archived content type id cannot be used directly; it is replaced by the id of
            // the restored server content type. Without a mapping, the view's content type is left
            // as it is and an error is logged.
            Microsoft.SharePoint.Client.ContentType ctInServer;
            if (dbContentTypeIdToNewContentType.TryGetValue(viewInDb.ContentTypeId, out ctInServer))
            {
                isChange |= CompareUtil.Compare(viewInServer.ContentTypeId.StringValue, ctInServer.Id.StringValue,
                delegate ()
                {
                    viewInServer.ContentTypeId = ctInServer.Id;
                });
            }
            else
            {
                Pellara.Office365.Log.LogFactory.LogInstance.WriteError(string.Format("Can't set view [{0}] content type id [{1}].",
                    viewInDb.Title, viewInDb.ContentTypeId));
            }
            isChange |= CompareUtil.Compare(viewInServer.DefaultView, viewInDb.DefaultView,
                delegate ()
                {
                    viewInServer.DefaultView = viewInDb.DefaultView;
                });
            isChange |= CompareUtil.Compare(viewInServer.MobileDefaultView, viewInDb.MobileDefaultView,
                delegate ()
                {
                    viewInServer.MobileDefaultView = viewInDb.MobileDefaultView;
                });
            isChange |= CompareUtil.Compare(viewInServer.EditorModified, viewInDb.EditorModified,
                delegate ()
                {
                    viewInServer.EditorModified = viewInDb.EditorModified;
                });
            isChange |= CompareUtil.Compare(viewInServer.Formats, viewInDb.Formats,
                delegate ()
                {
                    viewInServer.Formats = viewInDb.Formats;
                });
            isChange |= CompareUtil.Compare(viewInServer.DefaultViewForContentType, viewInDb.DefaultViewForContentType,
                delegate ()
                {
                    viewInServer.DefaultViewForContentType = viewInDb.DefaultViewForContentType;
                });
            isChange |= CompareUtil.Compare(viewInServer.IncludeRootFolder, viewInDb.IncludeRootFolder,
                delegate ()
                {
                    viewInServer.IncludeRootFolder = viewInDb.IncludeRootFolder;
                });
            isChange |= CompareUtil.Compare(viewInServer.ViewJoins, viewInDb.ViewJoins,
                delegate ()
                {
                    viewInServer.ViewJoins = viewInDb.ViewJoins;
                });
            isChange |= CompareUtil.Compare(viewInServer.JSLink, viewInDb.JSLink,
                delegate ()
                {
                    viewInServer.JSLink = viewInDb.JSLink;
                });
            isChange |= CompareUtil.Compare(viewInServer.Hidden, viewInDb.Hidden,
                delegate ()
                {
                    viewInServer.Hidden = viewInDb.Hidden;
                });
            if (!Pellara.Office365.Exchange.Util.Setting.CloudConfig.Instance.SharePointLocalServer)
            {
                 isChange |= CompareUtil.Compare(viewInServer.TabularView, viewInDb.TabularView,
                    delegate ()
                    {
                        viewInServer.TabularView = viewInDb.TabularView;
                    });
            }
            return isChange;
        }

        public virtual void RestoreSite(DbModel.ArcWeb web, IEnumerable<EvroZa.DbModel.IDbClientObject> parentWebs)
        {
        }
        #endregion

        /// <summary>
        /// One list to restore together with where it sits. In both ancestor chains the first entry
        /// is the outermost web reached by the walk and the last is the web that holds the list.
        /// The database chain holds archived records and the server chain holds live server
        /// objects.
        /// </summary>
        public class RestoreListFromTree
        {
            public List<EvroZa.Model.IClientObject> parentsInDb { get; set; }
            public List<Microsoft.SharePoint.Client.ClientObject> parentsInServer { get; set; }            
            /// <summary>
            /// The same last-entry lookup as in RestoreEachList; null when the last ancestor is not
            /// a Web.
            /// </summary>
            public Web ParentWeb
            {
                get
                {
                    return parentsInServer[parentsInServer.Count - 1] as Web;
                }
            }
            public DbModel.ArcList ListInDb { get; set; }
            public List ListInServer { get; set; }
            /// <summary>
            /// selected tree , record all the selected items (list file or item) by user
            /// </summary>
            public Pellara.Office365.Exchange.Util.Tree<TreeData, string> Tree { get; set; }
            /// <summary>
            /// Selection tree node of the list. It is set only for lists that appear in the tree
            /// themselves and is null for lists taken in through a whole-web selection.
            /// </summary>
            public Pellara.Office365.Exchange.Util.TreeNode<TreeData, string> ListNode { get; set; }
            /// <summary>
            /// force to increased restore all items of the list, no matter of the file status
            /// </summary>
            public bool IsBackupAllItems { get; set; }
            public RestoreListFromTree()
            {

            }
        }
    }
}
