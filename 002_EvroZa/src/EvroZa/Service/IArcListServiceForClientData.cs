using Pellara.Office365.Util;
using EvroZa.Model;
using EvroZa.Util;
using System;
using System.Collections.Generic;
using System.Linq;

namespace EvroZa.Service
{
    /// <summary>
    /// List service interface for client data
    /// which support to operate all client data for list
    /// </summary>
    public interface IArcListServiceForClientData
    {
        /// <summary>
        /// Load list item collection from server
        /// </summary>
        /// <param name="parentList">Parent list</param>
        /// <param name="parentListSelectType">Select type of parent list</param>
        /// <param name="parentWeb">Parent web</param>
        /// <returns>Listitem collection</returns>
        IEnumerable<IArcListItem> LoadListItems(UriEx siteUrl, IArcWeb parentWeb, IArcList parentList, SelectType parentListSelectType, Func<IEnumerable<IArcListItem>, IArcWeb, IArcList, SelectType, int, int, IEnumerable<IArcListItem>> DoForListItems);
    }
}
