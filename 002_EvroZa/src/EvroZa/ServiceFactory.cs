/*
 * Supplies the backup implementations of the web, list and list-item archive services, each
 * constructed from the given root URL and, for list items, a root folder.
 */
using Pellara.Office365;
using Pellara.Office365.Util;

namespace EvroZa
{
    class ServiceFactory
    {
        internal static Service.IArcWebService NewArcWebService(string rootUrl)
        {
            return new DefaultArcWebServiceForBackup(rootUrl);
        }

        internal static Service.IArcListService NewArcListService(UriEx rootUrl)
        {
            return new DefaultArcListServiceForBackup(rootUrl);
        }

        internal static Service.IArcListItemService NewArcListItemService(UriEx rootUrl, string rootFolder)
        {
            return new DefaultArcListItemServiceForBackup(rootUrl, rootFolder);
        }
    }
}
