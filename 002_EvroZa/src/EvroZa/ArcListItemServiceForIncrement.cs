/*
 * Applies incremental-backup decisions to single list items and records backed-up items in the
 * database. DoForListItem reads the item, list and web change reasons from IncrementCache and
 * takes one of three paths: drop a deleted item's database rows, re-back up a changed item, or
 * skip it. Re-backup first removes the item's old local files and database row, calls the base
 * backup, and moves the local folder of a renamed folder. SaveListItem stores the item row, file,
 * versions and attachments, unless the list or web is newly added or incomplete. Thread-static
 * state is shared with ArcListServiceForIncrement, which sets OldListInDb and FolderUrl2ListItem,
 * and Init clears it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using static Pellara.Office365.CollectionUtil;
using Pellara.Office365.Exchange.Util;
using Pellara.Office365.Log;
using Pellara.Office365.Util;
using EvroZa.Db;
using EvroZa.DbModel;
using EvroZa.Model;
using EvroZa.Network.Model;
using EvroZa.Network.Utils;
using EvroZa.Service;
using EvroZa.Util;
using EvroZa.Utils;

namespace EvroZa
{
    /// <summary>
    /// Overrides the base backup service's per-item steps so that unchanged items are skipped and
    /// changed ones replace their earlier backup.
    /// </summary>
    class ArcListItemServiceForIncrement : DefaultArcListItemServiceForBackup
    {

        /// <summary>
        /// Database record of the list being processed, assigned by ArcListServiceForIncrement; its
        /// Id and PID key every query and delete of old item rows. Being ThreadStatic, each thread
        /// sees only the value set on that thread.
        /// </summary>
        [ThreadStatic]
        public static ArcList OldListInDb = null;


        /// <summary>
        /// Maps a folder item id to its change tracker for the current list. It is loaded only
        /// while null, so Init must clear it before another list, or the first list's folders stay
        /// in use.
        /// </summary>
        [ThreadStatic]
        private static Dictionary<int, ArcListItemChanges> folderListItemId2FolderListItem = null;

        /// <summary>
        /// Item built by the latest SaveListItem call; the folder-rename step in DoForListItem
        /// reads it to update the folder map.
        /// </summary>
        [ThreadStatic]
        static ArcListItem RenameNewItem = null;

        /// <summary>
        /// Stored database row of the item DoForListItem is handling; null when the item was never
        /// backed up.
        /// </summary>
        [ThreadStatic]
        static ArcListItem OldListItem = null;


        /// <summary>
        /// folder dir url to derectoryList item
        /// </summary>
        [ThreadStatic]
        public static Dictionary<string, ArcListItemWithClientObject> FolderUrl2ListItem = null;

        /// <summary>
        /// Clears every thread-static field of both incremental services, so the next pass reloads
        /// folders and list records instead of reusing another list's.
        /// </summary>
        public void Init()
        {
            ArcListItemServiceForIncrement.RenameNewItem = null;
            ArcListItemServiceForIncrement.folderListItemId2FolderListItem = null;
            ArcListItemServiceForIncrement.OldListItem = null;
            ArcListItemServiceForIncrement.OldListInDb = null;
            ArcListItemServiceForIncrement.FolderUrl2ListItem = null;
            ArcListServiceForIncrement.OldListInDb = null;
        }

        void InitFolderListId2FolderListItem(Guid listId)
        {
            if (folderListItemId2FolderListItem == null)
            {
                // Only folder rows are loaded, because only folders appear as parents when paths
                // are rebuilt from FolderPId.
                folderListItemId2FolderListItem = DbAccessForIncrement
                    .QueryListItemByType(listId, (int)Microsoft.SharePoint.Client.FileSystemObjectType.Folder)
                    .Select(m => new ArcListItemChanges(m))
                    .ToList()
                    .ConvertToDictionary(m => m.Id);
            }
        }

        /// <summary>
        /// Rebuilds an item's URL from stored data by walking FolderPId up through the folder map,
        /// using each parent's latest item so renamed parents give their new name. Example: item
        /// "a.txt" with FolderPId 5, folder 5 named "Docs" with FolderPId 0 and FileDirUrl
        /// "/sites/x/Lib", gives "/sites/x/Lib/Docs/a.txt". A FolderPId that is missing from the
        /// map makes the dictionary indexer throw KeyNotFoundException.
        /// </summary>
        string GetFileOrFolderUrlInDb(ArcListItem listItem, bool isRecuise = false)
        {
            string listUrl;
            if (listItem.FolderPId != 0)
            {
                var parentListItem = folderListItemId2FolderListItem[listItem.FolderPId].GetListItem();
                listUrl = GetFileOrFolderUrlInDb(parentListItem, true);
            }
            else
            {
                // FolderPId 0 marks an item directly under the list root, so its own stored
                // directory is the base of the path.
                listUrl = listItem.FileDirUrl;
            }

            return $"{listUrl}/{listItem.FileName}";
        }

        DataAccessForIncrement DbAccessForIncrement = new DataAccessForIncrement();
        public ArcListItemServiceForIncrement(UriEx rootUrl, string rootFolder) : base(rootUrl, rootFolder)
        {

        }



        /// <summary>
        /// Decides whether an item is deleted, backed up again or skipped. Re-backup removes the
        /// previous local copy and database row first, because the base backup only adds.
        /// </summary>
        public override void DoForListItem(IArcWeb parentWeb, IArcList parentList, IArcListItem listItem, SelectType parentListSelectType, ITaskManager taskManager)
        {
            // Must run first: GetFileOrFolderUrlInDb and the rename step index into this map.
            InitFolderListId2FolderListItem(parentList.Id);


            ChangeReason listItemChangeReason;
            var listItemNeedDeal = IncrementCache.Instance.IsListItemNeedDeal(parentList, listItem, out listItemChangeReason);

            ChangeReason listChangeReason;
            // Only the out reasons of the list and web checks are used; their boolean results are
            // ignored.
            IncrementCache.Instance.IsListNeedDeal(parentList.Id, true, out listChangeReason);

            ChangeReason webChangeReason;
            IncrementCache.Instance.IsWebNeedDeal(parentWeb.Id, parentWeb.Url, true, out webChangeReason);

            LogFactory.LogInstance.WriteProg($"[Inc][GetFlag] item [{((IArcListItemEx)listItem).RelativeUrl}][{listItem.Id}] of list [{parentList.Title}][{parentWeb.Url}][{parentList.Id}]. webreason:[{webChangeReason}], listreason:[{listChangeReason}], listitemReason:[{listItemChangeReason}]");

            bool isParentFolderRestore = false;           
            // The recycle-bin walk runs only when no other condition already forces a backup.
            if (false == listItemNeedDeal && false == listChangeReason.IsAdd() && false == webChangeReason.IsAdd() && false == webChangeReason.IsIncompleted() && false == listChangeReason.IsIncompleted() )
            {
                //如果该item所在的文件夹从回收站进行了恢复，那么需要对文件进行备份，并非备份文件夹
                isParentFolderRestore = isFolderRestoreFromRecycleBin(parentList, listItem);
            }


            //如果listItem的changeReason是删除的话，说明list item对应的item需要执行删除的操作。
            if(listItemChangeReason.IsFlag(ChangeReason.Delete))
            {
                // Deleted items return before any backup logic. OldListInDb.PID is read here, so
                // the list record must already be set for this thread.
                LogFactory.LogInstance.WriteInfo($"[Inc][Deleted] item [{((IArcListItemEx)listItem).RelativeUrl}][{listItem.Id}] of list [{parentList.Title}][{parentWeb.Url}][{parentList.Id}] deleted start.");

                DbAccessForIncrement.DeleteListItemInCompleted(parentList.Id, listItem.Id);

                DbAccessForIncrement.DeleteListItem(parentList.Id, OldListInDb.PID, listItem.Id);

                LogFactory.LogInstance.WriteInfo($"[Inc][Deleted] item [{((IArcListItemEx)listItem).RelativeUrl}][{listItem.Id}] of list [{parentList.Title}][{parentWeb.Url}][{parentList.Id}] deleted end.");

                return;
            }

            // Any added or incomplete list or web forces every one of its items through backup,
            // even if the item itself shows no change.
            if (listItemNeedDeal || listChangeReason.IsAdd()  || webChangeReason.IsAdd()
                || isParentFolderRestore || listChangeReason.IsIncompleted() || webChangeReason.IsIncompleted())
            {
                LogFactory.LogInstance.WriteDebug($"[Inc][Backup] item [{((IArcListItemEx)listItem).RelativeUrl}][{listItem.Id}] of list [{parentList.Title}][{parentWeb.Url}][{parentList.Id}]. webreason:[{webChangeReason}], listreason:[{listChangeReason}], listitemReason:[{listItemChangeReason}], isParentFolderRestore:[{isParentFolderRestore}].");

                //修改为之后备份的pid，防止在Do for ListItem的过程中list记录对应的pid被修改了
                if (OldListInDb != null)
                {
                    // Uses the stored PIDs so that rows written during base backup join the list
                    // record currently in the database.
                    parentList.PID = OldListInDb.PID;
                    parentWeb.PID = OldListInDb.ParentWebPId;
                }
                // The old row is cleared only when the item existed before and no add, incomplete
                // or restore condition applies. In those cases the item is treated as brand new
                // and nothing old is removed.
                OldListItem = DbAccessForIncrement.QueryListItem(parentList.Id, listItem.Id);
                //变化为add的list item只能执行添加操作。
                if (null != OldListItem && false == listChangeReason.IsAdd() && false == listItemChangeReason.IsAdd() && false == webChangeReason.IsAdd() && false == webChangeReason.IsIncompleted() && false == listChangeReason.IsIncompleted()  && false == isParentFolderRestore)
                {
                    // Only file items have local content removed here; folders lose only their
                    // database row.
                    if (OldListItem.FileSystemObjectType == (int)Microsoft.SharePoint.Client.FileSystemObjectType.File)
                    {
                        // Each attachment's local path is its ServerRelativeUrl with '/' turned
                        // into '\' and trimmed, appended straight to RootFolder; the file name is
                        // then joined onto that path's parent directory.
                        var attachList = DbAccessForIncrement.QueryAttachments(OldListInDb.Id, OldListInDb.PID, listItem.Id);
                        if (attachList.Count() > 0)
                        {
                            foreach (var attach in attachList)
                            {
                                var fileLocalFolder = attach.ServerRelativeUrl.Replace('/', '\\').Trim('\\');
                                IOEx.FileDelete(IOEx.PathCombine(IOEx.GetParentDirectory($"{RootFolder}{fileLocalFolder}", false) , attach.FileName), false);
                            }
                        }

                        if (parentList.IsDocument())
                        {
                            // More than one stored file for an item throws NotSupportedException
                            // and stops this item before its row is deleted.
                            var files =
                                DbAccessForIncrement.QueryFiles(OldListInDb.Id, OldListInDb.PID, listItem.Id);
                            //断言，每个list item只能对应一个文件或者没有
                            if (files.Count() > 1)
                            {
                                throw new NotSupportedException("File must be less than 2.");
                            }

                            // Versions are queried once per item and removed next to the main file
                            // under the name "{VersionLabel}_{Name}". For example, label "2.0" of
                            // "a.docx" gives "2.0_a.docx".
                            var versions = DbAccessForIncrement.QueryFileVersions(OldListInDb.Id, OldListInDb.PID, listItem.Id);


                            foreach (var file in files)
                            {
                                string folderLocalPath;


                                // The path comes from the old database row and the folder map, so
                                // it points to where the last backup wrote the file, with any
                                // renames already recorded in this run applied.
                                string fileOrFolderUrl = GetFileOrFolderUrlInDb(OldListItem);
                                // GetFileLocalPath returns the file's path and outputs its folder,
                                // which the version deletes below reuse.
                                IOEx.FileDelete(file.GetFileLocalPath(fileOrFolderUrl, RootFolder, out folderLocalPath), false);

                                foreach (var fileversion in versions)
                                {
                                    IOEx.FileDelete(IOEx.PathCombine(folderLocalPath, $"{fileversion.VersionLabel}_{file.Name}"), false);
                                }
                            }


                        }
                    }



                    // The old row is deleted after its local files, because the paths above are
                    // derived from it.
                    DbAccessForIncrement.DeleteListItem(parentList.Id, OldListInDb.PID, listItem.Id);
                }

                // Incomplete markers are cleared before the base backup so that a fresh attempt
                // starts without them.
                if (listItemChangeReason.IsIncompleted())
                {
                    DbAccessForIncrement.DeleteListItemInCompleted(parentList.Id, listItem.Id);
                }

                if (listItemChangeReason.IsFlag(ChangeReason.FileIncompleted))
                {
                    DbAccessForIncrement.DeleteFileInComplete(parentList.Id, listItem.Id);
                }

                // The base service performs the actual backup of the item.
                base.DoForListItem(parentWeb, parentList, listItem, parentListSelectType, taskManager);


                // Only existing folders renamed inside an unchanged list and web get their local
                // directory moved. Afterwards the folder map entry for RenameNewItem.Id is
                // replaced, so later children of the folder resolve under the new name.
                if (listItemChangeReason.IsFlag(ChangeReason.Rename) && OldListItem != null && false == listChangeReason.IsAdd() && false == webChangeReason.IsAdd() && false == webChangeReason.IsIncompleted() && false == listChangeReason.IsIncompleted() && OldListItem.FileSystemObjectType == (int)Microsoft.SharePoint.Client.FileSystemObjectType.Folder)
                {


                    //folder rename

                    string newFolderDirUrl = ((IArcListItemEx)listItem).RelativeUrl;
                    // The old disk path is built from stored data and the new one from the current
                    // relative URL, both mapped under RootFolder.
                    string oldDirUrlInDisk = GetFileOrFolderUrlInDb(OldListItem, true).GetFolderLocalPath(RootFolder);
                    string newDirUrlInDisk = newFolderDirUrl.GetFolderLocalPath(RootFolder);

                    ////有些文件夹相对于sharepoint文件夹的大小写是不一样的，如果大小写不同的话不修改
                    if (oldDirUrlInDisk.ToLower() != newDirUrlInDisk.ToLower())
                    {
                        // A failed move is logged and swallowed, so the rename path continues and
                        // the item is still reported as backed up.
                        try
                        {
                            IOEx.DirectoryMove(oldDirUrlInDisk, newDirUrlInDisk, false);
                        }
                        catch (Exception)
                        {
                            //backup的时候本地可能没有该文件夹，所以move的时候直接抛异常了
                            LogFactory.LogInstance.WriteWarning($"!!!MoveDirectory [{oldDirUrlInDisk}] to [{newDirUrlInDisk}] failed, that is meaning there is no file in this folder in SPServer, so we do not create the folder in before backup job.");
                        }
                    }

                    //返回的是上一次备份的对此，所以Id文件夹的Id没有何current id不一致
                    folderListItemId2FolderListItem[RenameNewItem.Id].SetNewListItem(RenameNewItem);
                }

                LogFactory.LogInstance.WriteInfo($"[Inc][Backup] item [{((IArcListItemEx)listItem).RelativeUrl}][{listItem.Id}] of list [{parentList.Title}][{parentWeb.Url}][{parentList.Id}] need backup end.");
                return;
            }

            // Reached only when no item, list, web or restore condition asked for work.
            LogFactory.LogInstance.WriteInfo($"[Inc][Skip] item [{((IArcListItemEx)listItem).RelativeUrl}][{listItem.Id}] of list [{parentList.Title}][{parentWeb.Url}][{parentList.Id}] skip. no changes.");
        }

        /// <summary>
        /// Walks up through the item's ancestor folders using FolderUrl2ListItem, keyed by
        /// directory URL. It returns true as soon as an ancestor needs handling with the RestoreAdd
        /// flag, and false once a parent directory is not in the map, such as the list root. An
        /// item that is not an ArcListItemWithClientObject throws.
        /// </summary>
        bool isFolderRestoreFromRecycleBin(IArcList parentList, IArcListItem listItem)
        {
            var listitemWithObject = listItem as ArcListItemWithClientObject;

            if (listitemWithObject == null)
            {
                throw new Exception($"Can't convert list to listitemwithobject {listItem.GetType().FullName}.");
            }

            ArcListItemWithClientObject parentFolder;
            if (FolderUrl2ListItem.TryGetValue(listitemWithObject.RelativeDirUrl, out parentFolder))
            {
                //判断该文件夹是否已经备份过。
                ChangeReason parentFolderChangeReason;
                // The check uses the parent folder's own change reason, not the item's.
                var parentFolderNeedAdd = IncrementCache.Instance.IsListItemNeedDeal(parentList, parentFolder, out parentFolderChangeReason);

                //如果该文件夹没有备份，并且需要添加，那么则表明，该文件夹是从回收站恢复的
                if (parentFolderNeedAdd && parentFolderChangeReason.IsFlag(ChangeReason.RestoreAdd))
                {
                    return true;
                }

                // Not restored at this level, so the walk continues from the parent folder.
                return isFolderRestoreFromRecycleBin(parentList,parentFolder);
            }

            return false;
        }


        /// <summary>
        /// Writes a backed-up item to the database: item row first, then files, versions and
        /// attachments through per-item maps.
        /// </summary>
        public override void SaveListItem(IArcWeb parentWeb, IArcList parentList, IArcListItem listItem, SelectType parentListSelectType)
        {

            //增量备份中添加list的情况，不做特殊处理，只需使用之前备份逻辑
            ChangeReason listChangeReason;
            IncrementCache.Instance.IsListNeedDeal(parentList.Id, true, out listChangeReason);


            ChangeReason webChangeReason;
            IncrementCache.Instance.IsWebNeedDeal(parentWeb.Id, parentWeb.Url, true, out webChangeReason);

            if (listChangeReason.IsAdd() || webChangeReason.IsAdd() || listChangeReason.IsIncompleted() ||webChangeReason.IsIncompleted() ) return;

            //增量备份中对listItem成功的操作处理
            //将listItem中的数据保存在数据库中
            ArcFile file;
            Dictionary<int, ArcFileVersion> versions;
            List<ArcAttachment> attachments;

            // GetListItemEx builds the database row and outputs attachments, file and versions;
            // any of these outputs may be null.
            var itemNeedUpdate = GetListItemEx(listItem, parentList, parentWeb, out attachments, out file, out versions);

            //对于rename的folder，需要提前保存至class全局变量
            RenameNewItem = itemNeedUpdate;



            //处理FolderId
            var listItemExtends = (IArcListItemEx)listItem;
            // Items whose directory is the list's root folder get FolderPId 0, the value
            // GetFileOrFolderUrlInDb treats as top level.
            if (((ClientObjectBase<Microsoft.SharePoint.Client.List>)parentList).ClientObject.RootFolder.ServerRelativeUrl == listItemExtends.RelativeDirUrl)
            {
                itemNeedUpdate.FolderPId = 0;
            }
            else
            {
                // An unknown parent folder yields 0, so the item is stored as if it sat at the
                // list root.
                itemNeedUpdate.FolderPId = GetParentFolderId(listItemExtends.RelativeDirUrl);
            }



            // SaveArcFiles and SaveArcAttachments take maps keyed by item id, so a single item is
            // wrapped in one-entry maps.
            var itemIdNeedUpdate2listItemData = new Dictionary<int, ArcListItem>(1)
                {
                    {itemNeedUpdate.Id, itemNeedUpdate}
                };

            // The item row goes through the incremental data access, while files and attachments
            // go through DbAccess.
            DbAccessForIncrement.SaveListItemData(parentList, listItem, itemNeedUpdate);


            // Null outputs leave their map empty, so nothing is saved for that kind of data.
            Dictionary<int, ArcFile> itemId2file = new Dictionary<int, ArcFile>();
            if (file != null)
                itemId2file.Add(itemNeedUpdate.Id, file);

            Dictionary<int, Dictionary<int,ArcFileVersion>> itemId2versions = new Dictionary<int, Dictionary<int, ArcFileVersion>>();
            if (versions != null)
                itemId2versions.Add(itemNeedUpdate.Id, versions);

            Dictionary<int, List<ArcAttachment>> itemId2Attachment = new Dictionary<int, List<ArcAttachment>>();
            if (attachments != null)
                itemId2Attachment.Add(itemNeedUpdate.Id, attachments);

            DbAccess.SaveArcFiles(parentWeb, parentList, itemIdNeedUpdate2listItemData, itemId2file, itemId2versions);
            DbAccess.SaveArcAttachments(parentList, itemIdNeedUpdate2listItemData, itemId2Attachment);

        }


        /// <summary>
        /// Returns the id of the folder whose relative URL equals folderDir; a miss is logged and
        /// returns 0.
        /// </summary>
        int GetParentFolderId(string folderDir)
        {
            ArcListItemWithClientObject parentFolder;
            if (FolderUrl2ListItem.TryGetValue(folderDir, out parentFolder))
            {
                return parentFolder.Id;
            }
            else
            {
                LogFactory.LogInstance.WriteWarning($"Can't find [{folderDir}] parent folder list item.");
            }

            return 0;
        }       
    }
}
