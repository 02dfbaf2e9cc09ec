/*
 * Records which lists had view changes. On merge, it marks each one as an Update in ListChanges
 * unless that list already has a merged change.
 */
using Microsoft.SharePoint.Client;
using System;
using System.Collections.Generic;

namespace EvroZa
{
    /// <summary>
    /// View变化管理器
    /// </summary>
    public class ViewChanges
    {
        public static ViewChanges Instance = new ViewChanges();
        /// <summary>
        /// Static and never cleared here, so Ids persist across instances and repeated merges.
        /// </summary>
        public static HashSet<Guid> listId = new HashSet<Guid>();

        /// <summary>
        /// 添加View变化
        /// </summary>
        /// <param name="changeView"></param>
        internal void AddChange(ChangeView changeView)
        {
            if(!listId.Contains(changeView.ListId))
            {
                listId.Add(changeView.ListId);
            }
        }

        /// <summary>
        /// 合并View变化
        /// </summary>
        internal void MergeChanges()
        {
            // Has to follow ListChanges.MergeChanges, whose Add would throw on Ids inserted here.
            foreach(Guid id in listId)
            {
                ListChanges.Instance.UpdateListByView(id);
            }
        }
    }
}
