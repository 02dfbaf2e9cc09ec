/*
 * Builds EnumSiteForTreeTaskManager instances under the fixed names SiteTree, BackupSite and
 * DownloadUpload.
 */
using Pellara.Office365.Exchange.Util.Setting;
using Pellara.Office365.Log;

namespace EvroZa.Util
{
    public class TaskManagerFactory
    {
        public static ITaskManager NewEnumSiteTreeTaskManager( int maxThreadCount,string managerDescription = "")
        {

            // The description argument is not used, and the count passed here becomes the
            // manager's initial thread count, with 0 given as its maximum.
            return new EnumSiteForTreeTaskManager( maxThreadCount, "SiteTree", 0);
        }

        public static ITaskManager NewBackupSiteTaskManager( int maxThreadCount, string manageDescription = "")
        {
            return new EnumSiteForTreeTaskManager( maxThreadCount, "BackupSite", 0);
        }

        public static ITaskManager NewDownloadTaskManager(int initThreadCount, int maxDownloadThreadCount, string manageDescription = "")
        {
            return new EnumSiteForTreeTaskManager(initThreadCount, "DownloadUpload", maxDownloadThreadCount);
        }
    }
}
