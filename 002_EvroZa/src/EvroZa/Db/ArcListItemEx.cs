/*
 * Builds the relative URL of a list's root folder from the web's URL and the list's template, and
 * groups list items by their FolderPId.
 */
using Pellara.Office365.Util;
using EvroZa.DbModel;
using System.Collections.Concurrent;
using System.Collections.Generic;


namespace EvroZa.Db
{
    public static class ArcListItemEx
    {
        public static string GetListRelativeUrlForListItem(string webRelativeUrl, ArcList list)
        {
            // Generic and custom-grid lists sit under the web's Lists segment; lists with any
            // other template sit directly under the web.
            bool isList = (list.BaseTemplate == (int)Microsoft.SharePoint.Client.ListTemplateType.GenericList) || (list.BaseTemplate == (int)Microsoft.SharePoint.Client.ListTemplateType.CustomGrid);
            if (isList)
            {
                return UriEx.Combine(UriEx.Combine(webRelativeUrl, "Lists"), list.RootFolderName);
            }
            else
            {
                return UriEx.Combine(webRelativeUrl, list.RootFolderName);
            }
        }

        /// <summary>
        /// Items sharing a FolderPId go into one list in input order; an empty input gives an empty
        /// map.
        /// </summary>
        public static Dictionary<int, List<ArcListItem>> GetAllListItemsForFolder(IEnumerable<ArcListItem> listItems)
        {
            Dictionary<int, List<ArcListItem>> map = new Dictionary<int, List<ArcListItem>>();
            foreach (var item in listItems)
            {
                if (!map.TryGetValue(item.FolderPId, out var value))
                {
                    value = new List<ArcListItem>();
                    map.Add(item.FolderPId, value);
                }
                value.Add(item);
            }

            return map;
        }
    }
}
