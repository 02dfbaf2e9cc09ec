/*
 * Uses the same collect-then-merge scheme for lists, keyed by list Id, and builds a web-to-lists
 * map while merging. Merging also tells ItemChanges to drop item changes of lists that were
 * deleted or re-added. WebChanges.RemoveList later drops merged list changes, and their items, for
 * deleted webs. Order matters: ItemChanges.MergeChanges runs first, then this MergeChanges, then
 * the WebChanges and ViewChanges merges. Calling UpdateListByView before this merge would make its
 * Add throw on the same Id.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Microsoft.SharePoint.Client;

namespace EvroZa
{
    /// <summary>
    /// List变化管理器
    /// </summary>
    public class ListChanges
    {
        /// <summary>
        /// 保存所有List变化
        /// </summary>
        private Dictionary<Guid, List<ChangeList>> ListAllChanges = new Dictionary<Guid, List<ChangeList>>();
        /// <summary>
        /// Maps a web Id to the Ids of lists with merged changes. It is filled only by
        /// MergeChanges, so RemoveList finds nothing before that.
        /// </summary>
        private Dictionary<Guid, List<Guid>> WebLists = new Dictionary<Guid, List<Guid>>();

        /// <summary>
        /// 保存最终List变化
        /// </summary>
        private Dictionary<Guid, ChangeWithReason> ListsChanges = new Dictionary<Guid, ChangeWithReason>();

        /// <summary>
        /// 添加List变化
        /// </summary>
        /// <param name="change"></param>
        public void AddChange(ChangeList change)
        {
            List<ChangeList> chagnes;
            if (!ListAllChanges.TryGetValue(change.ListId, out chagnes))
            {
                chagnes = new List<ChangeList>();
                ListAllChanges.Add(change.ListId, chagnes);
            }
            chagnes.Add(change);
        }

        /// <summary>
        /// 是否由view触发的修改
        /// </summary>
        /// <param name="id"></param>
        internal void UpdateListByView(Guid id)
        {
            // An existing merged change wins. A list changed only through views gets a plain
            // Update whose Change is null, so readers of Change must allow for that.
            if (!ListsChanges.ContainsKey(id))
            {
                ListsChanges.Add(id, new ChangeListByViewWithReason(id, ChangeReason.Update));
            }
        }

        /// <summary>
        /// 合并List变化
        /// </summary>
        public void MergeChanges()
        {
            // Assumes each merged Change is a ChangeList; otherwise the as cast gives null and
            // reading WebId throws. Add throws if the list Id is already present, whether from a
            // second call or from an earlier UpdateListByView.
            foreach (KeyValuePair<Guid, List<ChangeList>> pair in ListAllChanges)
            {
                ChangeWithReason change = ChangeUtils.MergeChange(pair.Value);
                ListsChanges.Add(pair.Key, change);

                //收集WebID到ListID的映射关系
                if (!WebLists.TryGetValue((change.Change as ChangeList).WebId, out List<Guid> lists))
                {
                    lists = new List<Guid>();
                    WebLists.Add((change.Change as ChangeList).WebId, lists);
                }
                lists.Add((change.Change as ChangeList).ListId);

                //移除ListItem的变化
                ItemChanges.Instance.RemoveList(pair.Key, change.Reason);
            }
        }

        public static ListChanges Instance = new ListChanges();

        /// <summary>
        /// 根据List的变化，移除所有的ListItem
        /// </summary>
        /// <param name="webId"></param>
        /// <param name="reason"></param>
        internal void RemoveList(Guid webId, ChangeReason reason)
        {
            // Same exact-match rule as ItemChanges.RemoveList, applied to a web's merged reason.
            if (reason == (ChangeReason.Delete | ChangeReason.Add) ||
                reason == ChangeReason.Delete ||
                reason == ChangeReason.RestoreAdd)
            {
                if (WebLists.TryGetValue(webId, out List<Guid> lists))
                {
                    foreach (Guid id in lists)
                    {
                        if (ListsChanges.ContainsKey(id))
                        {
                            // Drops the list change and passes the web's reason on. Because that
                            // reason already passed the check, all item changes of the list go
                            // too. Example: a web reason of Delete removes lists L1 and L2, then
                            // their item maps.
                            ListsChanges.Remove(id);

                            ItemChanges.Instance.RemoveList(id, reason);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 输出List的变化
        /// </summary>
        /// <param name="sb"></param>
        public void ToStringForLog(StringBuilder sb)
        {
            sb.AppendLine("List Changes:");
            foreach (KeyValuePair<Guid, ChangeWithReason> pair in ListsChanges)
            {
                sb.AppendFormat("List [{0}] Type:[{1}]", pair.Key, pair.Value.Reason).AppendLine();
            }
        }

        /// <summary>
        /// 判断是否包含指定ID的List变化
        /// </summary>
        /// <param name="listId"></param>
        internal bool NeedDeal(Guid listId, out ChangeReason reason)
        {
            // Unlike ItemChanges.NeedDeal, returns true whenever an entry exists, even if its
            // reason is Ignore.
            ChangeWithReason changeResult;
            if (ListsChanges.TryGetValue(listId, out changeResult))
            {
                reason = changeResult.Reason;
                return true;
            }
            reason = ChangeReason.Ignore;
            return false;
        }

        /// <summary>
        /// 获取被删除的项目
        /// </summary>
        /// <returns></returns>
        internal IEnumerable<Guid> GetDeletedItems()
        {
            // Exact Delete only; lists with Delete|Add are excluded.
            List<Guid> results = new List<Guid>();
            foreach (KeyValuePair<Guid, ChangeWithReason> pair in ListsChanges)
            {
                if (pair.Value.Reason == ChangeReason.Delete)
                {
                    results.Add(pair.Key);
                }
            }
            return results;
        }
    }
    /// <summary>
    /// Merged result for a view-only list update. It has no Change object, so it carries the list
    /// Id itself.
    /// </summary>
    public class ChangeListByViewWithReason : ChangeWithReason
    {
        public readonly Guid ListId;
        public ChangeListByViewWithReason(Guid listId, ChangeReason reason) : base(reason)
        {
            ListId = listId;
        }
    }
}
