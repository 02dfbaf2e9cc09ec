/*
 * Collects raw list-item change records per list Id and item Id, then reduces each item's records
 * to one ChangeWithReason through ChangeUtils.MergeChange. AddChange must feed all records before
 * MergeChanges runs. RemoveList, the queries and the log output read only the merged map, so they
 * see nothing earlier. ListChanges.MergeChanges calls RemoveList through the shared Instance to
 * drop item changes of deleted or re-added lists, so this class's MergeChanges has to run first
 * for that removal to take effect. Nothing is locked.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Microsoft.SharePoint.Client;

namespace EvroZa
{
    /// <summary>
    /// ListItem变化管理器
    /// </summary>
    public class ItemChanges
    {
        /// <summary>
        /// 保存所有ListItem变化
        /// </summary>
        private Dictionary<Guid, Dictionary<Int32, List<ChangeItem>>> ItemAllChanges = new Dictionary<Guid, Dictionary<int, List<ChangeItem>>>();

        /// <summary>
        /// 保存最终ListItem变化
        /// </summary>
        private Dictionary<Guid, Dictionary<Int32, ChangeWithReason>> ItemsChanges = new Dictionary<Guid, Dictionary<int, ChangeWithReason>>();

        /// <summary>
        /// 添加ListItem变化
        /// </summary>
        /// <param name="change"></param>
        public void AddChange(ChangeItem change)
        {
            // Both levels are created on first use, so any pair of list Id and item Id is
            // accepted.
            Dictionary<int, List<ChangeItem>> listItemChanges;
            if (!ItemAllChanges.TryGetValue(change.ListId, out listItemChanges))
            {
                listItemChanges = new Dictionary<int, List<ChangeItem>>();
                ItemAllChanges.Add(change.ListId, listItemChanges);
            }
            List<ChangeItem> itemChanges;
            if (!listItemChanges.TryGetValue(change.ItemId, out itemChanges))
            {
                itemChanges = new List<ChangeItem>();
                listItemChanges.Add(change.ItemId, itemChanges);
            }
            // Records keep their call order, and MergeChange receives them in that order.
            itemChanges.Add(change);
        }

        /// <summary>
        /// 合并ListItem变化
        /// </summary>
        public void MergeChanges()
        {
            // Runs once per instance: a second call meets existing keys, and Add throws
            // ArgumentException.
            foreach (KeyValuePair<Guid, Dictionary<int, List<ChangeItem>>> pair1 in ItemAllChanges)
            {
                foreach (KeyValuePair<Int32, List<ChangeItem>> pair2 in pair1.Value)
                {
                    // One merged result per item, however many raw records it had.
                    ChangeWithReason change = ChangeUtils.MergeChange(pair2.Value);
                    Dictionary<int, ChangeWithReason> listItems;
                    if (!ItemsChanges.TryGetValue(pair1.Key, out listItems))
                    {
                        listItems = new Dictionary<int, ChangeWithReason>();
                        ItemsChanges.Add(pair1.Key, listItems);
                    }
                    listItems.Add(pair2.Key, change);
                }
            }
        }

        /// <summary>
        /// Process-wide instance; ListChanges reaches item changes through it.
        /// </summary>
        public static ItemChanges Instance = new ItemChanges();

        /// <summary>
        /// 根据List的变化，移除所有的ListItem
        /// </summary>
        /// <param name="listId"></param>
        /// <param name="reason"></param>
        internal void RemoveList(Guid listId, ChangeReason reason)
        {
            // Exact matches only. A reason of Delete, RestoreAdd or exactly Delete|Add drops every
            // item change of the list, while a combination such as Delete|Update keeps them.
            if (reason == (ChangeReason.Delete | ChangeReason.Add) ||
                reason == ChangeReason.Delete ||
                reason == ChangeReason.RestoreAdd)
            {
                if (ItemsChanges.ContainsKey(listId))
                {
                    ItemsChanges.Remove(listId);
                }
            }
        }


        /// <summary>
        /// 输出日志信息
        /// </summary>
        /// <param name="sb"></param>
        public void ToStringForLog(StringBuilder sb)
        {
            // Lists no entries until MergeChanges has run.
            sb.Append("ListItem Changes:").AppendLine();
            foreach (KeyValuePair<Guid, Dictionary<int, ChangeWithReason>> pair1 in ItemsChanges)
            {
                sb.AppendFormat("  ListItem Change in List:{0}.", pair1.Key).AppendLine();
                foreach (KeyValuePair<int, ChangeWithReason> pair2 in pair1.Value)
                {
                    sb.AppendFormat("      ListItem:{0}, Reason:{1}.", pair2.Key, pair2.Value.Reason).AppendLine();

                }
            }
        }

        /// <summary>
        /// List是否包含ListItem变化
        /// </summary>
        /// <param name="listId"></param>
        /// <returns></returns>
        internal bool IsListContainsItemChange(Guid listId)
        {
            // True only for lists still in the merged map, that is, after MergeChanges and not
            // dropped by RemoveList.
            return ItemsChanges.ContainsKey(listId);
        }

        /// <summary>
        /// 获取被删除的项目
        /// </summary>
        /// <returns></returns>
        internal Dictionary<Guid, Dictionary<int, ChangeWithReason>> GetDeletedItems()
        {
            // Builds a fresh map of the same shape. Only items whose merged reason is exactly
            // Delete are copied, so Delete|Add does not count.
            Dictionary<Guid, Dictionary<int, ChangeWithReason>> results = new Dictionary<Guid, Dictionary<int, ChangeWithReason>>();
            foreach (KeyValuePair<Guid, Dictionary<int, ChangeWithReason>> pair1 in ItemsChanges)
            {
                foreach (KeyValuePair<int, ChangeWithReason> pair2 in pair1.Value)
                {
                    if (pair2.Value.Reason == ChangeReason.Delete)
                    {
                        if (!results.TryGetValue(pair1.Key, out Dictionary<int, ChangeWithReason> dictWithReason))
                        {
                            dictWithReason = new Dictionary<int, ChangeWithReason>();
                            results.Add(pair1.Key, dictWithReason);
                        }
                        dictWithReason.Add(pair2.Key, pair2.Value);
                    }
                }
            }
            return results;
        }

        /// <summary>
        /// 判断是否包含指定ID的listItem变化
        /// </summary>
        /// <param name="listId"></param>
        /// <param name="itemId"></param>
        internal bool NeedDeal(Guid listId, int itemId, out ChangeReason reason)
        {
            // Starts at Ignore and ORs in the merged reason. The result is false when it still
            // equals Ignore, which covers items with no entry.
            reason = ChangeReason.Ignore;
            if (ItemsChanges.TryGetValue(listId, out Dictionary<int, ChangeWithReason> listItemChanges) &&
                listItemChanges.TryGetValue(itemId, out ChangeWithReason changeResult))
            {
                reason |= changeResult.Reason;
            }
            if(reason == ChangeReason.Ignore)
            {
                return false;
            }
            return true;
        }
    }
}
