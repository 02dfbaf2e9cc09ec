/*
 * Checks that a client object collection is not null, has not come back as a null server object,
 * and has its items loaded.
 */
using Microsoft.SharePoint.Client;

namespace EvroZa.Network.Utils
{
    public static class ClientObjectCollectionUtils
    {
        public static bool IsCollectionValid<T>(this ClientObjectCollection<T> collections) where T : ClientObject
        {
            if (collections == null)
            {
                return false;
            }
            if (collections.IsClientObjectValid() && collections.AreItemsAvailable)
            {
                return true;
            }
            return false;
        }


    }
}
