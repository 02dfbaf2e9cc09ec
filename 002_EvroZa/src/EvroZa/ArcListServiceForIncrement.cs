/*
 * Applies incremental-backup decisions at list level and prepares the list state that
 * ArcListItemServiceForIncrement reads. DoForList backs a list up again only when IncrementCache
 * reports list changes, or the web was restored or left incomplete. It then clears the old
 * metadata, calls the base backup, and refreshes OldListInDb for both services. LoadListItems
 * either deletes old item rows and loads items fully through the base, or reloads them through
 * ListServiceForClientData with a callback that does nothing. Either way it rebuilds the
 * folder-URL map the item service uses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using static Pellara.Office365.CollectionUtil;
using Pellara.Office365.Log;
using Pellara.Office365.Util;
using EvroZa.Db;
using EvroZa.DbModel;
using EvroZa.Model;
using EvroZa.Network.Model;
using EvroZa.Service;
using EvroZa.Util;

namespace EvroZa
{
    /// <summary>
    /// Overrides the base list backup so that unchanged lists are skipped and changed ones replace
    /// their stored records.
    /// </summary>
    internal class ArcListServiceForIncrement: DefaultArcListServiceForBackup
    {
        /// <summary>
        /// Stored record of the list, kept per thread and copied into
        /// ArcListItemServiceForIncrement.OldListInDb each time it changes here.
        /// </summary>
        [ThreadStatic]
        public static ArcList OldListInDb;

        DataAccessForIncrement DbAccess = new DataAccessForIncrement();


        public ArcListServiceForIncrement(UriEx rootUri) : base(rootUri)
        {


        }

        /// <summary>
        /// Client-data list service used when items are only reloaded, not backed up; it must be
        /// set before LoadListItems takes its skip path.
        /// </summary>
        public override IArcListServiceForClientData ListServiceForClientData
        {
            get;
            set;
        }

        public override void DoForList(IArcWeb parentWeb, SelectType webSelectType, IArcList list, SelectType listSelectType)
        {           
            // The list first takes the stored PID, so skipped lists keep pointing at their earlier
            // records.
            if (OldListInDb != null)
            {
                //当前备份的list会占用OldListInDb中的一个pid
                list.PID = OldListInDb.PID;
            }

            ChangeReason listChangeReason;         
            var listNeedDeal = IncrementCache.Instance.IsListNeedDeal(list.Id, true, out listChangeReason);

            ChangeReason webChangeReason;
            var webNeedDeal = IncrementCache.Instance.IsWebNeedDeal(parentWeb.Id, parentWeb.Url, true, out webChangeReason);

            LogFactory.LogInstance.WriteProg($"[Inc][GetReason] List [{list.Title}][{parentWeb.Url}][{list.Id}] need backup start, reason:[{listChangeReason}].");


            // A list is re-backed up when its own reason asks for it, or when its web was restored
            // or left incomplete.
            if (listNeedDeal || webChangeReason.IsFlag(ChangeReason.RestoreAdd) || webChangeReason.IsFlag(ChangeReason.Incompleted))
            {
                LogFactory.LogInstance.WriteInfo($"[Inc][Backup] List [{list.Title}][{parentWeb.Url}][{list.Id}] need backup start, reason:[{listChangeReason}].");
                //list更改为添加的状态或者设置为未完成的，都需要进行备份

                try
                {                 
                    // For lists already in the database, old metadata is removed unless the list
                    // counts as added or restored, and the PID is then reset to 0 before the base
                    // backup.
                    if (OldListInDb != null)
                    {                       
                        if (listChangeReason.IsAdd() == false && listChangeReason.IsFlag(ChangeReason.RestoreAdd) == false)
                        {
                            DbAccess.DeleteListMetaData(OldListInDb.Id, OldListInDb.PID, false);
                        }

                        //修改pid，因为该list被删除了
                        list.PID = 0;                      
                    }                   

                    // Incomplete markers are cleared so the new backup starts without them.
                    if(listChangeReason.IsIncompleted())
                    {
                        DbAccess.DeleteListIncomplete(list.Id, false);
                    }

                    // The base service performs the actual list backup.
                    base.DoForList(parentWeb, webSelectType, list, listSelectType);

                    if (OldListInDb != null)
                    {
                        //备份之前OldListInDb，因为OldListInDb的PID可能会变化                    
                        var tempList = OldListInDb;

                        // UpdateListChildrenPid returns the refreshed record; the previous one is
                        // kept in tempList only for the log line. Both statics are updated so item
                        // processing uses the new PID.
                        OldListInDb = DbAccess.UpdateListChildrenPid(OldListInDb.Id, OldListInDb.PID);
                        ArcListItemServiceForIncrement.OldListInDb = OldListInDb;

                        //修改为新的pid，因为该list新备份了
                        list.PID = OldListInDb.PID;
                        
                        LogFactory.LogInstance.WriteInfo($"[Inc][Update]List [{list.Title}][{parentWeb.Url}][{list.Id}] change Pid from [{tempList.PID}] to [{OldListInDb.PID}].");
                    }
                    else
                    {
                        // A list not stored before is read back after the base backup, so the item
                        // service gets a record to work with.
                        OldListInDb = DbAccess.QueryList(list.Id);
                        ArcListItemServiceForIncrement.OldListInDb = OldListInDb;
                    }


                    LogFactory.LogInstance.WriteInfo($"[Inc][Backup] List [{list.Title}][{parentWeb.Url}][{list.Id}] need backup end");
                }
                catch (Exception)
                {
                    // The catch only rethrows, so exceptions reach the caller unchanged.
                    throw;
                }

                return;          
            }

            LogFactory.LogInstance.WriteInfo($"[Inc][Skip] list [{list.Title}][{parentWeb.Url}][{list.Id}] skip, no changes");


        }


        /// <summary>
        /// Loads the list's items and always rebuilds FolderUrl2ListItem from them, which the item
        /// service's parent-folder lookups depend on.
        /// </summary>
        public override IEnumerable<IArcListItem> LoadListItems(UriEx siteUrl, IArcWeb parentWeb,
            IArcList parentList, SelectType parentListSelectType,
            Func<IEnumerable<IArcListItem>, IArcWeb, IArcList, SelectType, int, int, IEnumerable<IArcListItem>>
                doForListItems)
        {
            ChangeReason listChangeReason;
            var listNeedDeal = IncrementCache.Instance.IsListNeedDeal(parentList.Id, true, out listChangeReason);

            ChangeReason webChangeReason;
            var webNeedDeal = IncrementCache.Instance.IsWebNeedDeal(parentWeb.Id, parentWeb.Url, true, out webChangeReason);

            LogFactory.LogInstance.WriteProg($"[Inc][GetReason] list items of list [{parentList.Title}][{parentWeb.Url}][{parentList.Id}] need backup start, listreason:{listChangeReason}, webreason:{webChangeReason}].");

            // A full item load happens only for an added or incomplete list, or a restored or
            // incomplete web. Other lists only reload client objects.
            IEnumerable<IArcListItem> listItems = null ;

            //为了增加备份速度，在处理list时，已经处理过的list item不在进行备份，而是直接从客户端load数据
            if (listChangeReason.IsAdd() || listChangeReason.IsFlag(ChangeReason.Incompleted)
                || webChangeReason.IsFlag(ChangeReason.RestoreAdd) || webChangeReason.IsFlag(ChangeReason.Incompleted))
            {
                LogFactory.LogInstance.WriteInfo($"[Inc][Backup] list items of list [{parentList.Title}][{parentWeb.Url}][{parentList.Id}] need backup start, listreason:{listChangeReason}, webreason:{webChangeReason}].");

                try
                {
                    if (OldListInDb != null)
                    {
                        // Old item rows are removed before the full load, because every item is
                        // written again.
                        DbAccess.DeleteListItems(OldListInDb.Id, OldListInDb.PID);
                    }


                    listItems = base.LoadListItems(siteUrl, parentWeb, parentList, parentListSelectType, doForListItems);

                    LogFactory.LogInstance.WriteInfo($"[Inc][Backup] list items of list [{parentList.Title}][{parentWeb.Url}][{parentList.Id}] need backup end.");
                }
                catch (Exception)
                {
                    throw;
                }
            }
            else
            {
                LogFactory.LogInstance.WriteInfo($"[Inc][Skip] list [{parentList.Title}][{parentWeb.Url}][{parentList.Id}] items skip, no add changes.");


                // DoForListItems does nothing here, so this call only yields items with their
                // client objects.
                listItems = ListServiceForClientData.LoadListItems(siteUrl, parentWeb, parentList, parentListSelectType, DoForListItems);
            }

            //构建FolderDirUrl 到 listItem的一个dic key为相对路径
            var listItemsWithObject = listItems.Select(m => m as ArcListItemWithClientObject);

            var folderFileSystemType = (int)Microsoft.SharePoint.Client.FileSystemObjectType.Folder;
            // Folders are keyed by relative URL, matching the RelativeDirUrl lookups in
            // ArcListItemServiceForIncrement.
            ArcListItemServiceForIncrement.FolderUrl2ListItem = listItemsWithObject.Where(m=>m.FileSystemType == folderFileSystemType).ConvertToDictionary(m => m.RelativeUrl);

            return listItems;
        }


        /// <summary>
        /// Returns an empty list without processing anything, so the client-data load builds items
        /// but backs none of them up.
        /// </summary>
        IEnumerable<IArcListItem> DoForListItems(IEnumerable<IArcListItem> listItems, IArcWeb parentWeb, IArcList parentList,
           SelectType parentListSelectType, int startIndex, int count)
        {

            //do nothing, 再次load数据，只为构建listitem对应的Client Object

            return new List<IArcListItem>(0);

        }
    }
}
