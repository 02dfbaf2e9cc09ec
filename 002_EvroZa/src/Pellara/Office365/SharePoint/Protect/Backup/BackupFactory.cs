/*
 * Builds a site backup job from a destination folder, credentials, a root URL and a choice of full
 * or incremental backup. The chosen workflow is wrapped so callers can set the selected items, run
 * the backup and read a Success or Failed result.
 */
using EvroZa;
using EvroZa.Util;

namespace Pellara.Office365.SharePoint.Protect.Backup
{
    public enum BackupResult
    {
        Success,
        Failed
    }

    /// <summary>
    /// A backup job of a site: a full backup or an incremental one over the catalog of the last backup.
    /// </summary>
    public class BackupForChange
    {
        private readonly FullBackupWorkFlow _workFlow;
        private readonly string _rootUrl;

        public BackupForChange(FullBackupWorkFlow workFlow, string rootUrl)
        {
            _workFlow = workFlow;
            _rootUrl = rootUrl;
        }

        public SelectedItemCollection SelectedItems
        {
            get { return _workFlow.SelectedItems; }
            set { _workFlow.SelectedItems = value; }
        }

        public void Backup()
        {
            _workFlow.DoBackup(_rootUrl);
        }

        public BackupResult GetBackupResult()
        {
            // Failed when every list failed, or when the static list total is zero, so a run that
            // counted no lists is also Failed. The count is a static field, shared by all
            // workflows in the process.
            return _workFlow.IsAllListBackupFailed() || FullBackupWorkFlow.m_BackupListTotalCount == 0 ? BackupResult.Failed : BackupResult.Success;
        }
    }

    public static class BackupFactory
    {
        public static BackupForChange GetInstance(string localDestFolder, string userName, string password, string rootUrl, bool isFull)
        {
            // IncrementBackup is a FullBackupWorkFlow, so both kinds run through the same wrapper.
            FullBackupWorkFlow workFlow = isFull ? new FullBackupWorkFlow(userName, password, localDestFolder) : new IncrementBackup(userName, password, localDestFolder);
            return new BackupForChange(workFlow, rootUrl);
        }
    }
}
