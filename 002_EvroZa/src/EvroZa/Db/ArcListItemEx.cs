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
            bool isList = (list.BaseTemplate == (int)Microsoft.SharePoint.Client.ListTemplateType.GenericList) || (list.BaseTemplate == (int)Microsoft.SharePoint.Client.ListTemplateType.CustomGrid);
            if (isList)
            {
                return (string)UriEx.Combine(UriEx.Combine((UriEx)webRelativeUrl, (UriEx)"Lists"), (UriEx)list.RootFolderName);
            }
            else
            {
                return (string)UriEx.Combine((UriEx)webRelativeUrl, (UriEx)list.RootFolderName);
            }
        }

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
