/*
 * Holds string names and integer codes for topics, keys, values, file names and job results. The
 * class has no access modifier, so it is internal to its assembly, and its members are static
 * readonly fields rather than constants, so their values are read at run time instead of being
 * copied into callers at compile time.
 */
namespace EvroZa.Util
{
    class SPConstants
    {
        /// <summary>
        /// Topic names, one for each kind of job or command.
        /// </summary>
        public static readonly string Topic_FullBackup = "FullBackup";
        public static readonly string Topic_Restore = "Restore";
        public static readonly string Topic_IncrementalBackup = "IncrementalBackup";
        public static readonly string Topic_JobCommand = "JobCommand";
        public static readonly string Topic_FileDownload = "FileDownload";

        // Keys
        public static readonly string TopicKey_Cancelled = "Cancelled";
        /// <summary>
        /// Progress, error and counter key names; counters come in pairs of current and total
        /// count, such as BackupListCurrentCount and BackupListTotalCount.
        /// </summary>
        public static readonly string TopicKey_JobProgress = "JobProgress";
        public static readonly string TopicKey_JobErrorCode = "JobErrorCode";
        public static readonly string TopicKey_JobErrorMessage = "JobErrorMessage";
        public static readonly string TopicKey_TransferDataSize = "TransferDataSize";
        public static readonly string TopicKey_CurrentTotalListCount = "CurrentTotalListCount";
        public static readonly string TopicKey_BeginCalcListCount = "BeginCalcListCount";
        public static readonly string TopicKey_BackupList = "BackupList";
        public static readonly string TopicKey_BackupListCurrentCount = "BackupListCurrentCount";
        public static readonly string TopicKey_BackupListTotalCount = "BackupListTotalCount";
        public static readonly string TopicKey_DownloadFile = "DownloadFile";
        public static readonly string TopicKey_DownloadFileCurrentCount = "DownloadFileCurrentCount";
        public static readonly string TopicKey_DownloadFileTotalCount = "DownloadFileTotalCount";
        public static readonly string TopicKey_CheckNewlyAddedSiteAndList = "CheckNewlyAddedSiteAndList";
        public static readonly string TopicKey_BackupChange = "BackupChange";
        public static readonly string TopicKey_BackupChangeCurrentCount = "BackupChangeCurrentCount";
        public static readonly string TopicKey_BackupChangeTotalCount = "BackupChangeTotalCount";
        public static readonly string TopicKey_RestoreTotalListItemCount = "RestoreTotalListItemCount";


        /// <summary>
        /// Each key's string begins with its group name, Information_ here and Warning_ or Error_
        /// in the groups below.
        /// </summary>
        public static readonly string TopicKey_Information_ListTotalCountInFullBackup = "Information_ListTotalCountInFullBackup";
        public static readonly string TopicKey_Information_NewListTotalCountInIncrementalBackup = "Information_NewListTotalCountInIncrementalBackup";
        public static readonly string TopicKey_Information_ChangesTotalCountInIncrementalBackup = "Information_ChangesTotalCountInIncrementalBackup";

        // Warning Keys
        public static readonly string TopicKey_Warning_DownloadFile_FileNotExist = "Warning_DownloadFile_FileNotExist";
        /// <summary>
        /// Warning keys cover failures at each level from site down to version, plus download
        /// failures.
        /// </summary>
        public static readonly string TopicKey_Warning_NoListFoundInFullBackup = "Warning_NoListFoundInFullBackup";
        public static readonly string TopicKey_Warning_NoChangeFoundInIncrementalBackup = "Warning_NoChangeFoundInIncrementalBackup";
        public static readonly string TopicKey_Warning_DownloadFileFail_Generic = "Warning_DownloadFileFail_Generic";
        public static readonly string TopicKey_Warning_FailedToBackupSite = "Warning_FailedToBackupSite";
        public static readonly string TopicKey_Warning_FailedToBackupLibrary = "Warning_FailedToBackupLibrary";
        public static readonly string TopicKey_Warning_FailedToBackupList = "Warning_FailedToBackupList";
        public static readonly string TopicKey_Warning_FailedToBackupDocument = "Warning_FailedToBackupDocument";
        public static readonly string TopicKey_Warning_FailedToBackupListItem = "Warning_FailedToBackupListItem";
        public static readonly string TopicKey_Warning_FailedToBackupVersion = "Warning_FailedToBackupVersion";

        // Error Keys
        public static readonly string TopicKey_Error_FailedToLoginSite = "Error_FailedToLoginSite";
        public static readonly string TopicKey_Error_JobRunExecption = "Error_JobRunExecption";

        // Values
        public static readonly string TopicValue_JobProgress_Started = "Started";
        /// <summary>
        /// Progress values Started and Finished, followed by Query and the Files path segment.
        /// </summary>
        public static readonly string TopicValue_JobProgress_Finished = "Finished";
        public static readonly string TopicValue_Query = "Query";
        public static readonly string PathSegment_Files = "Files";

        /// <summary>
        /// Bare file names with no directory part.
        /// </summary>
        public static readonly string DBFileName = "SPO.cat";
        public static readonly string JobInfoTxtFileName = "JobInfo.txt";

        // Results
        public static readonly int ErrorCode_AddListItemFailed = -101;
        /// <summary>
        /// Result codes are negative: specific failures sit in the -100 range and the generic job
        /// failure in the -200 range.
        /// </summary>
        public static readonly int ErrorCode_JobCancelled = -102;
        
        // Results (Generic)
        public static readonly int ErrorCode_JobRunGenericExecption = -201;
    }
}
