/*
 * COM-visible contract for browsing, backing up and restoring SharePoint content, passing sets of
 * objects in and out as ISharePointObjectCollection. Every member except SetDbVersion returns an
 * int status code.
 */
using System;
using System.Runtime.InteropServices;

namespace SharePointCom
{
    [Guid("564fac97-261a-496b-a168-d550bc88d4d1"), ComVisible(true)]
    public interface ISharePoint
    {
        int BeginBrowseForBackup(string rootSiteUrl,
                    string userName,
                    string password,
                    out SharePointObject rootObject);

        /// <summary>
        /// Children are looked up by a path string rather than a SharePointObject, and no
        /// credentials are passed here.
        /// </summary>
        int BrowseChildrenForBackup(string spObjectPath,
            out ISharePointObjectCollection allChildren);

        int EndBrowseForBackup(string rootSiteUrl);

        /// <summary>
        /// Restore browsing works from a local session and the parent SharePointObject, with no
        /// site URL or credentials.
        /// </summary>
        int BrowseChildrenForRestore(string localSession,
            SharePointObject spObject,
            out ISharePointObjectCollection allChildren);

        int RunBackup(
            string rootSiteUrl,
            string userName,
            string password,
            bool isFull,
            string localDestFolder,
            ISharePointObjectCollection backupItems);

        int RunRestoreToOriginal(string rootSiteUrl,
            string userName,
            string password,
            string localSession,
            string restoreOptions,
            ISharePointObjectCollection restoreItems);

        /// <summary>
        /// Restoring to disk takes only the local session, a destination folder and options, with
        /// no site URL or credentials.
        /// </summary>
        int RunRestoreToDisk(string localSession,
            string localDestFolder,
            string restoreOptions,
            ISharePointObjectCollection restoreItems);
        int SetJobInfo(int jobId, int jobType);
        void SetDbVersion(int versionNumber);
    }
}
