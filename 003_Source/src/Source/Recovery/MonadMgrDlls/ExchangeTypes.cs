/// <summary>
/// Plain structs and constants passed through the Exchange management calls: database and mailbox
/// descriptions, a counted mailbox list, database backup state, and trace levels mapped onto
/// CTraceLog's.
/// </summary>
public struct DatabaseInfo
{
    public string sDisplayName;
    public string sGuid;
    public string sSGName;
    public string sSGGuid;
    public string strMasterType;
    public string strActiveServer;
    public bool bIsMountedNow;
    public bool bIsPublicFolderDatabase;
}

namespace MonadMgrDlls
{
    public struct CMMailboxItem
    {
        public string sDisplayName;
        public string sGuid;
        public long ExtendedSize;
    }

    public struct CMMailboxList
    {
        public int imbItemCount;
        public CMMailboxItem[] cmmbItem;

        /// <summary>
        /// The array gets num default entries while the count starts at 0; ExchangeHost's Print
        /// shows only as many entries as the count says.
        /// </summary>
        public CMMailboxList(int num)
        {
            imbItemCount = 0;
            cmmbItem = new CMMailboxItem[num];
        }
    }

    public struct DatabaseStatus
    {
        public bool Mounted;
        public bool BackupInProgress;
        public long LastFullBackupTime;
        public long LastIncrBackupTime;
    }

    public struct CExchangeServerInfo
    {
        public string sDomain;
    }

    public enum ExchangeServerVersion
    {
        /// <summary>
        /// Later members count on from 6: Ver2010 is 7 and Ver2013 is 8, the VERSION values
        /// ExchangeHost hands to Init.
        /// </summary>
        Ver2007_Original = 6,
        Ver2010,
        Ver2013
    }

    // Levels of CTraceLog.TraceLog.Trace: EMERG and ERROR are always written.
    public static class TLogLevel
    {
        /// <summary>
        /// EMERG takes the TRC_ERROR value too, so it can't be told apart from ERROR.
        /// </summary>
        public const int EMERG = (int)CTraceLog.TraceLog.LogLevel.TRC_ERROR;
        public const int ERROR = (int)CTraceLog.TraceLog.LogLevel.TRC_ERROR;
        public const int WARNING = (int)CTraceLog.TraceLog.LogLevel.TRC_WARNING;
        public const int INFO = (int)CTraceLog.TraceLog.LogLevel.TRC_INFO;
    }
}
