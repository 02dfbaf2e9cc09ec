using EvroZa.Model;
using EvroZa.Util;
using System.Collections.Generic;

namespace EvroZa.Service
{
    /// <summary>
    /// List item service interface
    /// which support to do actions for list item
    /// </summary>
    public interface IArcListItemService
    {
        /// <summary>
        /// Do actions for list item collection
        /// used by recovery service
        /// </summary>
        /// <param name="allListItems">List item collection</param>        
        /// <param name="parentWeb">Parent web</param>
        /// <param name="parentList">Parent list</param>
        /// <param name="parentListSelectType">Select type of parent list</param>
        /// <param name="startIndex">List item start index</param>
        /// <param name="count">List item count</param>
        /// <returns>Left list item collection</returns>
        IEnumerable<IArcListItem> DoForListItemCollection(IEnumerable<IArcListItem> allListItems, IArcWeb parentWeb, IArcList parentList, SelectType parentListSelectType, int startIndex, int count);

        /// <summary>
        /// Do actions for list item
        /// used by bcp backup service/Extraction service
        /// </summary>
        /// <param name="listItem">List item</param>        
        /// <param name="parentWeb">Parent web</param> 
        /// <param name="parentList">Parent list</param>
        /// <param name="parentListSelectType">Select type of parent list</param>
        /// <param name="taskManager">Task Manager</param>
        void DoForListItem(IArcWeb parentWeb, IArcList parentList, IArcListItem listItem, SelectType parentListSelectType, ITaskManager taskManager);
    }
}
