using Pellara.Office365.Exchange;
using Pellara.Office365.Util;
using EvroZa.Model;
using EvroZa.Util;
using Microsoft.SharePoint.Client;
using System;
using System.Collections.Generic;
using System.Linq;

namespace EvroZa.Service
{
    /// <summary>
    /// List service interface
    /// </summary>
    public interface IArcListService
    {
        /// <summary>
        /// List service interface which support to do for client data access action.
        /// </summary>
        IArcListServiceForClientData ListServiceForClientData { get; set; }
        /// <summary>
        /// Do for list
        /// used by bcp backup service is extraction service
        /// </summary>
        /// <param name="list">List</param>
        /// <param name="listSelectType">Select type of list</param>
        /// <param name="parentWeb">Parent web</param>
        /// <param name="webSelectType">Select type of parent web</param>
        void DoForList(IArcWeb parentWeb, SelectType webSelectType, IArcList list, SelectType listSelectType);
        /// <summary>
        /// Load list item collection from server
        /// used by bcp backup service is extraction service
        /// </summary>
        /// <param name="parentList">Parent list</param>
        /// <param name="parentListSelectType">Select type of parent list</param>
        /// <param name="parentWeb">Parent web</param>
        /// <returns>Listitem collection</returns>
        IEnumerable<IArcListItem> LoadListItems(UriEx siteUrl, IArcWeb parentWeb, IArcList parentList, SelectType parentListSelectType, Func<IEnumerable<IArcListItem>, IArcWeb, IArcList, SelectType, int, int, IEnumerable<IArcListItem>> DoForListItems);
    }
}
