using EvroZa.Model;
using EvroZa.Util;
using System;
using System.Collections.Generic;

namespace EvroZa.Service
{
    /// <summary>
    /// List item file service interface 
    /// which support to save list item file to local file for backup
    /// </summary>
    public interface IArcListItemFileServiceForBackup
    {
        /// <summary>
        /// Task Manager
        /// </summary>
        ITaskManager TaskManager { get; set; }
        /// <summary>
        /// Root folder which save backup data
        /// </summary>
        string RootFolder { get; set; }

        /// <summary>
        /// Save list item which is saved as folder to local.
        /// </summary>
        /// <param name="listItem">List item</param>
        /// <param name="parentList">Parent list</param>
        /// <param name="parentWeb">Parent web</param>
        /// <param name="parentListSelectType">Select type of parent list</param>
        void SaveListItemAsFolder(IArcWeb parentWeb, IArcList parentList, IArcListItem listItem, SelectType parentListSelectType);

        /// <summary>
        /// Save list item which is saved as attachment to local.
        /// </summary>
        /// <param name="listItem">List item</param>
        /// <param name="parentList">Parent list</param>
        /// <param name="parentWeb">Parent web</param>
        /// <param name="parentListSelectType">Select type of parent list</param>
        /// <param name="actionForFailed">Action which will do if list item file save failed</param>
        void SaveListItemAsAttachment(IArcWeb parentWeb, IArcList parentList, IArcListItem listItem, SelectType parentListSelectType, Action actionForFailed);

        /// <summary>
        /// Save list item which is saved as file to local.
        /// </summary>
        /// <param name="listItem">List item</param>
        /// <param name="parentList">Parent list</param>
        /// <param name="parentWeb">Parent web</param>
        /// <param name="parentListSelectType">Select type of parent list</param>
        /// <param name="saveVersionListItems">Action which will do for save version list item data to backup data if list item is file.</param>
        /// <param name="actionForFailed">Action which will do if list item file save failed</param>
        void SaveListItemAsFile(IArcWeb parentWeb, IArcList parentList, IArcListItem listItem, SelectType parentListSelectType, Action<IEnumerable<IArcVersionListItem>> saveVersionListItems, Action<Guid, int> actionForFailed);

        /// <summary>
        /// Delete list item attachment file from local.
        /// </summary>
        /// <param name="listItem">List item</param>
        /// <param name="parentList">Parent list</param>
        /// <param name="parentWeb">Parent web</param>
        /// <param name="parentListSelectType">Select type of parent list</param>
        /// <param name="actionForFailed">Action which will do if list item file delete failed</param>
        void DeleteListItemAsAttachment(IArcWeb parentWeb, IArcList parentList, IArcListItem listItem, SelectType parentListSelectType, Action actionForFailed);

        /// <summary>
        /// Delete list item file from local.
        /// </summary>
        /// <param name="listItem">List item</param>
        /// <param name="parentList">Parent list</param>
        /// <param name="parentWeb">Parent web</param>
        /// <param name="parentListSelectType">Select type of parent list</param>
        /// <param name="actionForFailed">Action which will do if list item file delete failed</param>
        void DeleteListItemAsFile(IArcWeb parentWeb, IArcList parentList, IArcListItem listItem, SelectType parentListSelectType, Action<Guid, int> actionForFailed);
    }
}
