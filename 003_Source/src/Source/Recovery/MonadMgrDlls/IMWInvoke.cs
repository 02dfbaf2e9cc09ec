/*
 * Declares the Exchange management calls under a fixed Guid, which COM uses as the interface ID:
 * Init with a server version and log level, then filters and basic settings, database mount,
 * overwrite and status calls, recovery storage group and mailbox restore calls, and mailbox and
 * user creation. All but DisPose and CancelRestoreMailbox return an int, and results come back
 * through out structs. ExchangeHost drives it by reflection, goes on only when Init returns 0, and
 * calls DisPose last.
 */
using System.Runtime.InteropServices;

namespace MonadMgrDlls
{
    [Guid("9C4D8F2E-5B1A-4E67-A3C2-7D0E6B8F1A54")]
    public interface IMWInvoke
    {
        /// <summary>
        /// ExchangeHost passes an ExchangeServerVersion value (6, 7 or 8) and the CTraceLog
        /// TRC_DEBUG level here.
        /// </summary>
        int Init(int iExchVersion, int iLogLevel);
        void DisPose();
        int SetFolderFilters(bool bIncludeFolder, string[] FolderFiltersArray);
        /// <summary>
        /// The time bounds are longs; ExchangeHost passes them either as raw numbers or as a parsed
        /// date turned into a Windows file time.
        /// </summary>
        int SetMessageFilters(string[] SubjectKeywordsArray, string[] ContentsKeywordsArray, string[] AttachmentsKeywordsArray, long llStartTime, long llEndTime);
        int SetMessageFiltersEx(string[] SubjectKeywordsArray, string[] ContentsKeywordsArray, string[] AttachmentsKeywordsArray, string[] AllContentsArray, int LocaleId, long llStartTime, long llEndTime);
        int SetBasicInfo(string GlobalCatalogServer, string TargetFolder, string ReportFile, int nBadItemLimits, int nMaxThread, bool bValidateOnly);
        int MountDatabase(string strDatabaseDN, int iTimeout);
        int DismountDatabase(string strDatabaseDN, int iTimeout);
        int EnableDBOverwrittenForRestore(string strDatabaseDN, bool bIsPublic, int iTimeout);
        int DisableDBOverwrittenForRestore(string strDatabaseDN, bool bIsPublic, int iTimeout);
        int GetMailboxTable(string strMDBDN, out CMMailboxList MBList, int iTimeout);
        int CreateRSGGroup(string strRSGName, string strServer, string strLogFolder, string strSystemFolder, int iTimeout);
        int RemoveDatabase(string strDBDN, int iTimeout);
        int CreateRSGDB(string strRSGDBName, string strDBDNtoRecover, string strRSGGroupDN, string strEDBPath, int iTimeout);
        int RemoveRSGGroup(string RSGDN);
        /// <summary>
        /// With ExchangeHost, a RestoreMailbox started with &amp; runs on its own thread, so this
        /// call can arrive while that restore is still running.
        /// </summary>
        void CancelRestoreMailbox();
        int RestoreMailbox(string strMailboxGuid, string strRSGDN, int iTimeout);
        int GetStorageGroupCopyStatus(string StorageGroupDN, int iTimeout);
        int GetExchangeServerInfo(string ServerName, out CExchangeServerInfo ExchInfo);
        int CreateMailbox(string Name, string Database, string OrganizationUnit, string password, string UserPrincpleName, string Alias, string DisplayName, string LastName, string FirstName, string Initials, bool ResetPasswordOnLogon, string samAccountName);
        int CreateMailUser(string UserName, string FirstName, string Password, string ExternalEmailAddress, string UserPrincpalName, string OrganizationalUni, string Alias);
        int EnableMailbox(string Database, string UserPrincpleName, string UserName, string Alias);
        int GetDatabaseStatus(string strDBDN, bool bPublicDatabase, out DatabaseStatus DBStatus);
        int GetAllDatabaseInfo(string strServerName, out DatabaseInfoArray DB_info_list);
    }
}
