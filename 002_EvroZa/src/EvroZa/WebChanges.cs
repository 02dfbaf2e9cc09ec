/*
 * Uses the same collect-then-merge scheme for webs, keyed by web Id. MergeChanges reduces each
 * web's records with ChangeUtils.MergeChange. It then passes the merged reason to
 * ListChanges.RemoveList, which drops list and item changes under webs that were deleted or
 * re-added. That step needs ListChanges.MergeChanges to have run already, because the web-to-lists
 * map is built there. NeedDeal and GetDeletedItems read only the merged map, so they report
 * nothing before MergeChanges.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Microsoft.SharePoint.Client;
namespace EvroZa
{
    /// <summary>
    /// Web的变化管理类
    /// </summary>
    public class WebChanges
    {
        /// <summary>
        /// 保存所有变化
        /// </summary>
        private Dictionary<Guid, List<ChangeWeb>> WebAllChanges = new Dictionary<Guid, List<ChangeWeb>>();

        /// <summary>
        /// 保存最终变化
        /// </summary>
        private Dictionary<Guid, ChangeWithReason> WebsChanges = new Dictionary<Guid, ChangeWithReason>();


        /// <summary>
        /// 添加变化
        /// </summary>
        /// <param name="change"></param>
        public void AddChange(ChangeWeb change)
        {
            List<ChangeWeb> changes;
            if (!WebAllChanges.TryGetValue(change.WebId, out changes))
            {
                changes = new List<ChangeWeb>();
                WebAllChanges.Add(change.WebId, changes);
            }
            changes.Add(change);
        }

        /// <summary>
        /// 合并变化
        /// </summary>
        public void MergeChanges()
        {
            // Runs once per instance; a second call throws on Add for existing web Ids.
            foreach (KeyValuePair<Guid, List<ChangeWeb>> pair in WebAllChanges)
            {
                ChangeWithReason mergeChange = ChangeUtils.MergeChange(pair.Value);
                WebsChanges.Add(pair.Key, mergeChange);

                //移除List的变化
                ListChanges.Instance.RemoveList(pair.Key, mergeChange.Reason);
            }
        }

        static public WebChanges Instance = new WebChanges();

        /// <summary>
        /// 输出日志信息
        /// </summary>
        /// <param name="sb"></param>
        public void ToStringForLog(StringBuilder sb)
        {
            sb.AppendLine("Web Changes:");
            foreach (KeyValuePair<Guid, ChangeWithReason> pair in WebsChanges)
            {
                sb.AppendFormat("Web [{0}] Type:[{1}]", pair.Key, pair.Value.Reason).AppendLine();
            }
        }

        /// <summary>
        /// 根据ID判断是否符合变化条件
        /// </summary>
        /// <param name="webId"></param>
        /// <returns></returns>
        internal bool NeedDeal(Guid webId, out ChangeReason reason)
        {
            // Returns true with the merged reason whenever an entry exists; otherwise it gives
            // Ignore and false.
            ChangeWithReason changeResult;
            if (WebsChanges.TryGetValue(webId, out changeResult))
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
            // Only webs whose merged reason is exactly Delete; Delete|Add is not listed.
            List<Guid> results = new List<Guid>();
            foreach (KeyValuePair<Guid, ChangeWithReason> pair in WebsChanges)
            {
                if (pair.Value.Reason == ChangeReason.Delete)
                {
                    results.Add(pair.Key);
                }
            }
            return results;
        }
    }
}
