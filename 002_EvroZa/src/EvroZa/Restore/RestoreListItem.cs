/*
 * Copies list items archived in a database back into a live SharePoint list. InitAllListItemsInDb
 * must run first, after DbAccess, OldFieldInDb2CurrentFieldInServer, ListServiceNetWork and
 * ParentListNode or ListFromTree are set; it loads the archived and server items, builds the id,
 * PID and folder lookups, and records which archived items the tree selects. RestoreListItems then
 * keys both sides by their URL relative to the list and compares the two key sets. Selected
 * folders missing from the server are created parents-first, then other selected missing items are
 * added with their field values, content type and attachments read from the local session folder.
 * ListUriEx turns paths under the archived list into paths under the server list, and its stored
 * prefixes are shared with the selection object.
 */
using Pellara.Office365;
using Microsoft.SharePoint.Client;
using Microsoft.Win32.SafeHandles;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace EvroZa.Restore
{
    /// <summary>
    /// Several fields are only filled by InitAllListItemsInDb, so the restore methods depend on it
    /// having run on the same instance.
    /// </summary>
    public class RestoreListItem
    {
        /// <summary>
        /// Every archived item of ParentListInDb, folders included, as returned by
        /// DbAccess.GetListItems.
        /// </summary>
        protected IEnumerable<DbModel.ArcListItem> _listItemsInDb;
        /// <summary>
        /// A deferred LINQ query over _listItemsInServer, so it is re-evaluated each time it is
        /// enumerated.
        /// </summary>
        protected IEnumerable<Microsoft.SharePoint.Client.ListItem> _listItemFoldersInServer;
        protected IEnumerable<Microsoft.SharePoint.Client.ListItem> _listItemsInServer;        
        /// <summary>
        /// GetAllDesendents reads this as a folder Id mapped to the items directly inside that
        /// folder.
        /// </summary>
        protected Dictionary<int, List<DbModel.ArcListItem>> _dirId2ListItems;
        protected IEnumerable<DbModel.ArcListItem> _listItemFoldersInDb;
        /// <summary>
        /// Archived folders keyed by Id; the URL builders follow an item's FolderPId through this
        /// map to find its parent folder.
        /// </summary>
        private Dictionary<int, DbModel.ArcListItem> _folderIdToListItem;
        /// <summary>
        /// Keyed by PID because the selection tree nodes identify archived items by their Pid.
        /// </summary>
        protected Dictionary<long, DbModel.ArcListItem> _dictAllListItemPId2ListItemInDb;
        /// <summary>
        /// Keyed by Id so an archived file can reach its list item through file.ListItemId.
        /// </summary>
        protected Dictionary<int, DbModel.ArcListItem> _dictListItemId2ListItemInDb;
        /// <summary>
        /// Reverse of OldFieldInDb2CurrentFieldInServer: server field internal name to archived
        /// field key; building it with Add throws if two archived fields map to server fields with
        /// the same internal name.
        /// </summary>
        private Dictionary<string, string> _newFieldInternalName2OldFieldInternalName;
        public Db.ISharePointDbAccessForRestore DbAccess { get; set; }
        public Dictionary<string, Field> OldFieldInDb2CurrentFieldInServer { get; set; }
        public IListServiceNetWorkForRestore ListServiceNetWork { get; set; }
        public Web ParentWeb { get; private set; }
        public List ParentListInServer { get; private set; }
        public DbModel.ArcList ParentListInDb { get; set; }
        /// <summary>
        /// When ParentListNode is null the whole list is restored, which InitAllListItemsInDb
        /// accepts only if ListFromTree.IsBackupAllItems is true.
        /// </summary>
        public Pellara.Office365.Exchange.Util.Tree<Browser.TreeData, string> SelectedTree { get; set; }
        public Pellara.Office365.Exchange.Util.TreeNode<Browser.TreeData, string> ParentListNode { get; set; }
        /// <summary>
        /// Raised once per item whose creation, field update or attachment upload throws in
        /// AddNewListItem.
        /// </summary>
        public int FailedCount { get; set; }
        public RestoreWorkFlow.RestoreListFromTree ListFromTree { get; set; }
        public bool IsNewList { get; set; }
        protected ListUriEx _listUriEx { get; private set; }
        public RestoreOption m_RestoreOption { get; set; }
        public string m_LocalSessionRootFolder { get; set; }
        public Dictionary<string, ContentType> DbContentTypeId2NewContentType { get; set; }
        /// <summary>
        /// Holds the server-relative path prefixes of the list on both sides and strips or adds
        /// them so the same item can be matched by its path inside the list.
        /// </summary>
        protected internal class ListUriEx
        {
            public Pellara.Office365.Util.UriEx ParentWebUrl { get; set; }
            public Pellara.Office365.Util.UriEx ParentWebRelativeUrl { get; set; }
            public Pellara.Office365.Util.UriEx ListRelativeUrlInDb { get; set; }
            public Pellara.Office365.Util.UriEx SiteCollectionUrl { get; set; }
            public Pellara.Office365.Util.UriEx ListRelativeUrlInServer { get; set; }
            public Pellara.Office365.Util.UriEx ListOldName { get; set; }
            public Pellara.Office365.Util.UriEx ListNewName { get; set; }
            public bool IsNewList { get; set; }
            /// <summary>
            /// Assumes the list lives at "&lt;web server-relative url&gt;/Lists/&lt;root folder
            /// name&gt;"; e.g. web "/Sites/Site1" and archived root folder "Tasks" give
            /// ListRelativeUrlInDb "/Sites/Site1/Lists/Tasks".
            /// </summary>
            public ListUriEx(Web parentWeb, List parentList, DbModel.ArcList parentListInDb, bool isNew)
            {
                ParentWebRelativeUrl = parentWeb.ServerRelativeUrl;
                IsNewList = isNew;
                ListNewName = parentList.RootFolder.Name;
                ListOldName = parentListInDb.RootFolderName;
                ParentWebUrl = parentWeb.Url;
                Pellara.Office365.Util.UriEx uriExSubDirInClub;
                // When Sub cannot take the web's server-relative part out of its absolute URL, the
                // constructor throws and no ListUriEx exists.
                if (Pellara.Office365.Util.UriEx.Sub(parentWeb.Url, parentWeb.ServerRelativeUrl, false, out uriExSubDirInClub))
                {
                    SiteCollectionUrl = uriExSubDirInClub;
                }
                else {
                    throw new NotSupportedException(string.Format("Need support the url [{0}]", parentWeb.Url));
                }
                this.ListRelativeUrlInDb = Pellara.Office365.Util.UriEx.Combine(Pellara.Office365.Util.UriEx.Combine(parentWeb.ServerRelativeUrl, "Lists"), parentListInDb.RootFolderName);
                this.ListRelativeUrlInServer = Pellara.Office365.Util.UriEx.Combine(Pellara.Office365.Util.UriEx.Combine(parentWeb.ServerRelativeUrl, "Lists"), ListNewName);
            }
            /// <summary>
            /// Strips the DB or server list prefix from a server-relative URL; when the "/Lists/"
            /// form does not match it retries with the prefix directly under the web, and throws
            /// when neither matches.
            /// </summary>
            public string GetListItemRelativeUrlWithoutList(string relativeUrl, bool isFromDb) {     
                Pellara.Office365.Util.UriEx uriExListItemRelativeUrl;
                if (isFromDb)
                {
                    // With isFromDb true the match uses the archived root folder name, otherwise
                    // the server list's current root folder name.
                    if (Pellara.Office365.Util.UriEx.Sub(relativeUrl, this.ListRelativeUrlInDb, true, out uriExListItemRelativeUrl))
                    {
                        return uriExListItemRelativeUrl;
                    }
                    else {
                        //it means old come from different web.
                        ListRelativeUrlInDb = Pellara.Office365.Util.UriEx.Combine(ParentWebRelativeUrl, ListOldName);
                        // Both prefixes are overwritten here and stay changed for every later
                        // call, including those made through the Selects object that shares this
                        // instance.
                        ListRelativeUrlInServer = Pellara.Office365.Util.UriEx.Combine(ParentWebRelativeUrl, ListNewName);//ListRelativeUrlInServer client program may change it.
                        if (Pellara.Office365.Util.UriEx.Sub(relativeUrl,ListRelativeUrlInDb, true, out uriExListItemRelativeUrl)) {
                            return uriExListItemRelativeUrl;
                        }
                    }
                }
                else
                {
                    if (Pellara.Office365.Util.UriEx.Sub(relativeUrl, this.ListRelativeUrlInServer, true, out uriExListItemRelativeUrl))
                    {
                        return uriExListItemRelativeUrl;
                    }
                    else {
                        // Same fallback as the DB branch, switching both stored prefixes to the
                        // form without the "Lists" segment.
                        ListRelativeUrlInServer = Pellara.Office365.Util.UriEx.Combine(ParentWebRelativeUrl, ListNewName);//ListRelativeUrlInServer client program may change it.
                        ListRelativeUrlInDb = Pellara.Office365.Util.UriEx.Combine(ParentWebRelativeUrl, ListOldName);
                        if (Pellara.Office365.Util.UriEx.Sub(relativeUrl,ListRelativeUrlInServer, true, out uriExListItemRelativeUrl)) {
                            return uriExListItemRelativeUrl;
                        }
                    }
                }
                // Reached only when the URL lies under neither the "/Lists/" prefix nor the
                // fallback prefix.
                throw new NotSupportedException(string.Format("Need support the url [{0}]", relativeUrl));
            }
            //e.g. convert /Sites/Site1/Lists/acf3e137-fe9b-494e-97c5-e914303c8b89/m1/dc19db47.jpg to /Sites/Site1/Lists/newListName/m1/dc19db47.jpg
            public string ConvertRelativeUrlFromDbToServer(string urlInDb)
            {
                // The archived path is first reduced to its part inside the list, then re-rooted
                // under the server list path.
                string listItemRelativeUrlFromList = this.GetListItemRelativeUrlWithoutList(urlInDb, true);
                return Pellara.Office365.Util.UriEx.Combine(this.ListRelativeUrlInServer, listItemRelativeUrlFromList);
            }
            /// <summary>
            /// Takes a path relative to the list, e.g. "m1/sub", and returns it under
            /// ListRelativeUrlInServer as a server-relative URL.
            /// </summary>
            internal string GetListItemUrl(Pellara.Office365.Util.UriEx addFolderUrlWithoutList)
            {
                return Pellara.Office365.Util.UriEx.Combine(this.ListRelativeUrlInServer, addFolderUrlWithoutList);
            }
        }

        /// <summary>
        /// The ListUriEx is built here, so the constructor throws when the web URL cannot be split.
        /// </summary>
        public RestoreListItem(Web parentWeb,List parentList, DbModel.ArcList parentListInDb ,bool isNewList, RestoreOption restoreOption, string localSessionRootFolder) {
            ParentWeb = parentWeb;
            ParentListInServer = parentList;
            ParentListInDb = parentListInDb;
            _listUriEx = new ListUriEx(parentWeb, parentList, parentListInDb, isNewList);
            IsNewList = isNewList;
            // Selects gets GetListItemFileUrl as a delegate, so it resolves archived paths through
            // the same folder map, which is only filled by InitAllListItemsInDb.
            _SelectItems = new Selects(GetListItemFileUrl);
            // Sharing one ListUriEx means a prefix fallback taken by either object applies to
            // both.
            _SelectItems._listUriEx = this._listUriEx;
            m_LocalSessionRootFolder = localSessionRootFolder;
            m_RestoreOption = restoreOption;
        }

        /// <summary>
        /// Top-level items (FolderPId 0) use their stored FileDirUrl; nested items use the full
        /// file URL of their parent folder. The indexer throws KeyNotFoundException when the parent
        /// folder is not in the archive, unlike the out-flag overload below.
        /// </summary>
        protected string GetListItemDirUrl(DbModel.ArcListItem listItemInDb)
        {
            if (listItemInDb.FolderPId == 0)
            {
                return listItemInDb.FileDirUrl;
            }
            else
            {
                DbModel.ArcListItem itmeOfParentFolder = this._folderIdToListItem[listItemInDb.FolderPId];
                return GetListItemFileUrl(itmeOfParentFolder);
            }
        }
        protected string GetListItemFileUrl(DbModel.ArcListItem listItemInDb) {
            bool isSuccess;
            return GetListItemFileUrl(listItemInDb, out isSuccess);
        }
        /// <summary>
        /// Builds the path recursively up the FolderPId chain; e.g. folder "A" with FolderPId 0 and
        /// FileDirUrl "/Sites/Site1/Lists/L", and an item in it named "x.txt", give
        /// "/Sites/Site1/Lists/L/A/x.txt".
        /// </summary>
        protected string GetListItemFileUrl(DbModel.ArcListItem listItemInDb, out bool isSuccess)
        {
            isSuccess = true;
            string listItemDirUrl;
            if (listItemInDb.FolderPId == 0)
            {
                listItemDirUrl = listItemInDb.FileDirUrl;
            }
            else
            {
                DbModel.ArcListItem itmeOfParentFolder;
                // A missing ancestor folder ends the walk with an empty string and isSuccess false
                // instead of throwing.
                if(!_folderIdToListItem.TryGetValue(listItemInDb.FolderPId, out itmeOfParentFolder))
                {
                    isSuccess = false;
                    return string.Empty;
                }
                listItemDirUrl = GetListItemFileUrl(itmeOfParentFolder, out isSuccess);                
            }
            // Failure from any level of the recursion comes back through isSuccess and yields an
            // empty string here.
            if (!isSuccess)
            {
                return string.Empty;

            }  
            string listItemFileUrl = string.Format("{0}/{1}", listItemDirUrl, listItemInDb.FileName);
            return listItemFileUrl;
        }
        /// <summary>
        /// Throws KeyNotFoundException if the file's ListItemId is not among the archived items.
        /// </summary>
        protected string GetFileUrl(DbModel.ArcFile file) {
            return GetListItemFileUrl(this._dictListItemId2ListItemInDb[file.ListItemId]);
        }


        protected Selects _SelectItems { get; set; }
        /// <summary>
        /// The set of archived items chosen for restore, keyed by their path inside the list as
        /// computed from the archived folder chain.
        /// </summary>
        protected class Selects {
            private Func<DbModel.ArcListItem, string> _FuncGetListItemFileUrl;
            public ListUriEx _listUriEx { get; set; }
            /// <summary>
            /// when the ParentListNode is null, this is always true.
            /// </summary>
            public bool IsAllSelected;
            /// <summary>
            /// Folders and non-folders are kept apart, but IsValid looks in both, so the split only
            /// matters for how items were added.
            /// </summary>
            protected Dictionary<Pellara.Office365.Util.UriEx, DbModel.ArcListItem> _selectedFolders = new Dictionary<Pellara.Office365.Util.UriEx, DbModel.ArcListItem>();
            protected Dictionary<Pellara.Office365.Util.UriEx, DbModel.ArcListItem> _selectedListItems = new Dictionary<Pellara.Office365.Util.UriEx, DbModel.ArcListItem>();
            internal Selects(Func<DbModel.ArcListItem, string> funcGetListItem) {
                this._FuncGetListItemFileUrl = funcGetListItem;
            }
            /// <summary>
            /// Dictionary.Add throws if the same list-relative path is added twice, so each item
            /// may be selected only once.
            /// </summary>
            public void AddListItemsToSelected(DbModel.ArcListItem listItem) {
                // The path always comes from archived data, so the DB prefix is the one stripped.
                Pellara.Office365.Util.UriEx urlOfListItem = new Pellara.Office365.Util.UriEx(this._listUriEx.GetListItemRelativeUrlWithoutList(this._FuncGetListItemFileUrl(listItem), true));
                if (listItem.FileSystemObjectType == (int)FileSystemObjectType.Folder)
                {
                    _selectedFolders.Add(urlOfListItem, listItem);
                }
                else
                {
                    _selectedListItems.Add(urlOfListItem, listItem);
                }
            }
            /// <summary>
            /// check whether the item has been selected for restoring.
            /// </summary>
            /// <param name="uriEx">url of the item relative to the list</param>
            /// <returns></returns>
            internal bool IsValid(Pellara.Office365.Util.UriEx uriEx)
            {
                if (this.IsAllSelected == true)
                {
                    return true;
                }
                if (this._selectedFolders.ContainsKey(uriEx) || this._selectedListItems.ContainsKey(uriEx))
                {
                    return true;
                }
                return false;
            }
        }
        /// <summary>
        /// Requires DbAccess, OldFieldInDb2CurrentFieldInServer and ListServiceNetWork to be set;
        /// it fills every lookup the restore uses and then decides the selection from
        /// ParentListNode or ListFromTree.
        /// </summary>
        public void InitAllListItemsInDb() {
            _listItemsInDb = DbAccess.GetListItems(ParentListInDb.Id, ParentListInDb.PID);
            int folderType = (int)FileSystemObjectType.Folder;
            _listItemFoldersInDb = _listItemsInDb.Where(m=>m.FileSystemObjectType ==folderType);
            // Only folders go into this map, which is all the FolderPId walk needs since a parent
            // must be a folder.
            _folderIdToListItem = CollectionUtil.Dic_ConvertToDictionary(_listItemFoldersInDb, m => m.Id, null);
            _newFieldInternalName2OldFieldInternalName = new Dictionary<string, string>(OldFieldInDb2CurrentFieldInServer.Count);
            foreach (var item in OldFieldInDb2CurrentFieldInServer)
            {
                _newFieldInternalName2OldFieldInternalName.Add(item.Value.InternalName, item.Key);
            }
            // Server items are loaded once here; RestoreListItems and InitFolders use this
            // snapshot rather than reloading.
            this._listItemsInServer = ListServiceNetWork.LoadListItems(ParentListInServer);
            this._listItemFoldersInServer = (from m in _listItemsInServer
                                             where m.FileSystemObjectType == Microsoft.SharePoint.Client.FileSystemObjectType.Folder
                                             select m);

            _dirId2ListItems = Db.ArcListItemEx.GetAllListItemsForFolder(this._listItemsInDb);
            _dictAllListItemPId2ListItemInDb = CollectionUtil.Dic_ConvertToDictionary(_listItemsInDb, l => l.PID, null, null);
            _dictListItemId2ListItemInDb = CollectionUtil.Dic_ConvertToDictionary(_listItemsInDb, l => l.Id, null, null);
            if (this.ParentListNode != null)
            {
                // ItsChildSelected means only some children of the list are chosen, so each child
                // node is resolved and added individually.
                if (this.ParentListNode.Data.SelectType == Util.SelectType.ItsChildSelected)
                {
                    foreach (var childNode in ParentListNode.Childrens)
                    {
                        InitAllListItemsInDb(childNode);
                    }
                }
                else if (this.ParentListNode.Data.SelectType == Util.SelectType.ItsParentSelected || this.ParentListNode.Data.SelectType == Util.SelectType.DirectSelect)
                {
                    _SelectItems.IsAllSelected = true;
                }
                else {
                    throw new NotSupportedException("Not support the select type.");
                }
            }
            else {
                // With no tree node, a whole-list backup is the only case accepted; anything else
                // throws.
                if (this.ListFromTree.IsBackupAllItems == true)
                {
                    _SelectItems.IsAllSelected = true;
                }
                else
                {
                    throw new NotSupportedException("Program error.");
                }
            }
        }

        /// <summary>
        /// Adds the item named by one tree node, then either descends into its chosen child nodes
        /// or, for a directly or inherited selected folder, adds every archived descendant.
        /// </summary>
        private void InitAllListItemsInDb(Pellara.Office365.Exchange.Util.TreeNode<Browser.TreeData, string> child) {
            Browser.TreeData dataOfTreeNode = child.Data;
            // The indexer throws KeyNotFoundException when the node's Pid has no archived item.
            DbModel.ArcListItem selectedItem = _dictAllListItemPId2ListItemInDb[dataOfTreeNode.Data.Pid];
            _SelectItems.AddListItemsToSelected(selectedItem);
            if (dataOfTreeNode.SelectType == Util.SelectType.ItsChildSelected)
            {                
                // A partly selected non-folder, or a folder with no child nodes, contributes only
                // itself.
                if (selectedItem.FileSystemObjectType == (int)FileSystemObjectType.Folder)
                {
                    if (child.Childrens.Count > 0)
                    {
                        foreach (var childOfChildren in child.Childrens)
                        {
                            InitAllListItemsInDb(childOfChildren);
                        }
                    }
                }
            }
            else if (dataOfTreeNode.SelectType == Util.SelectType.DirectSelect || dataOfTreeNode.SelectType == Util.SelectType.ItsParentSelected)
            {
                // A selected folder's contents are taken from the archive rather than from the
                // tree, so child nodes under it are not visited.
                if (selectedItem.FileSystemObjectType == (int)FileSystemObjectType.Folder)
                {
                    var allDescendents = GetAllDesendents(selectedItem);
                    foreach (var desendent in allDescendents) { 
                        _SelectItems.AddListItemsToSelected(desendent);
                    }
                }
            }
            else {
                throw new NotSupportedException();
            }
        }
        /// <summary>
        /// Breadth-first walk over _dirId2ListItems; e.g. folder 1 holding file 2 and folder 3,
        /// with folder 3 holding file 4, yields 2, 3, 4, and the starting folder itself is not
        /// included.
        /// </summary>
        private IEnumerable<DbModel.ArcListItem> GetAllDesendents(DbModel.ArcListItem listItemOfFolder) {
            int id = listItemOfFolder.Id;
            Queue<int> queue = new Queue<int>();
            queue.Enqueue(id);
            List<DbModel.ArcListItem> descendents = new List<DbModel.ArcListItem>();
            while (queue.Count > 0)
            {
                int dirId = queue.Dequeue();
                List<DbModel.ArcListItem> listItems = null;
                // Folders with no entry in the map are treated as empty.
                if (this._dirId2ListItems.TryGetValue(dirId, out listItems))
                {
                    foreach (var listItem in listItems) {
                        descendents.Add(listItem);
                        if (listItem.FileSystemObjectType == (int)FileSystemObjectType.Folder)
                        {
                            queue.Enqueue(listItem.Id);
                        }
                    }                    
                }
            }

            return descendents;
        }

        /// <summary>
        /// Generic form of the key comparison in RestoreListItems: both sides are keyed by the
        /// supplied functions and their key sets compared into existing, added and removed key
        /// lists.
        /// </summary>
        protected void RestoreInformation<TKey,TInServer,TInDb>(IEnumerable<TInServer> dataInServer, IEnumerable<TInDb> dataInDb, Func<TInServer, TKey> funGetKeyForServer, Func<TInDb, TKey> funcGetKeyForDb)
        {
            Dictionary<TKey, TInDb> dictKey2Items = CollectionUtil.Dic_ConvertToDictionary(dataInDb, funcGetKeyForDb, null, null);
            Dictionary<TKey, TInServer> listitemsUri2listItems = CollectionUtil.Dic_ConvertToDictionary(dataInServer, funGetKeyForServer, null, null);
            List<TKey> existListItemUris, addListItemUris;
            List<TKey> removeListItemUris;
            CollectionUtil.Dic_CompareTwoDictionary(listitemsUri2listItems, dictKey2Items.Keys, out existListItemUris, out addListItemUris, out removeListItemUris);
        }
        public virtual void RestoreListItems()
        {            
            //ListItem all database's filter list item and get all backed up attachment for the item first.
            this.DbAccess.GetListItemAttachments(ParentListInDb.Id, ParentListInDb.PID);
            // Server items are keyed by their FileRef with the server list prefix stripped, so
            // they line up with archived paths stripped of the DB prefix; duplicate keys make the
            // conversion throw.
            Dictionary<Pellara.Office365.Util.UriEx, Microsoft.SharePoint.Client.ListItem> dictListitemUri2listItemInServer
                = CollectionUtil.Dic_ConvertToDictionary(_listItemsInServer, l => new Pellara.Office365.Util.UriEx(_listUriEx.GetListItemRelativeUrlWithoutList(l.FieldValues["FileRef"].ToString(), false)), null, null);
            Dictionary<Pellara.Office365.Util.UriEx, DbModel.ArcListItem> dictListItemUri2ListItemInDb = new Dictionary<Pellara.Office365.Util.UriEx, DbModel.ArcListItem>();
            // Archived items whose folder chain cannot be resolved are skipped here and so are
            // never restored or updated.
            foreach (var listItem in _listItemsInDb)
            {
                bool isSuccess = true;
                var fileUrl = GetListItemFileUrl(listItem, out isSuccess);
                if (!isSuccess)
                {
                    continue;
                }
                Pellara.Office365.Util.UriEx uri = new Pellara.Office365.Util.UriEx(_listUriEx.GetListItemRelativeUrlWithoutList(fileUrl.ToString(), true));
                // Two archived items resolving to the same path make Add throw and abort the
                // restore.
                dictListItemUri2ListItemInDb.Add(uri, listItem);
            } 
            //Collection how many list item has been deleted and how many list item has been added.
            List<Pellara.Office365.Util.UriEx> existListItemUris, addListItemUris;
            List<Pellara.Office365.Util.UriEx> removeListItemUris;
            // Runs before the comparison and before any folder or item is written.
            this.BeforeUpdateListItems();
            // The add list is later indexed into the DB dictionary and the existing list into
            // both, so they hold archived-only and shared paths respectively.
            CollectionUtil.Dic_CompareTwoDictionary(dictListitemUri2listItemInServer, dictListItemUri2ListItemInDb.Keys, out existListItemUris, out addListItemUris, out removeListItemUris);

            // Must come before AddListItems, so folder creation can find folders that already
            // exist on the server.
            this.InitFolders();
            // Additions run before updates, so items created here are not passed to
            // UpdateExistItems, whose list was computed beforehand.
            this.AddListItems(addListItemUris, dictListitemUri2listItemInServer, dictListItemUri2ListItemInDb);
            this.UpdateExistItems(existListItemUris, dictListItemUri2ListItemInDb, dictListitemUri2listItemInServer);
        }
        /// <summary>
        /// Empty hook; derived classes override it to write archived values onto items that exist
        /// on both sides.
        /// </summary>
        protected virtual void UpdateExistItems(List<Pellara.Office365.Util.UriEx> existListItemUris, Dictionary<Pellara.Office365.Util.UriEx, DbModel.ArcListItem> dictListItemUri2ListItemInDb, Dictionary<Pellara.Office365.Util.UriEx, Microsoft.SharePoint.Client.ListItem> dictListitemUri2listItemInServer) { 
        }

        /// <summary>
        /// Server folders keyed by server-relative URL; starts with the list root and existing
        /// folders, and grows as folders are created.
        /// </summary>
        protected Dictionary<Pellara.Office365.Util.UriEx, Folder> _existFolders = new Dictionary<Pellara.Office365.Util.UriEx, Folder>();
        /// <summary>
        /// Paths inside the list of selected archived folders missing from the server; also used to
        /// keep folders out of plain item creation.
        /// </summary>
        protected HashSet<Pellara.Office365.Util.UriEx> _CreatedFolders = new HashSet<Pellara.Office365.Util.UriEx>();

        /// <summary>
        /// Dictionary.Add throws on a repeated key, so a second call on the same instance fails
        /// when the root folder is added again.
        /// </summary>
        private void InitFolders() {
            _existFolders.Add(ParentListInServer.RootFolder.ServerRelativeUrl, this.ParentListInServer.RootFolder);
            foreach (var listItem in _listItemsInServer)
            {
                if (listItem.FileSystemObjectType == FileSystemObjectType.Folder)
                {
                    _existFolders.Add(listItem.Folder.ServerRelativeUrl, listItem.Folder);
                }
            }
        }

        /// <summary>
        /// Collects every selected missing folder, then creates them shortest path first; e.g. "A"
        /// (length 1) comes before "A/B" (length 3), so a parent exists before its child.
        /// </summary>
        protected void AddFolders(List<Pellara.Office365.Util.UriEx> addListItemUris,Dictionary<Pellara.Office365.Util.UriEx, Microsoft.SharePoint.Client.ListItem> dictListitemUri2listItemInServer, Dictionary<Pellara.Office365.Util.UriEx, DbModel.ArcListItem> dictListItemUri2ListItemInDb)
        {
            int fileSystemObjectTypeOfFolder = (int)FileSystemObjectType.Folder;
            foreach (var addListItemUri in addListItemUris) {
                DbModel.ArcListItem listItemInDb = dictListItemUri2ListItemInDb[addListItemUri];
                if (this._SelectItems.IsValid(addListItemUri) == true && listItemInDb.FileSystemObjectType == fileSystemObjectTypeOfFolder)
                {
                    _CreatedFolders.Add(addListItemUri);
                }
            }
            foreach (var addListItemUri in _CreatedFolders.OrderBy(m=>m.Length))
            {
                this.AddFolder(addListItemUri, dictListitemUri2listItemInServer, dictListItemUri2ListItemInDb);  
            }
        }
        /// <summary>
        /// Returns the server folder for a path inside the list, creating it and, recursively, any
        /// missing parent, and applies the archived folder's field values to the new folder's list
        /// item.
        /// </summary>
        private Folder AddFolder(Pellara.Office365.Util.UriEx addFolderUrlWithoutList, Dictionary<Pellara.Office365.Util.UriEx, Microsoft.SharePoint.Client.ListItem> dictListitemUri2listItemInServer, Dictionary<Pellara.Office365.Util.UriEx, DbModel.ArcListItem> dictListItemUri2ListItemInDb)
        {
            string folderUrlToAdd = _listUriEx.GetListItemUrl(addFolderUrlWithoutList);
            Folder folder;
            // A folder already created, whether by an earlier call or by a parent recursion, is
            // returned without another server call.
            if (_existFolders.TryGetValue(folderUrlToAdd, out folder))
            {
                return folder;
            }
            var listItemInDb = dictListItemUri2ListItemInDb[addFolderUrlWithoutList];
            string listItemDirUrl = GetListItemDirUrl(listItemInDb);
            // The archived parent directory is mapped to its server location, e.g.
            // "/Sites/Site1/Lists/<old>/m1" to "/Sites/Site1/Lists/<new>/m1".
            string relativeUrlInServer = _listUriEx.ConvertRelativeUrlFromDbToServer(listItemDirUrl);
            Folder parentFolderInServer;
            if (!_existFolders.TryGetValue(relativeUrlInServer, out parentFolderInServer))
            {
                // The parent is created through the same method, so it must also have an archived
                // entry at that path or the dictionary lookup throws.
                string listItemRelativeUrlInList = _listUriEx.GetListItemRelativeUrlWithoutList(relativeUrlInServer, false);
                parentFolderInServer = this.AddFolder(listItemRelativeUrlInList, dictListitemUri2listItemInServer, dictListItemUri2ListItemInDb);
                _existFolders[relativeUrlInServer] = parentFolderInServer;
            }
            folder = ListServiceNetWork.CreateFolder(parentFolderInServer, folderUrlToAdd);
            Microsoft.SharePoint.Client.ListItem serverItemOFNewFolder = folder.ListItemAllFields;
            // Field values are written right after creation, so a failure here aborts the whole
            // folder pass rather than being counted like item failures.
            this.UpdateListItem(ParentListInServer, serverItemOFNewFolder, listItemInDb);
            _existFolders.Add(folderUrlToAdd, folder);
            return folder;
        }
        /// <summary>
        /// Folders are created first so every non-folder item has its parent folder on the server
        /// before it is added.
        /// </summary>
        protected virtual void AddListItems(List<Pellara.Office365.Util.UriEx> addListItemUris, Dictionary<Pellara.Office365.Util.UriEx, Microsoft.SharePoint.Client.ListItem> dictListitemUri2listItemInServer, Dictionary<Pellara.Office365.Util.UriEx, DbModel.ArcListItem> dictListItemUri2ListItemInDb)
        {
            this.AddFolders(addListItemUris, dictListitemUri2listItemInServer, dictListItemUri2ListItemInDb);
            foreach (var addListItemUri in addListItemUris)
            {
                DbModel.ArcListItem addListItemInDb = dictListItemUri2ListItemInDb[addListItemUri];
                // Skips unselected items and the folders AddFolders has already handled.
                if (this._SelectItems.IsValid(addListItemUri) == true && !_CreatedFolders.Contains(addListItemUri))
                {
                    string listItemDirUrl = GetListItemDirUrl(addListItemInDb);
                    // The item is placed in its parent's server folder, translated from the
                    // archived directory path.
                    string parentFolderUrlInServer =  _listUriEx.ConvertRelativeUrlFromDbToServer(listItemDirUrl);
                    this.AddNewListItem(addListItemInDb, parentFolderUrlInServer);
                }
            }
        }
        /// <summary>
        /// Creates the item, writes its fields, then uploads attachments; any exception is counted
        /// and logged and the loop moves on, leaving whatever was created before the failure.
        /// </summary>
        protected virtual void AddNewListItem(DbModel.ArcListItem arcListItemInDb, string newListItemParentFolderUrl) {
            try
            {
                Microsoft.SharePoint.Client.ListItem newItem = this.AddListItem(ParentListInServer, arcListItemInDb, newListItemParentFolderUrl);
                this.UpdateListItem(ParentListInServer, newItem, arcListItemInDb);
                this.AddListItemAttachments(arcListItemInDb, newItem);
            }
            catch (Exception exp)
            {
                this.FailedCount++;
                Pellara.Office365.Log.LogFactory.LogInstance.WriteException(Pellara.Office365.Log.LogLevel.Error,string.Format("Add item [{0}] failed",arcListItemInDb.FileUrl), exp, true);
            }

        }
        protected virtual void BeforeUpdateListItems()
        {

        }
        /// <summary>
        /// Fetches the list's archived attachments and keeps those whose ListItemId matches this
        /// item; the query runs for every restored item.
        /// </summary>
        private void AddListItemAttachments(DbModel.ArcListItem arcListItemInDb, ListItem item)
        {
            IEnumerable<DbModel.ArcAttachment> attachments = from m in this.DbAccess.GetListItemAttachments(ParentListInDb.Id, ParentListInDb.PID)
                                                     where m.ListItemId == arcListItemInDb.Id
                                                     select m;
            foreach (var attachmentInDb in attachments)
            {
                Network.Utils.File.LocalFileInfo localAttachmentFileInfo = GetLocalAttachmentFileInfo(attachmentInDb);
                this.AddListItemAttachment_One(item, localAttachmentFileInfo);
                
            }
        }
        /// <summary>
        /// The local path is the session root followed by the attachment's server-relative URL with
        /// "/" turned into "\"; e.g. root "C:\s" and "/Sites/S1/Lists/L/Attachments/5/a.txt" give
        /// "C:\s\Sites\S1\Lists\L\Attachments\5\a.txt" and file name "a.txt".
        /// </summary>
        private EvroZa.Network.Utils.File.LocalFileInfo GetLocalAttachmentFileInfo(DbModel.ArcAttachment attachment)
        {
            EvroZa.Network.Utils.File.LocalFileInfo fileInfo = new Network.Utils.File.LocalFileInfo();
            string relativeRoot = attachment.ServerRelativeUrl;
            int workIndex = relativeRoot.LastIndexOf('/');
            // Plain concatenation, so the root is expected to have no trailing separator to avoid
            // a doubled one.
            fileInfo.m_LocalFilePath = string.Format("{0}{1}", m_LocalSessionRootFolder, relativeRoot);
            fileInfo.m_LocalFileName = relativeRoot.Substring(workIndex + 1);
            fileInfo.m_LocalFilePath = fileInfo.m_LocalFilePath.Replace("/", "\\");
            return fileInfo;
        }
        /// <summary>
        /// Uploads one local file as an attachment through a pooled client context for the parent
        /// web, sending the query while the stream is still open.
        /// </summary>
        private void AddListItemAttachment_One(Microsoft.SharePoint.Client.ListItem item, Network.Utils.File.LocalFileInfo localAttachmentFileInfo)
        {
            var filePath = localAttachmentFileInfo.m_LocalFilePath;
            var fileName = localAttachmentFileInfo.m_LocalFileName;
            Network.SharePointContextPoolForThread.GetInstance().ExecuteQuery(ParentWeb.Url,
                   context =>
                   {
                       SafeFileHandle fileHandle = null;
                       try
                       {
                           using (Stream fs = Pellara.Office365.Exchange.Util.IOEx.CreateFileStream(filePath, true, out fileHandle))
                           {
                               Microsoft.SharePoint.Client.AttachmentCreationInformation attachInfo = new AttachmentCreationInformation();
                               attachInfo.FileName = fileName;
                               attachInfo.ContentStream = fs;
                               Microsoft.SharePoint.Client.Attachment att = item.AttachmentFiles.Add(attachInfo);
                               context.Load(att);
                               context.ExecuteQuery();
                           }
                       }
                       finally
                       {
                           // The handle from CreateFileStream is released in finally, so it is
                           // freed even when the upload query throws.
                           if (fileHandle != null)
                           {
                               Pellara.Office365.Exchange.Util.IOEx.SafeHandleDisposal(fileHandle);
                           }
                       }


                   }, "AddListItemAttachment_One : localFilePath:{0}", filePath);
        }

        /// <summary>
        /// Creates the item in the given server folder with the archived object type; only lists
        /// that ListExtension.IsDocument accepts get the archived DisplayName as leaf name.
        /// </summary>
        private ListItem AddListItem(List newList, DbModel.ArcListItem addListInDb,string parentfolderUrl)
        {

            ListItemCreationInformation info = new Microsoft.SharePoint.Client.ListItemCreationInformation();
            info.UnderlyingObjectType = (FileSystemObjectType)addListInDb.FileSystemObjectType;
            info.FolderUrl = parentfolderUrl;
            if (EvroZa.Util.ListExtension.IsDocument(newList.BaseTemplate))
            {
                info.LeafName = addListInDb.DisplayName;
            }
            
            Microsoft.SharePoint.Client.ListItem newItem = ListServiceNetWork.AddListItem(info, newList);
            return newItem;
        }

        protected ListItem UpdateListItem(List newList, ListItem listItem, DbModel.ArcListItem addListInDb)
        {
            // The property callback is handed to ListServiceNetWork.UpdateListItem, which receives
            // the item and applies the archived values to it.
            listItem = ListServiceNetWork.UpdateListItem(listItem, newList, li=>UpdateListItemProperties(li, addListInDb, newList));
            return listItem;
        }
        /// <summary>
        /// pay attention method name. it will update all fields.
        /// </summary>
        /// <param name="li"></param>
        /// <param name="addListItemInDb"></param>
        /// <param name="newList"></param>
        /// <returns>return true, some value is changed. false is not changed.</returns>
        protected virtual bool UpdateListItemProperties(ListItem li, DbModel.ArcListItem addListItemInDb, List newList)
        {
            DbModel.ArcListItemData listData = this.DbAccess.GetListItemData(ParentListInDb.Id, ParentListInDb.PID, addListItemInDb.Id);            
            bool isSomethingChanged = false;
            var fieldValues = JsonConvert.DeserializeObject<List<Network.Model.ValuesOfField>>(listData.FieldValues).ToDictionary(m => m.FieldKey);
            foreach (Field field in newList.Fields)
            {
                // Read-only fields are skipped unless they are among the author, editor, date,
                // title and file-type fields that must be restored.
                if (field.ReadOnlyField == true && !NeedRestoreFields.Contains(field.InternalName))
                {
                    continue;
                }
                string oldInternalName = string.Empty;
                // The server field is matched to its archived column through the reverse name map;
                // fields without an archived counterpart are only logged.
                if (_newFieldInternalName2OldFieldInternalName.TryGetValue(field.InternalName, out oldInternalName))
                {
                    Network.Model.ValuesOfField fieldValue;
                    if (fieldValues.TryGetValue(oldInternalName, out fieldValue))
                    {
                        var fieldType = fieldValue.FieldType;
                        var parser = Network.Model.ValueParser.GetInstance(fieldType);
                        Network.Model.ValuesOfField currentValue = parser.SerializeValue(field.InternalName, li[field.InternalName], field);
                        isSomethingChanged |= Pellara.Office365.Util.CompareUtil.Compare(currentValue.ToString(), fieldValue.ToString(), () =>
                        {
                            object value = parser.DeserializeValue(fieldValue);
                            if (value != null)
                            {
                                // Archived DateTime values are parsed and converted to UTC before
                                // being written.
                                if (fieldType == FieldType.DateTime)
                                {
                                    value = DateTime.Parse(value.ToString()).ToUniversalTime();
                                }
                                li[field.InternalName] = value;
                            }
                        });
                    }
                }
                else {
                    Pellara.Office365.Log.LogFactory.LogInstance.WriteInfo("can't find field", " can't find field [{0}]", field.InternalName);
                }
            }
            // The archived ContentTypeId is mapped to the content type now on the server; the
            // indexer throws when no mapping exists for it.
            string oldContentTypeId = Network.Model.ValuesOfField.GetStringValue("ContentTypeId", fieldValues);
            string newContentTypeId = this.DbContentTypeId2NewContentType[oldContentTypeId].Id.StringValue;
            isSomethingChanged |= Pellara.Office365.Util.CompareUtil.Compare(newContentTypeId, li["ContentTypeId"].ToString(), () => {                
                li["ContentTypeId"] = newContentTypeId;
            });            
            return isSomethingChanged;
        }
        /// <summary>
        /// Walks the same fields as UpdateListItemProperties but writes only "Modified", returning
        /// true when an archived non-null value for it was set.
        /// </summary>
        protected virtual bool UpdateListItemSpecificProperties(ListItem li, DbModel.ArcListItem addListItemInDb, List newList ) {
            DbModel.ArcListItemData listData = this.DbAccess.GetListItemData(ParentListInDb.Id, ParentListInDb.PID, addListItemInDb.Id);
            bool isSomethingChanged = false;
            var fieldValues = JsonConvert.DeserializeObject<List<Network.Model.ValuesOfField>>(listData.FieldValues).ToDictionary(m => m.FieldKey);
            foreach (Field field in newList.Fields)
            {
                if (field.ReadOnlyField == true && !NeedRestoreFields.Contains(field.InternalName))
                {
                    continue;
                }
                Network.Model.ValuesOfField fieldValue;
                string oldInternalName = string.Empty;
                if (!_newFieldInternalName2OldFieldInternalName.TryGetValue(field.InternalName, out oldInternalName))
                {
                    continue;
                }
                if (!fieldValues.TryGetValue(oldInternalName, out fieldValue))
                {
                    continue;
                }
                var fieldType = fieldValue.FieldType;
                var parser = Network.Model.ValueParser.GetInstance(fieldType);
                parser.SerializeValue(field.InternalName, li[field.InternalName], field);
                object value = parser.DeserializeValue(fieldValue);
                if (value != null && field.InternalName == "Modified")
                {
                    li[field.InternalName] = value;
                    isSomethingChanged = true;
                }
            }
            return isSomethingChanged;
        }

        /// <summary>
        /// Read-only fields that are still written during restore, so authorship, timestamps, title
        /// and file type follow the archived values.
        /// </summary>
        private static HashSet<string> NeedRestoreFields = new HashSet<string> { "HTML_x0020_File_x0020_Type", "Editor" , "Author" , "Title" , "Created" , "Modified" };

    }

}
