using EvroZa.Model;
using EvroZa.Util;
using System.Collections.Generic;

namespace EvroZa.Service
{
    /// <summary>
    /// List item service interface for backup
    /// which support to call save list item meta data function and do actions for list item
    /// </summary>
    public interface IArcListItemServiceForBackup : IArcListItemService
    {
        /// <summary>
        /// List item file servicce interface for backup
        /// </summary>
        IArcListItemFileServiceForBackup FileService { get; }

        /// <summary>
        /// Save list item collection to meta data and do actions for this list item collection(e.g. save as file, set role assignment...)
        /// used by bcp backup service
        /// </summary>
        /// <param name="allListItems">>List item collection</param>        
        /// <param name="parentWeb">Parent web</param>
        /// <param name="parentList">Parent list</param>
        /// <param name="parentListSelectType">Select type of parent list</param>
        /// <returns>List item need to be protected after meta data save success</returns>
        IEnumerable<IArcListItem> SaveListItems(IEnumerable<IArcListItem> allListItems, IArcWeb parentWeb, IArcList parentList, SelectType parentListSelectType);

        /// <summary>
        /// Save list item to meta data and do actions for this list item(e.g. save as file, set role assignment...)
        /// used by bcp backup service
        /// </summary>
        /// <param name="listItem">List item</param>        
        /// <param name="parentWeb">Parent web</param>
        /// <param name="parentList">Parent list</param>
        /// <param name="parentListSelectType">Select type of parent list</param>
        void SaveListItem(IArcWeb parentWeb, IArcList parentList, IArcListItem listItem, SelectType parentListSelectType);
    }
}
