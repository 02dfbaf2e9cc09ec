/*
 * Exposes the SharePoint backup, browse and restore interface to COM. Every call is forwarded to a
 * backend instance, which starts as PellaraSharePointNew. SetDbVersion(0) swaps it for
 * PellaraSharePointOld, so calls made before the swap went to the discarded instance. Before
 * forwarding, the backup and restore runs rewrite a path argument through SetMountVolPath.
 * Afterwards, the runs, EndBrowseForBackup and BrowseChildrenForRestore call
 * InitDisposeStaticObject.DisposeObject, while the observer methods, BeginBrowseForBackup,
 * BrowseChildrenForBackup and SetJobInfo only forward.
 */
using System;
using System.Runtime.InteropServices;

using Pellara.Office365.Exchange;

namespace SharePointCom
{

    [ProgId("SharePointCom.PellaraSharePoint"),
        ClassInterface(ClassInterfaceType.None),
        Guid("eba9229c-24c2-4e2c-9ea7-3cc03dbeabe0"), ComVisible(true)]
    public class PellaraSharePoint : ISharePoint, ISPEventSink
    {
        /// <summary>
        /// Every interface call goes to this backend, and it is replaced at most once, by
        /// SetDbVersion switching to the old backend.
        /// </summary>
        IPellaraSharePointBase Instance;

        public PellaraSharePoint()
        {
            Instance = new PellaraSharePointNew();
        }

        public void SetDbVersion(int versionNumber)
        {
            // Only version 0 changes anything, and a repeated 0 keeps the existing old instance
            // instead of creating another; any other number leaves the current backend in place.
            if (!(Instance is PellaraSharePointOld) && versionNumber == 0)
            {
                Instance = new PellaraSharePointOld();
            }
        }

        //  implement all methods of ISharePoint interface
        public void addObserver(string topic, ISPObserver observer)
        {
            Instance.addObserver(topic, observer);
        }

        public int BeginBrowseForBackup(string rootSiteUrl, string userName, string password, out SharePointObject rootObject)
        {
            return Instance.BeginBrowseForBackup(rootSiteUrl, userName, password, out rootObject);
        }
        public int BrowseChildrenForBackup(string spObjectPath, out ISharePointObjectCollection allChildren)
        {
            return Instance.BrowseChildrenForBackup(spObjectPath, out allChildren);
        }
        public int BrowseChildrenForRestore(string localSession, SharePointObject spObject, out ISharePointObjectCollection allChildren)
        {
            int retVal = Instance.BrowseChildrenForRestore(localSession, spObject, out allChildren);
            // Static state is disposed once the restore-side browse returns. Backup browsing
            // instead defers disposal until EndBrowseForBackup.
            InitDisposeStaticObject.DisposeObject();
            return retVal;
        }

        public int EndBrowseForBackup(string rootSiteUrl)
        {

            int retVal = Instance.EndBrowseForBackup(rootSiteUrl);
            InitDisposeStaticObject.DisposeObject();
            return retVal;
        }

        public ISPObserver[] getObserver(string topic)
        {
            return Instance.getObserver(topic);
        }

        public void removeObserver(string topic, ISPObserver observer)
        {
            Instance.removeObserver(topic, observer);
        }

        public int RunBackup(string rootSiteUrl, string userName, string password, bool isFull, string localDestFolder, ISharePointObjectCollection backupItems)
        {
            // The destination folder is rewritten in place through ref before the backend sees it.
            // The two restore methods apply the same call to the session path instead.
            Pellara.Office365.Exchange.Util.IOEx.SetMountVolPath(ref localDestFolder);
            int retVal = Instance.RunBackup(rootSiteUrl, userName, password, isFull, localDestFolder, backupItems);
            // Disposal runs only after a normal return, because there is no finally block. An
            // exception thrown by the backend skips it.
            InitDisposeStaticObject.DisposeObject();
            return retVal;
        }
        public int RunRestoreToDisk(string localSession, string localDestFolder, string restoreOptions, ISharePointObjectCollection restoreItems)
        {
            Pellara.Office365.Exchange.Util.IOEx.SetMountVolPath(ref localSession);
            int retVal = Instance.RunRestoreToDisk(localSession, localDestFolder, restoreOptions, restoreItems);
            InitDisposeStaticObject.DisposeObject();
            return retVal;
        }
        public int RunRestoreToOriginal(string rootSiteUrl, string userName, string password, string localSession, string restoreOptions, ISharePointObjectCollection restoreItems)
        {
            Pellara.Office365.Exchange.Util.IOEx.SetMountVolPath(ref localSession);
            int retVal = Instance.RunRestoreToOriginal(rootSiteUrl, userName, password, localSession, restoreOptions, restoreItems);
            InitDisposeStaticObject.DisposeObject();
            return retVal;
        }

        public int SetJobInfo(int jobId, int jobType)
        {
            return Instance.SetJobInfo(jobId, jobType);
        }

    }
}
