using System;
using Pellara.Office365.Exchange.Upgrade.DataAccess;

namespace Pellara.Office365.SharePoint.Protect.Upgrade
{
    /// <summary>
    /// Brings the catalog of a backup folder to the newest version before a job uses it.
    /// There is one catalog layout, so only a catalog written by a newer version is refused.
    /// </summary>
    public static class ContextForUpgrade
    {
        public static void Upgrade(string catalogFolder, bool checkVersion)
        {
            if (checkVersion && DbVersion.ReadDbVersionFromFolder(catalogFolder) > DbVersion.NewestDbVersion)
            {
                throw new NotSupportedException(string.Format("The catalog in [{0}] was written by a newer version (newest known: {1}).", catalogFolder, DbVersion.NewestDbVersion));
            }
        }
    }
}
