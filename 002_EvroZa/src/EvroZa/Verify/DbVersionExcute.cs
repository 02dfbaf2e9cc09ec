using System;
using Pellara.Office365.Log;
using Pellara.Office365.SharePoint.Protect.Upgrade;

namespace EvroZa.Verify
{
    public static class DbVersionExcute
    {
        public const int TransCodeForBrowse = 1;

        /// <summary>
        /// Checks (and upgrades) the catalog of a backup folder before a job; returns 0 on success, -1 otherwise.
        /// </summary>
        public static int ExeuteForMain(int transCode, string srcCatalogFolder, string destCatalogFolder, int jobId)
        {
            try
            {
                ContextForUpgrade.Upgrade(destCatalogFolder, true);
                return 0;
            }
            catch (Exception ex)
            {
                LogFactory.LogInstance.WriteException(LogLevel.Error, string.Format("Catalog check failed for [{0}], trans code {1}", srcCatalogFolder, transCode), ex);
                return -1;
            }
        }
    }
}
