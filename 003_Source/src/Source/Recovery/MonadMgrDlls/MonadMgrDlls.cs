/*
 * Runs Exchange management cmdlets through PowerShell for a recovery tool and reports each outcome
 * to COM callers as an integer code. Init loads the version's snap-in into one
 * RunspaceConfiguration and opens two runspaces on it: m_ri for nearly all commands, and m_riRBL,
 * with a MyHost host, for restore-mailbox alone. Most public methods quote their arguments into
 * one command string, invoke it, and turn the error list into a code through CheckErrorList. The
 * filter and basic-info setters add switches to the shared Params text that RestoreMailbox
 * appends, and GetMailboxTable hands out its result page by page over several calls.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;

using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Security;
using System.Runtime.InteropServices;
using CTraceLog;

namespace MonadMgrDlls
{
    /// <summary>
    /// Exposed to COM with no generated class interface, so clients reach these methods only
    /// through IMWInvoke. One instance holds both runspaces, the filter text and the paging state,
    /// and its methods share that state without locking it; CancelRestoreMailbox is the one call
    /// made to run while another, RestoreMailbox, is still blocked.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None), Guid("1A36AA61-E460-488f-9B78-66C4DF384701")]
    public class MWInvoke : IMWInvoke
    {
        #region private variable
        //exchange version
        private int m_iExchVersion = 0;
        // Current page of the mailbox query.
        private int iCurrentMBPage = 0;
        // Logger
        private CTraceLog.TraceLog trc = null;
        /// <summary>
        /// Switch text built by SetFolderFilters, SetMessageFilters, SetMessageFiltersEx and
        /// SetBasicInfo, then appended to every restore-mailbox command. Nothing in this class
        /// clears it, so it only grows: calling a setter twice repeats its switches in the command.
        /// </summary>
        private string Params = "";
        /// <summary>
        /// Full result of the last get-mailboxstatistics query, kept between GetMailboxTable calls
        /// so that later pages are cut from it without running the query again; it is null until a
        /// query has filled it.
        /// </summary>
        private CMMailboxItem[] FullMBItems = null;
        // PowerShell instance for invoke operation.
        private RunspaceInvoke m_ri = null;
        /// <summary>
        /// One configuration shared by both runspaces; DisPose removes the snap-in from it only
        /// when Init got far enough to set m_bInit.
        /// </summary>
        private RunspaceConfiguration m_rc = null;
        /// <summary>
        /// Runspace behind m_ri; variables set by one Invoke on it stay defined for the next, which
        /// CreateMailbox and CreateMailUser depend on.
        /// </summary>
        private Runspace m_rspc = null;
        // Command Runspec reusing bug workaround.
        private Runspace m_rspcRBL = null;
        // Runspec for RBL
        private RunspaceInvoke m_riRBL = null;
        // Page size of mailbox query, 1000 by default.
        private int MblPageSize = 1000;
        /// <summary>
        /// Set only after both runspaces have opened; while true, Init returns 0 at once without
        /// touching anything.
        /// </summary>
        private bool m_bInit = false;
        /// <summary>
        /// Worker running RestoreMailboxRoutine while RestoreMailbox waits on it; non-null only
        /// during that wait, which is the window in which CancelRestoreMailbox can stop it.
        /// </summary>
        private Thread m_RestoreMailboxThread = null;
        /// <summary>
        /// Complete restore-mailbox text passed to RestoreMailboxRoutine through this field,
        /// because a ThreadStart delegate takes no argument.
        /// </summary>
        private string m_restoreMailboxCmd = null;
        /// <summary>
        /// Result code shared between public methods and the worker routines: AsyncInvokeRoutine
        /// and RestoreMailboxRoutine write it on their own thread, and the caller reads it after
        /// the join.
        /// </summary>
        private int m_ErrorCode = 0;
        /// <summary>
        /// Set by SetBasicInfo when a target folder is given and never set back to false, so every
        /// later RestoreMailbox on this object adds -RSGMailbox.
        /// </summary>
        private bool m_bRestoreToFolder = false;
        /// <summary>
        /// Host object for the restore runspace; it receives the trace log by reference when Init
        /// creates it.
        /// </summary>
        private MyHost m_host = null;
        /// <summary>
        /// Command text read by AsyncInvokeRoutine; it is set just before the worker thread starts.
        /// </summary>
        private string m_commonCmd = null;
        /// <summary>
        /// Scratch array of mailbox database rows, rebuilt by each database listing call before the
        /// rows are copied into the caller's DatabaseInfoArray.
        /// </summary>
        private DatabaseInfo[] databaseinfoItem = null;
        /// <summary>
        /// Scratch array of public folder database rows, filled and copied in the same way as
        /// databaseinfoItem.
        /// </summary>
        private DatabaseInfo[] publicfolderdatabseinfoItem = null;
        #endregion

        //default constructor
        public MWInvoke()
        {
        }        
        //
        // Initialize a Exchange PowerShell Invoker.
        //
        #region IMonadMgrDll Members

        public int Init(int iExchVersion, int iLogLevel)
        {
            // Returns 0 on success, also when already initialized and when the version is below
            // Ver2007_Original, in which case nothing is opened and m_bInit stays false. A
            // RuntimeException during setup gives 58; other exception types are not caught here.
            int retVal = 0;


            // An Init on an initialized object returns before the log level line, so a new version
            // and a new log level are both ignored.
            if (m_bInit)
                return retVal;

            // The logger is made once and reused; the other methods trace without checking it, so
            // Init must have run before them.
            if (trc == null)
                trc = new TraceLog();

            trc.SetLogLevel(iLogLevel);
            trc.Trace(TLogLevel.EMERG, "Current log level: {0,-10:D}", iLogLevel);

            trc.Trace(TLogLevel.EMERG, "Exchange version: {0,-10:D}", iExchVersion);

            trc.Trace(TLogLevel.EMERG, "MWInvoke::Init - begin.");
			//if version is not 2007, see version to monad command
			if ( iExchVersion < (int)ExchangeServerVersion.Ver2007_Original ) // Unknown
			{
				// Returns 0 with no runspace opened; this ERROR trace is the only record that the
				// version was not handled.
				trc.Trace(TLogLevel.ERROR, "Unhandled exchange version for MonadMgrDll, ver={0,-10:D}.", iExchVersion );
                trc.Trace(TLogLevel.EMERG, "MWInvoke::Init - end.");
				return 0;
			}

            // If the snap-in load or a runspace open throws RuntimeException, m_bInit stays false,
            // 58 is returned, and any runspace already opened stays in its field for DisPose to
            // release.
            try
            {
                //Set runtime environment
                m_rc = RunspaceConfiguration.Create();
                PSSnapInException warning = null;
                trc.Trace(TLogLevel.EMERG, "Exchange version {0,-10:D}.", iExchVersion);
                // Exactly Ver2007_Original loads the Admin snap-in, while Ver2010 and any value at
                // or above Ver2013 load E2010. A version matching none of the three branches opens
                // the runspaces with no Exchange snap-in.
                if (iExchVersion == (int)ExchangeServerVersion.Ver2007_Original) // Exchange 2007
                {
                    // Exchange2007 has no 2003 module
                    m_rc.AddPSSnapIn("Microsoft.Exchange.Management.PowerShell.Admin", out warning);
                    trc.Trace(TLogLevel.EMERG, "Add snap-in for exchange 2007, .");
                }
                else if ( iExchVersion == (int)ExchangeServerVersion.Ver2010 ) // Exchange 2010 SP1
				{
                    m_rc.AddPSSnapIn("Microsoft.Exchange.Management.PowerShell.E2010", out warning);
                    trc.Trace(TLogLevel.EMERG, "Add snap-in for exchange 2010, .");
                }
                else if ( iExchVersion >= (int)ExchangeServerVersion.Ver2013 ) // Exchange 2013
                {
                    m_rc.AddPSSnapIn("Microsoft.Exchange.Management.PowerShell.E2010", out warning);
                    trc.Trace(TLogLevel.EMERG, "Add snap-in for exchange 2013, .");
                }

                //create Runspace
                m_rspc = RunspaceFactory.CreateRunspace(m_rc);

                // The runspace must be open before RunspaceInvoke wraps it; m_ri then serves every
                // synchronous command and AsyncInvokeRoutine.
                m_rspc.Open();
                trc.Trace(TLogLevel.EMERG, "[MonadMgrDlls] RunspaceFactory Open");
                m_ri = new RunspaceInvoke(m_rspc);

                //create Runspace
                m_host = new MyHost(ref trc);
                // A second runspace on the same configuration but with MyHost as its host, so a
                // restore-mailbox pipeline runs apart from m_ri and can be stopped through m_riRBL
                // without halting other commands.
                m_rspcRBL = RunspaceFactory.CreateRunspace(m_host, m_rc);
                m_rspcRBL.Open();
                m_riRBL = new RunspaceInvoke(m_rspcRBL);

                trc.Trace(TLogLevel.EMERG, "MonadMgrDll initialize successfully!");

                // The version is stored only on success; GetAllDatabaseInfo and DisPose branch on
                // it later.
                m_iExchVersion = iExchVersion;
                m_bInit = true;
            }
            catch (RuntimeException ex)
            {
                retVal = 58;
                trc.Trace(TLogLevel.ERROR, ex.Message);
            }
            trc.Trace(TLogLevel.EMERG, "MWInvoke::Init - end.");
            return retVal;
        }

        //
        // Destory Exchange PowerShell Invoker
        //
        public void DisPose()
        {
            // Releases each invoker before the runspace it wraps, then the restore runspace, then
            // the main one. The fields keep their references and m_bInit stays true, so a later
            // Init on this object returns 0 without opening anything.
            if ( m_ri != null )
            {
                m_ri.Dispose();
            }

            if (m_riRBL != null)
            {
                m_riRBL.Dispose();
            }

            if (m_rspcRBL != null)
            {
                m_rspcRBL.Dispose();
                m_rspcRBL.Close();
            }

            if (m_rspc != null)
            {
                m_rspc.Dispose();
                m_rspc.Close();
            }

            // The snap-in name mirrors Init: Admin for Ver2007_Original and E2010 for every other
            // initialized version.
            if (m_rc != null && m_bInit)
            {
                PSSnapInException warning = null;
                m_rc.RemovePSSnapIn(m_iExchVersion == (int)ExchangeServerVersion.Ver2007_Original ? "Microsoft.Exchange.Management.PowerShell.Admin" : "Microsoft.Exchange.Management.PowerShell.E2010", out warning);
            }


            if (trc != null)
            {
                trc.Trace(TLogLevel.EMERG, "[MonadMgrDlls] Object destoryed");
                trc.Dispose();
            }
        }

        //
        // Pass in the folder filter options.
        //
        public int SetFolderFilters([MarshalAs(UnmanagedType.Bool)] bool	bIncludeFolder,
                                     [MarshalAs(UnmanagedType.SafeArray)] string[] FolderFiltersArray)
        {
            // Adds one -IncludeFolders or -ExcludeFolders switch, followed by a comma-separated
            // list of quoted, wrapped names, to Params and returns 0. A null or empty array adds
            // nothing, and the include flag is then ignored. For two wrapped names A and B with
            // bIncludeFolder true, the added text is " -IncludeFolders  'A', 'B'".
            trc.Trace(TLogLevel.EMERG, "MWInvoke::SetFolderFilters - begin");
            if (FolderFiltersArray != null && FolderFiltersArray.Length != 0)
            {
                // Generate the parameter string including folder filtering information.
                if (bIncludeFolder)
                {
                    Params += " -IncludeFolders ";
                }
                else
                {
                    Params += " -ExcludeFolders ";
                }
                // The comma goes after every name except the last, so PowerShell reads the list as
                // one array argument to the switch.
                for (int i = 0; i < FolderFiltersArray.Length; i++)
                {
                    if (i == (FolderFiltersArray.Length - 1))
                    {
                        Params += " '" + HelpClass.wrapStringParamer(FolderFiltersArray[i]) + "'";
                    }
                    else
                    {
                        Params += " '" + HelpClass.wrapStringParamer(FolderFiltersArray[i]) + "'" + ",";
                    }
                }
            }

            // The whole accumulated Params is traced here, including switches left by earlier
            // setter calls.
            trc.Trace(TLogLevel.EMERG, Params);
            trc.Trace(TLogLevel.EMERG, "MWInvoke::SetFolderFilters - end");
            return 0;
        }

        //
        // Pass in the message filter options.
        //
        public int SetMessageFilters(
            [MarshalAs(UnmanagedType.SafeArray)] string[] SubjectKeywordsArray,
            [MarshalAs(UnmanagedType.SafeArray)] string[] ContentsKeywordsArray,
            [MarshalAs(UnmanagedType.SafeArray)] string[] AttachmentsKeywordsArray,
            [MarshalAs(UnmanagedType.U8)] long llStartTime,
            [MarshalAs(UnmanagedType.U8)] long llEndTime
        )
        {
            // Adds the date, subject, content and attachment switches to Params and returns 0.
            // -StartDate and -EndDate are added on every call, even for zero file times; each
            // keyword list is added only when it has entries, in the same comma-joined quoted form
            // as SetFolderFilters.
            trc.Trace(TLogLevel.EMERG, "MWInvoke::SetMessageFilters - begin");
            // The inputs are Windows file times in 100-nanosecond ticks; FromFileTime turns them
            // into local time, and the invariant culture then writes them as MM/dd/yyyy HH:mm:ss
            // whatever the process culture is. A value outside the DateTime range throws
            // ArgumentOutOfRangeException, which nothing here catches.
            DateTime dtStartTime = DateTime.FromFileTime(llStartTime);
            DateTime dtEndTime = DateTime.FromFileTime(llEndTime);

            // Generate the parameter string including message filtering information.
            Params += " -StartDate " + "'" + dtStartTime.ToString(System.Globalization.CultureInfo.InvariantCulture) + "'" + " ";
            Params += " -EndDate" + " '" + dtEndTime.ToString(System.Globalization.CultureInfo.InvariantCulture) + "'" + " ";
            // Each keyword is wrapped by HelpClass.wrapStringParamer and set in single quotes; a
            // null or empty array leaves the whole switch out.
            if (SubjectKeywordsArray != null && SubjectKeywordsArray.Length != 0)
            {
                Params += " -SubjectKeywords ";
                for (int i = 0; i < SubjectKeywordsArray.Length; i++)
                {
                    if (i == (SubjectKeywordsArray.Length - 1))
                    {
                        Params += " '" + HelpClass.wrapStringParamer(SubjectKeywordsArray[i]) + "'";
                    }
                    else
                    {
                        Params += " '" + HelpClass.wrapStringParamer(SubjectKeywordsArray[i]) + "'" + ",";
                    }
                }
            }

            // Content keywords, and attachment file names below, use the same list pattern as the
            // subject keywords.
            if (ContentsKeywordsArray != null && ContentsKeywordsArray.Length != 0)
            {
                Params += " -ContentKeywords ";
                for (int i = 0; i < ContentsKeywordsArray.Length; i++)
                {
                    if (i == (ContentsKeywordsArray.Length - 1))
                    {
                        Params += " '" + HelpClass.wrapStringParamer(ContentsKeywordsArray[i]) + "'";
                    }
                    else
                    {
                        Params += " '" + HelpClass.wrapStringParamer(ContentsKeywordsArray[i]) + "'" + ",";
                    }
                }
            }

            if (AttachmentsKeywordsArray != null && AttachmentsKeywordsArray.Length != 0)
            {
                Params += " -AttachmentFilenames ";
                for (int i = 0; i < AttachmentsKeywordsArray.Length; i++)
                {
                    if (i == (AttachmentsKeywordsArray.Length - 1))
                    {
                        Params += " '" + HelpClass.wrapStringParamer(AttachmentsKeywordsArray[i]) + "'";
                    }
                    else
                    {
                        Params += " '" + HelpClass.wrapStringParamer(AttachmentsKeywordsArray[i]) + "'" + ",";
                    }
                }
            }

            trc.Trace(TLogLevel.EMERG, Params);
            trc.Trace(TLogLevel.EMERG, "MWInvoke::SetMessageFilters - end");
            return 0;
        }

        //
        // Pass in the message filter options for Exchange 2010.
        //
        public int SetMessageFiltersEx(
            [MarshalAs(UnmanagedType.SafeArray)] string[] SubjectKeywordsArray,
            [MarshalAs(UnmanagedType.SafeArray)] string[] ContentsKeywordsArray,
            [MarshalAs(UnmanagedType.SafeArray)] string[] AttachmentsKeywordsArray,
            [MarshalAs(UnmanagedType.SafeArray)] string[] AllContentsArray,
            int LocaleId,
            [MarshalAs(UnmanagedType.U8)] long llStartTime,
            [MarshalAs(UnmanagedType.U8)] long llEndTime
        )
        {
            // Builds everything SetMessageFilters builds, then adds -Locale when LocaleId names a
            // culture the system knows and -AllContentKeywords when AllContentsArray has entries.
            // An unknown LocaleId is only traced, the other switches still apply, and 0 is
            // returned in every handled case.
            trc.Trace(TLogLevel.EMERG, "MWInvoke::SetMessageFiltersEx - begin");
            // Generate the parameter string including message filtering information.
            SetMessageFilters(SubjectKeywordsArray, ContentsKeywordsArray, AttachmentsKeywordsArray, llStartTime, llEndTime);
            try
            {
                // The CultureInfo is built only to test the id: for an id the system does not know
                // the constructor throws an ArgumentException-derived error, which skips the
                // -Locale text. A valid id of 1033 appends " -Locale 1033 ".
                System.Globalization.CultureInfo ci = new System.Globalization.CultureInfo(LocaleId);
                Params += " -Locale " + LocaleId.ToString() + " ";
            }
            catch (System.ArgumentException ex)
            {
                trc.Trace(TLogLevel.ERROR, "the {0,-10:D} is not a valid Locale Id | {1}",
                    LocaleId,
                    ex.Message);
            }

            if (AllContentsArray != null && AllContentsArray.Length != 0)
            {
                Params += " -AllContentKeywords ";
                for (int i = 0; i < AllContentsArray.Length; i++)
                {
                    if (i == (AllContentsArray.Length - 1))
                    {
                        Params += " '" + HelpClass.wrapStringParamer(AllContentsArray[i]) + "'";
                    }
                    else
                    {
                        Params += " '" + HelpClass.wrapStringParamer(AllContentsArray[i]) + "'" + ",";
                    }
                }
            }

            trc.Trace(TLogLevel.EMERG, Params);
            trc.Trace(TLogLevel.EMERG, "MWInvoke::SetMessageFiltersEx - end");
            return 0;
        }

        //
        // Pass in the basic info for our restore session.
        //
        public int SetBasicInfo(
            [MarshalAs(UnmanagedType.LPWStr)] string GlobalCatalogServer,
            [MarshalAs(UnmanagedType.LPWStr)] string TargetFolder,
            [MarshalAs(UnmanagedType.LPWStr)] string ReportFile,
            int nBadItemLimits,
            int nMaxThread,
            [MarshalAs(UnmanagedType.Bool)] bool bValidateOnly
        )
        {
            // Adds one switch per supplied setting to Params and returns 0. Null or empty strings
            // and counts of zero or less are left out, as is a false bValidateOnly, so the
            // cmdlet's own default applies to them. nBadItemLimits 50 and nMaxThread 4 add "
            // -BadItemLimit 50 -MaxThreads 4".
            trc.Trace(TLogLevel.EMERG, "MWInvoke::SetBasicInfo - begin");
            if (GlobalCatalogServer != null && GlobalCatalogServer != "")
            {
                Params += " -GlobalCatalog " + "'" + HelpClass.wrapStringParamer(GlobalCatalogServer) + "'" + " ";
            }

            if (TargetFolder != null && TargetFolder != "")
            {
                Params += " -TargetFolder " + "'" + HelpClass.wrapStringParamer(TargetFolder) + "'" + " ";
                // Remembered for RestoreMailbox, which in this mode also names the source mailbox
                // with -RSGMailbox.
                m_bRestoreToFolder = true;
            }

            if (ReportFile != null && ReportFile != "")
            {
                Params += " -ReportFile " + "'" + HelpClass.wrapStringParamer(ReportFile) + "'" + " ";
            }

            if (nBadItemLimits > 0)
            {
                // No trailing space is added here, but every switch appended later begins with a
                // space, so the number stays separated.
                Params += " -BadItemLimit " + nBadItemLimits.ToString();
            }

            if (nMaxThread > 0)
            {
                Params += " -MaxThreads " + nMaxThread.ToString();
            }

            if (bValidateOnly)
            {
                Params += " -ValidateOnly:$true ";
            }

            trc.Trace(TLogLevel.EMERG, Params);
            trc.Trace(TLogLevel.EMERG, "MWInvoke::SetBasicInfo - end");
            return 0;
        }
        //
        // Check Exchange command execution errors via the result error list.
        //
        private void CheckErrorList(IList errList, int possibleError, ref int ErrorCode)
        {
            // Reports through ErrorCode and by exception: an empty list leaves ErrorCode at 0;
            // otherwise ErrorCode becomes possibleError and the first error is traced and rethrown
            // as a RuntimeException carrying its text. The caller's RuntimeException handler then
            // picks the final code, which may differ from possibleError.
            ErrorCode = 0;
            if (errList.Count > 0)
            {
                ErrorCode = possibleError;
            }
            // The throw leaves the loop on its first pass, so a list of three errors gives one
            // trace line and one exception.
            foreach (PSObject error in errList)
            {
                trc.Trace(TLogLevel.ERROR, error.ToString());
                throw new RuntimeException(error.ToString());
            }
        }

        //
        // Mount a specific mailbox database.
        //
        public int MountDatabase(
            [MarshalAs(UnmanagedType.LPWStr)] string strDatabaseDN,
            int iTimeout 
        )
        {
            //
            // Variables declaration and initialization
            //
            m_ErrorCode = 0;
            // Runs mount-database synchronously on m_ri and blocks until the cmdlet returns.
            // Returns 3 for a missing name and 1 for any pipeline error or exception, except that
            // an error whose text holds the already-mounted code counts as success.
            trc.Trace(TLogLevel.EMERG, "MWInvoke::MountDatabase - begin");
            if (strDatabaseDN == null || "" == strDatabaseDN)
            {
                m_ErrorCode = 3;
                trc.Trace(TLogLevel.ERROR, "Database Name not provided");
            }
            else
            {
                //
                // Run PowerShell script here.
                //
                string nCmd = "mount-database " + "'" + HelpClass.wrapStringParamer(strDatabaseDN) + "'";
                // bForce is fixed to true, so -Confirm:$false -AcceptDataLoss -Force is always
                // appended and the cmdlet does not wait on a confirmation prompt.
                bool bForce = true;
                if ( bForce )
                {
                    nCmd = nCmd + " -Confirm:$false -AcceptDataLoss -Force";
                }

                ICollection<PSObject> result = null;
                try
                {
					IList errList;
					IEnumerable pipEnum = null;
					trc.Trace(TLogLevel.EMERG, "PowerShell command[{0:s}]", nCmd);
					result = m_ri.Invoke(nCmd, pipEnum, out errList);
                    // An error record is rethrown as RuntimeException by CheckErrorList, so
                    // pipeline errors reach the catch below in the same way as thrown failures.
                    CheckErrorList(errList, 1, ref m_ErrorCode);
                    if ( m_ErrorCode != 0 )
                    trc.Trace(TLogLevel.ERROR, "Execute PowerShell command[{0:s}] error<{1:D}>", m_commonCmd, m_ErrorCode );
                }
                catch (RuntimeException ex)
                {
                    string msg = ex.Message;
                    string alreadyMountedError = "0x80070046";  //database is already mounted

                    m_ErrorCode = 1;
                    trc.Trace(TLogLevel.ERROR, msg);
                    // The code is matched as a substring anywhere in the message, which covers
                    // both thrown exceptions and error records rethrown by CheckErrorList; any
                    // other message keeps code 1.
                    if (msg.IndexOf(alreadyMountedError) != -1)
                    {
                        trc.Trace(TLogLevel.EMERG, "Catch exception of 0x80070046, reset m_ErrorCode to zero.");
                        m_ErrorCode = 0;
                    }
                }

                if (m_ErrorCode == 0)
                {
                    trc.Trace(TLogLevel.EMERG, "Mount database[{0:s}] successfully.", strDatabaseDN);
                }
                else
                {
                    trc.Trace(TLogLevel.EMERG, "Mount database[{0:s}] failed.", strDatabaseDN);
                }
            }

            trc.Trace(TLogLevel.EMERG, "MWInvoke::MountDatabase - end");
            return m_ErrorCode;
        }

        //
        // Dismount a specific mailbox database.
        //
        public int DismountDatabase(
            [MarshalAs(UnmanagedType.LPWStr)] string strDatabaseDN,
            int iTimeout
        )
        {
            //
            // Variables declaration and initialization
            //
            m_ErrorCode = 0;
            // Runs dismount-database on a worker thread so the caller can bound the wait by
            // iTimeout. Returns 3 for a missing name, otherwise the code the worker leaves in
            // m_ErrorCode.
            trc.Trace(TLogLevel.EMERG, "MWInvoke::DismountDatabase - begin");
            if (strDatabaseDN == null || "" == strDatabaseDN)
            {
                trc.Trace(TLogLevel.INFO, "Database Name not provided");
                m_ErrorCode = 3;
            }
            else
            {
                string nCmd = "dismount-database " + "'" + HelpClass.wrapStringParamer(strDatabaseDN) + "'" + " -confirm:$false";
                trc.Trace(TLogLevel.EMERG, "Command: {0}", nCmd);

                // AsyncInvokeRoutine reads the command from this field, so it has to be set before
                // Start and must not change while the worker runs.
                m_commonCmd = nCmd;
                Thread workThread = new Thread(this.AsyncInvokeRoutine);
                workThread.Start();
                // iTimeout is in seconds and Join takes milliseconds, so 30 waits 30000 ms. A
                // value of 0 gives no wait, and a still-running command goes straight to the stop
                // loop. Above 2147483 the product overflows, and a negative result other than -1
                // makes Join throw.
                if (!workThread.Join(iTimeout * 1000))
                {
                    // After the timeout, Stop is called on m_ri every 50 ms until the worker
                    // exits, so the method never returns while a command still holds m_ri. The
                    // worker writes m_ErrorCode once more when it ends, so that later value is the
                    // one returned.
                    m_ErrorCode = 1;
                    trc.Trace(TLogLevel.WARNING, "execute command {0} timeout", m_commonCmd);
                    while (!workThread.Join(50)) m_ri.Stop();
                }
                else
                {
                    trc.Trace(TLogLevel.EMERG, "Dismount database[{0:s}] successfully.", strDatabaseDN);
                }
            }

            trc.Trace(TLogLevel.EMERG, "MWInvoke::DismountDatabase - end");
            return m_ErrorCode;
        }

        //
        // Enable overwritten for IDB database.
        //
        public int EnableDBOverwrittenForRestore(
            [MarshalAs(UnmanagedType.LPWStr)] string strDatabaseDN,
            bool bIsPublic,
            int iTimeout)
        {
            //
            // Variables declaration and initialization
            //
            string nCmd;
            int retVal = 0;
            // Sets AllowFileRestore to $true on a mailbox database, or on a public folder database
            // when bIsPublic is true, using the same timed worker and stop loop as
            // DismountDatabase. Returns 3 for a missing name, otherwise the worker's code in
            // m_ErrorCode.
            trc.Trace(TLogLevel.EMERG, "MWInvoke::EnableDBOverwrittenForRestore - begin");
            if (strDatabaseDN == null || "" == strDatabaseDN)
            {
                trc.Trace(TLogLevel.ERROR, "Database Name not provided");
                retVal = 3;
                m_ErrorCode = retVal;
            }
            else
            {
                //
                // Run PowerShell script here.
                //


                if (false == bIsPublic  /* if it is no public folder */)
                {
                    // -confirm:$false keeps the worker from waiting on a prompt that no one could
                    // answer inside this runspace.
                    nCmd = "set-mailboxdatabase -identity " + "'" + HelpClass.wrapStringParamer(strDatabaseDN) + "'" + " -AllowFileRestore:$true -confirm:$false";
                    trc.Trace(TLogLevel.EMERG, "Set overwritten flag=true for private DB.");
                }
                else
                {
                    nCmd = " Set-PublicFolderDatabase -identity " + "'" + HelpClass.wrapStringParamer(strDatabaseDN) + "'" + " -AllowFileRestore:$true -confirm:$false";
                    trc.Trace(TLogLevel.EMERG, "Set overwritten flag=true for public DB.");
                }
                trc.Trace(TLogLevel.EMERG, "Command: {0}", nCmd);

                m_commonCmd = nCmd;
                Thread workThread = new Thread(this.AsyncInvokeRoutine);
                workThread.Start();
                if (!workThread.Join(iTimeout * 1000))
                {
                    m_ErrorCode = 1;
                    trc.Trace(TLogLevel.WARNING, "execute command {0} timeout", m_commonCmd);
                    while (!workThread.Join(50)) m_ri.Stop();
                }
                else
                    trc.Trace(TLogLevel.EMERG, "Enable overwritten for database[{0:s}] successfully.", strDatabaseDN);
            }

            trc.Trace(TLogLevel.EMERG, "MWInvoke::EnableDBOverwrittenForRestore - end");
            return m_ErrorCode;
        }

        //
        // Disable overwritten for IDB database.
        //
        public int DisableDBOverwrittenForRestore(
            [MarshalAs(UnmanagedType.LPWStr)] string strDatabaseDN,
            bool bIsPublic,
            int iTimeout)
        {
            //
            // Variables declaration and initialization
            //
            string nCmd;
            int retVal = 0;
            // Mirror of EnableDBOverwrittenForRestore that sets AllowFileRestore to $false; the
            // codes, the timeout and the stop loop behave the same way.
            trc.Trace(TLogLevel.EMERG, "MWInvoke::DisableDBOverwrittenForRestore - begin");
            if (strDatabaseDN == null || "" == strDatabaseDN)
            {
                trc.Trace(TLogLevel.ERROR, "Database Name not provided");
                retVal = 3;
                m_ErrorCode = retVal;
            }
            else
            {
                //
                // Run PowerShell script here.
                //


                if (false == bIsPublic  /* if it is no public folder */)
                {
                    nCmd = "set-mailboxdatabase -identity " + "'" + HelpClass.wrapStringParamer(strDatabaseDN) + "'" + " -AllowFileRestore:$false -confirm:$false";
                    trc.Trace(TLogLevel.EMERG, "Set overwritten flag=true for private DB.");
                }
                else
                {
                    nCmd = "Set-PublicFolderDatabase -identity " + "'" + HelpClass.wrapStringParamer(strDatabaseDN) + "'" + " -AllowFileRestore:$false -confirm:$false";
                    trc.Trace(TLogLevel.EMERG, "Set overwritten flag=true for public DB.");
                }
                trc.Trace(TLogLevel.EMERG, "Command: {0}", nCmd);

                m_commonCmd = nCmd;
                Thread workThread = new Thread(this.AsyncInvokeRoutine);
                workThread.Start();
                if (!workThread.Join(iTimeout * 1000))
                {
                    m_ErrorCode = 1;
                    trc.Trace(TLogLevel.WARNING, "execute command {0} timeout", m_commonCmd);
                    while (!workThread.Join(50)) m_ri.Stop();
                }
                else
                    trc.Trace(TLogLevel.EMERG, "Disable overwritten for database[{0:s}] successfully.", strDatabaseDN);
            }

            trc.Trace(TLogLevel.EMERG, "MWInvoke::DisableDBOverwrittenForRestore - end");
            return m_ErrorCode;
        }

        //
        // Retrieve the mailbox information from a specific mailbox database.
        //
        public int GetMailboxTable(
            [MarshalAs(UnmanagedType.LPWStr)] string strMDBDN,
            out CMMailboxList MBList,
            int iTimeout )
        {
            string nCmd;
            int iIteration = 0;
            int i = 0;
            int retVal = 0;

            // Returns one page of at most MblPageSize mailboxes per call. A non-empty strMDBDN
            // runs get-mailboxstatistics for that database, keeps the rows in FullMBItems and
            // starts at page 0; a null or empty strMDBDN skips the query and serves the next page
            // of the rows kept from before. Returns 0 when this page is the last, 30 when rows
            // remain, and 13 on query failure or when no rows were ever stored.
            trc.Trace(TLogLevel.EMERG, "MWInvoke::GetMailboxTable - begin");

            // A fresh list is handed back on every path, with imbItemCount 0 until a page is
            // copied into it.
            MBList = new CMMailboxList(1500);
            MBList.imbItemCount = 0;

            if (strMDBDN != null && "" != strMDBDN)
            {
                nCmd = "get-mailboxstatistics -Database " + "'" + HelpClass.wrapStringParamer(strMDBDN) + "'";
                // Resetting the page here makes a new query restart paging, even when the previous
                // listing was not read to its end.
                iCurrentMBPage = 0; /* first time to get the mailbox items. */
            }
            else
            {
                // Jumps straight to the paging code to serve the next page of the stored rows.
                goto Cleanup;
            }
            trc.Trace(TLogLevel.EMERG, "Command: {0}", nCmd);

            ICollection<PSObject> result = null;
            try
            {
                IList errList;
                IEnumerable pipEnum = null;
                result = m_ri.Invoke(nCmd, pipEnum, out errList);
                // On a pipeline error CheckErrorList throws, so the catch sets 13; FullMBItems
                // still holds the previous rows, while iCurrentMBPage has already been reset to 0.
                CheckErrorList(errList, 13, ref retVal);
            }
            catch (RuntimeException ex)
            {
                retVal = 13;
                trc.Trace(TLogLevel.ERROR, ex.Message);
                // Skipping to Fail leaves the page counter without the increment.
                goto Fail;
            }

            //
            // Need to get all the mailbox items, then record the iCurrentMBPage in order to get next page of mailbox items.
            //
            FullMBItems = new CMMailboxItem[result.Count];
            // Rows with no DisplayName are dropped; iIteration counts the kept rows and is always
            // the next free slot.
            iIteration = 0;
            foreach (PSObject data in result)
            {
                if (data.Members["DisplayName"].Value == null)
                {
                    continue;
                }

                FullMBItems[iIteration].sDisplayName = data.Members["DisplayName"].Value.ToString();
                FullMBItems[iIteration].sGuid = data.Members["MailboxGuid"].Value.ToString();
                FullMBItems[iIteration].ExtendedSize = HelpClass.StringToInt64(data.Members["TotalItemSize"].Value.ToString(), 10);
                iIteration++;

            }
            // Shrinks the array to the kept rows, so its length is the number of listable
            // mailboxes; 5 rows with one unnamed leave 4.
            Array.Resize(ref FullMBItems, iIteration);

        Cleanup:
            if (FullMBItems == null)
            {
                retVal = 13;
                trc.Trace(TLogLevel.ERROR, "FullMBItems is NULL");
                goto Fail;
            }
            // This page's count is the rows remaining from the page start, capped at MblPageSize.
            // With 2500 rows, pages 0 and 1 take 1000 each and page 2 takes the last 500.
            MBList.imbItemCount = FullMBItems.GetLength(0) - iCurrentMBPage * MblPageSize > MblPageSize ? MblPageSize : FullMBItems.GetLength(0) - iCurrentMBPage * MblPageSize;
            trc.Trace(TLogLevel.EMERG, "MBList.imbItemCount = {0}", MBList.imbItemCount);

            // Copies the rows from page*MblPageSize onward into MBList starting at slot 0; page 1
            // of 2500 rows puts rows 1000 to 1999 into slots 0 to 999.
            for (iIteration = iCurrentMBPage * MblPageSize, i = 0; iIteration < iCurrentMBPage * MblPageSize + MBList.imbItemCount; iIteration++, i++)
            {
                MBList.cmmbItem[i].sDisplayName = FullMBItems[iIteration].sDisplayName;
                MBList.cmmbItem[i].sGuid = FullMBItems[iIteration].sGuid;
                MBList.cmmbItem[i].ExtendedSize = FullMBItems[iIteration].ExtendedSize;
            }

            

            // Rows left after this page: page 0 of 2500 leaves 1500, so 30 tells the caller to
            // call again with an empty name; page 2 leaves 0, and the code stays 0 for that last
            // page.
            if ((FullMBItems.GetLength(0)-(iCurrentMBPage * MblPageSize + MBList.imbItemCount)) > 0)
            {
                //
                //  still got mailbox that not retrieved.
                //
                retVal = 30;
            }

            //
            // Update statics info.
            //
            iCurrentMBPage++;

        Fail:

            trc.Trace(TLogLevel.EMERG, "MWInvoke::GetMailboxTable - end");

            return retVal;
        }

        // Create a recovery mode Storage Group.
        // Sample:
        // PS C:\> New-StorageGroup –Server ex2010svr01 –Name "myRSG01“
        // –LogFolder "C:\Exchange Server\Mailbox\myRSG01“
        // –SystemFolderPath "C:\Exchange Server\Mailbox\myRSG01“
        // –Recovery
        public int CreateRSGGroup(
            [MarshalAs(UnmanagedType.LPWStr)] string strRSGName,
            [MarshalAs(UnmanagedType.LPWStr)] string strServer,
            [MarshalAs(UnmanagedType.LPWStr)] string strLogFolder,
            [MarshalAs(UnmanagedType.LPWStr)] string strSystemFolder,
            int iTimeout )
        {
            //
            // Variables declaration and initialization
            //
            string nCmd;
            int retVal = 0;// Juage the command result, then return other error code info as following.

            // Creates a recovery storage group with new-storagegroup on m_ri. Only null is
            // rejected, 5 for a null name and 7 for a null server, so empty strings reach the
            // cmdlet. Log and system folder paths are added only when non-empty, and any pipeline
            // error or exception gives 13.
            trc.Trace(TLogLevel.EMERG, "MWInvoke::CreateRSGGroup - begin");
            if (strRSGName == null)
            {
                retVal = 5;
            }
            else if (strServer == null)
            {
                retVal = 7;
            }
            else
            {
                //
                // Run PowerShell script here.
                //
                nCmd = "new-storagegroup -Recovery:$true -server " + "'" + HelpClass.wrapStringParamer(strServer) + "'" + " -Name " + "'" + HelpClass.wrapStringParamer(strRSGName) + "'";
                if (strLogFolder != null && "" != strLogFolder)
                    nCmd = nCmd + " -LogFolder " + "'" + HelpClass.wrapStringParamer(strLogFolder) + "'" + " ";
                if (strSystemFolder != null && "" != strSystemFolder)
                    nCmd = nCmd + " -SystemFolderPath " + "'" + HelpClass.wrapStringParamer(strSystemFolder) + "'" + " ";

                trc.Trace(TLogLevel.EMERG, "Command: {0}", nCmd);
                ICollection<PSObject> result = null;

                // Add new storage group.
                try
                {
                    IList errList;
                    IEnumerable pipEnum = null;
                    result = m_ri.Invoke(nCmd, pipEnum, out errList);
                    CheckErrorList(errList, 13, ref retVal);
                }
                catch (RuntimeException ex)
                {
                    retVal = 13;
                    trc.Trace(TLogLevel.ERROR, ex.Message);
                }
                
            }

            trc.Trace(TLogLevel.EMERG, "MWInvoke::CreateRSGGroup - end");



            return retVal;
        }


        //
        // Remove a mailbox database.
        //
        public int RemoveDatabase(
            [MarshalAs(UnmanagedType.LPWStr)] string strDBDN,
            int iTimeout )
        {
            //
            // Variables declaration and initialization
            //
            string nCmd;
            int retVal = 0;// Juage the command result, then return other error code info as following.
            // Removes the named mailbox database with no prompt, passing the name positionally as
            // its identity. Returns 5 for null and 13 for any error, else 0.
            trc.Trace(TLogLevel.EMERG, "MWInvoke::RemoveDatabase - begin");
            if (strDBDN == null)
            {
                retVal = 5;
            }
            else
            {
                //
                // Run PowerShell script here.
                //
                nCmd = "remove-mailboxdatabase -confirm:$false " + "'" + HelpClass.wrapStringParamer(strDBDN) + "'" + " ";

                trc.Trace(TLogLevel.EMERG, "Command: {0}", nCmd);
                ICollection<PSObject> result = null;

                try
                {
                    IList errList;
                    IEnumerable pipEnum = null;
                    result = m_ri.Invoke(nCmd, pipEnum, out errList);
                    CheckErrorList(errList, 13, ref retVal);
                }
                catch (RuntimeException ex)
                {
                    retVal = 13;
                    trc.Trace(TLogLevel.ERROR, ex.Message);
                }
            }

            trc.Trace(TLogLevel.EMERG, "MWInvoke::RemoveDatabase - end");

            return retVal;
        }

        //
        // Create a recovery storage database.
        //
        // Sample:
        // PS C:\> New-MailboxDatabase -Name "myRecoveryDatabase01“ 
        // -Server EX2010SVR01 -StorageGroup ”EX2010SVR01\MyRSG01”
        // -MailboxDatabaseToRecover " MyMDB01“
        // -EDBFilePath "C:\Exchange Server\Mailbox\myRSG01\newdb01“
        // -LogFolderPath "C:\Exchange Server\Mailbox\myRSG01\new_LOG01"
        // -SystemFolderPath "C:\Exchange Server\Mailbox\myRSG01"
        // 
        // If strDBDNtoRecover is full path name, then strServer should be NULL.
        // strDBDNtoRecover:
        //          Legacy DN format: "/o=first organization/ou=first administrative group/cn=configuration/cn=services/cn=microsoft exchange/cn=<server>/cn=information store/cn=First Storage Group/cn=Mailbox Database"
        //          Exchange 2010 Format: server/Storage Group name/Database name
        //          use a single quotation marks (')
        // strServerDN:
        //          Legacy DN format: "/o=first organization/ou=first administrative group/cn=configuration/cn=services/cn=microsoft exchange/cn=<server>/cn=servers/cn=<server>/cn=information Store/cn=First Storage Group"
        //          use a single quotation marks (')
        // strEDBPath:
        //          the path name of the edb file
        //
        public int CreateRSGDB(
            [MarshalAs(UnmanagedType.LPWStr)] string strRSGDBName,
            [MarshalAs(UnmanagedType.LPWStr)] string strDBDNtoRecover,
            [MarshalAs(UnmanagedType.LPWStr)] string strRSGGroupDN,
            [MarshalAs(UnmanagedType.LPWStr)] string strEDBPath,
            int iTimeout)
        {
            //
            // Variables declaration and initialization
            //
            string nCmd;
            int retVal = 0;// Juage the command result, then return other error code info as following.

            // Creates a recovery database inside strRSGGroupDN for the database named by
            // strDBDNtoRecover. A null in any of the three names gives 3, while empty strings pass
            // through; -EDBFilePath is added only for a non-empty path, and errors give 13.
            trc.Trace(TLogLevel.EMERG, "MWInvoke::CreateRSGDB - begin");
            if (strDBDNtoRecover == null || strRSGDBName == null || strRSGGroupDN == null )
            {
                retVal = 3;
            }
            else
            {
                //
                // Run PowerShell script here.
                //
                nCmd = "new-mailboxdatabase -Name " + "'" + HelpClass.wrapStringParamer(strRSGDBName) + "'" +
                    " -MailboxDatabaseToRecover " + "'" + HelpClass.wrapStringParamer(strDBDNtoRecover) + "'" + "  " +
                    "-StorageGroup " + "'" + HelpClass.wrapStringParamer(strRSGGroupDN) + "'" + " ";
                if (strEDBPath != null && "" != strEDBPath)
                    nCmd = nCmd + " -EDBFilePath " + "'" + HelpClass.wrapStringParamer(strEDBPath) + "'";
                trc.Trace(TLogLevel.EMERG, "Command: {0}", nCmd);
                ICollection<PSObject> result = null;

                try
                {
                    IList errList;
                    IEnumerable pipEnum = null;
                    result = m_ri.Invoke(nCmd, pipEnum, out errList);
                    CheckErrorList(errList, 13, ref retVal);
                }
                catch (RuntimeException ex)
                {
                    retVal = 13;
                    trc.Trace(TLogLevel.ERROR, ex.Message);
                }
                
            }

            trc.Trace(TLogLevel.EMERG, "MWInvoke::CreateRSGDB - end");



            return retVal;
        }

        //
        // Remove a recovery storage group.
        //
        public int RemoveRSGGroup(
            [MarshalAs(UnmanagedType.LPWStr)] string RSGDN)
        {
            //
            // Variables declaration and initialization
            //
            string nCmd;
            int retVal = 0;// Juage the command result, then return other error code info as following.
            // Removes a storage group with no prompt. Failure here is 1, not 13: CheckErrorList
            // sets 13 but then throws, and this catch replaces it with 1 and traces at INFO level.
            trc.Trace(TLogLevel.EMERG, "MWInvoke::RemoveRSGGroup - begin");
            if (RSGDN == null)
            {
                retVal = 3;
            }
            else
            {
                //
                // Run PowerShell script here.
                //
                nCmd = "remove-storagegroup -confirm:$false -identity " + "'" + HelpClass.wrapStringParamer(RSGDN) + "'" + " ";
                trc.Trace(TLogLevel.EMERG, "Command: {0}", nCmd);
                ICollection<PSObject> result = null;

                try
                {
                    IList errList;
                    IEnumerable pipEnum = null;
                    result = m_ri.Invoke(nCmd, pipEnum, out errList);
                    CheckErrorList(errList, 13, ref retVal);
                }
                catch (RuntimeException ex)
                {
                    retVal = 1;
                    trc.Trace(TLogLevel.INFO, ex.Message);
                }
            }

            trc.Trace(TLogLevel.EMERG, "MWInvoke::RemoveRSGGroup - end");

            return retVal;
        }

        // Acknowledge:
        // If you refer http://blogs.msdn.com/powershell/archive/2006/12/07/resolving-details-of-powershell-pipeline-execution-failure.aspx
        // , you can find appear the error "There is already an open DataReader associated with this InternalConnection which may be closed"
        // that's because the command execution within the same runspace. 
        public void CancelRestoreMailbox()
        {
            // Runs on another thread while RestoreMailbox blocks in its join, calling Stop on
            // m_riRBL every 50 ms until the restore worker ends. The null-conditional read makes
            // the loop end once RestoreMailbox clears the field after its join. Commands on m_ri
            // are not affected.
            if (m_RestoreMailboxThread != null)
            {
                while (m_RestoreMailboxThread?.Join(50) == false) m_riRBL.Stop();
            }
        }

        //
        // Async invoke operation.
        //
        private void AsyncInvokeRoutine()
        {
            // Worker body for DismountDatabase and the AllowFileRestore setters: it runs
            // m_commonCmd on m_ri and leaves 0 or 1 in m_ErrorCode. The field is cleared at the
            // start and written again at the end, so the caller's value after the join is this
            // final one.
            int errCode = 0;
            trc.Trace(TLogLevel.EMERG, "MWInvoke::AsyncInvokeRoutine - begin");
            // Init outpout parameters.
            m_ErrorCode = 0;

            ICollection<PSObject> result = null;
            
			try
			{
				IList errList;
				IEnumerable pipEnum = null;
				trc.Trace(TLogLevel.EMERG, "PowerShell command[{0:s}]", m_commonCmd );
				result = m_ri.Invoke(m_commonCmd, pipEnum, out errList);
                // An error record is rethrown by CheckErrorList and handled by the
                // RuntimeException catch with code 1, as is a pipeline halted by Stop, whose
                // PipelineStoppedException derives from RuntimeException.
                CheckErrorList(errList, 1, ref errCode );
                if ( errCode != 0 )
                trc.Trace(TLogLevel.ERROR, "Execute PowerShell command[{0:s}] error<{1:D}>", m_commonCmd, errCode );
            }
            catch (RuntimeException ex)
            {
                errCode = 1;
                trc.Trace(TLogLevel.ERROR, ex.Message);
            }
            catch (ThreadAbortException tae)
            {
                errCode = 1;
                trc.Trace(TLogLevel.WARNING, "caught ThreadAbortException");
                trc.Trace(TLogLevel.WARNING, tae.Message);
            }

            
            m_ErrorCode = errCode;

            trc.Trace(TLogLevel.EMERG, "MWInvoke::AsyncInvokeRoutine - end");
        }

        //
        // Restore mailbox routine.
        //
        private void RestoreMailboxRoutine()
        {
            // Worker body for RestoreMailbox: runs m_restoreMailboxCmd on the separate m_riRBL
            // runspace, so CancelRestoreMailbox can stop it alone. Success stores 0; an error
            // record is rethrown by CheckErrorList, so every failure, a stop included, ends as 55
            // rather than 13.
            int retVal = 0;
            trc.Trace(TLogLevel.EMERG, "MWInvoke::RestoreMailboxRoutine - begin");
            // Init outpout parameters.
            m_ErrorCode = 0;

            ICollection<PSObject> result = null;

            try
            {
                IList errList;
                IEnumerable pipEnum = null;
                result = m_riRBL.Invoke(m_restoreMailboxCmd, pipEnum, out errList);
                CheckErrorList(errList, 13, ref retVal);
            }
            catch (RuntimeException ex)
            {
                retVal = 55;
                trc.Trace(TLogLevel.ERROR, ex.Message);
            }
            catch (ThreadAbortException tae)
            {
                retVal = 55;
                trc.Trace(TLogLevel.WARNING, " caught ThreadAbortException ");
                trc.Trace(TLogLevel.WARNING, tae.Message);
            }

            m_ErrorCode = retVal;

            trc.Trace(TLogLevel.EMERG, "MWInvoke::RestoreMailboxRoutine - end");
        }

        //
        // Restore a specific mailbox.
        // 
        public int RestoreMailbox([MarshalAs(UnmanagedType.LPWStr)] string strMailboxGuid,
                                    [MarshalAs(UnmanagedType.LPWStr)] string strRSGDN,
                                    int iTimeout
        )
        {
            //
            // Variables declaration and initialization
            //
            trc.Trace(TLogLevel.EMERG, "MWInvoke::RestoreMailbox - begin");

            // Restores one mailbox from a recovery database and returns 4 for an empty GUID,
            // otherwise the worker's 0 or 55. The GUID serves as -identity and, in folder mode,
            // also as -RSGMailbox. The setters that build Params have to be called before this,
            // since their text is appended here.
            if (strMailboxGuid == null || "" == strMailboxGuid)
            {
                trc.Trace(TLogLevel.ERROR, "MailboxName is empty");
                return 4;
            }

            //
            // Run PowerShell script here.
            //
            // Restore-Mailbox -Identity "This is the query criteria." [-RSGDatabase "This is the copy database." ] [-RSGMailbox "This is the copy mailbox." ] [-BadItemLimit "Maximum Numbers Of Bad Items" ] [-ReportFile "Some path to write the report to." ] [-TargetMailbox "Restore to mailbox." ] [-TargetFolder "folder name to dump all of the mailbox content to" ] [-GlobalCatelog "This is the global catelog to user. This allows you to use a catlog other then the one that Exchange will use" ] [-SourceStoreMailbox This is the mailbox to restore from.

            if (m_bRestoreToFolder)
                m_restoreMailboxCmd = "restore-mailbox -confirm:$false -identity " + "'" + HelpClass.wrapStringParamer(strMailboxGuid) + "'" + " -RSGDatabase " + "'" + HelpClass.wrapStringParamer(strRSGDN) + "'"
                    + " -RSGMailbox " + "'" + HelpClass.wrapStringParamer(strMailboxGuid) + "'" + " ";
            else
                m_restoreMailboxCmd = "restore-mailbox -confirm:$false -identity " + "'" + HelpClass.wrapStringParamer(strMailboxGuid) + "'" + " -RSGDatabase " + "'" + HelpClass.wrapStringParamer(strRSGDN) + "'";
            // Params is appended as it stands; each piece begins with its own space, so no
            // separator is added, and an empty Params adds nothing.
            m_restoreMailboxCmd += Params;

            trc.Trace(TLogLevel.EMERG, "Command: {0}", m_restoreMailboxCmd);

            // The worker is joined with no time limit, so this call returns only when the cmdlet
            // ends or CancelRestoreMailbox stops it from another thread.
            m_RestoreMailboxThread = new Thread(new ThreadStart(this.RestoreMailboxRoutine));
            m_RestoreMailboxThread.Start();
            m_RestoreMailboxThread.Join();
            

            // Cleared after the join, so a later CancelRestoreMailbox finds no worker and returns
            // at once.
            m_RestoreMailboxThread = null;
            trc.Trace(TLogLevel.EMERG, "MWInvoke::RestoreMailbox - end");

            return m_ErrorCode;
        }

        /// <summary>
        /// Reports whether a storage group copy is healthy: 28 for a null name or a failed query,
        /// otherwise 0 when SummaryCopyStatus is Healthy and 1 for any other status.
        /// </summary>
        public int GetStorageGroupCopyStatus(
            [MarshalAs(UnmanagedType.LPWStr)] string StorageGroupDN,
            int iTimeout ) 
        {
            string nCmd;
            int retVal = 0;

            trc.Trace(TLogLevel.EMERG, "MWInvoke::GetStorageGroupCopyStatus - end");

            if (StorageGroupDN == null)
            {
                retVal = 28;
                trc.Trace(TLogLevel.ERROR, "Storage Group name or DN not provided");
            }
            else
            {
                nCmd = "get-storagegroupcopystatus " + "'" + HelpClass.wrapStringParamer(StorageGroupDN) + "'";
                trc.Trace(TLogLevel.EMERG, "Command: {0}", nCmd);

                ICollection<PSObject> result = null;

                try
                {
                    IList errList;
                    IEnumerable pipEnum = null;
                    result = m_ri.Invoke(nCmd, pipEnum, out errList);
                    CheckErrorList(errList, 28, ref retVal);
                }
                catch (RuntimeException ex)
                {
                    retVal = 28;
                    trc.Trace(TLogLevel.ERROR, ex.Message);
                }

                // Each returned object overwrites retVal, so the last one decides: Healthy then
                // Failed gives 1, Failed then Healthy gives 0. CheckErrorList throws only after
                // Invoke has returned, so result can hold objects even when 28 was set, and they
                // then replace it.
                if (result != null)
                {
                    foreach (PSObject data in result)
                    {
                        trc.Trace(TLogLevel.EMERG, data.Members["SummaryCopyStatus"].Value.ToString());

                        if (data.Members["SummaryCopyStatus"].Value.ToString() == "Healthy")
                        {
                            retVal = 0;  // Indicate the return of Healthy
                        }
                        else
                        {
                            retVal = 1;  // Indicate not Healthy
                        }
                    }
                }
            }
            trc.Trace(TLogLevel.EMERG, "MWInvoke::GetStorageGroupCopyStatus - end");

            return retVal;
        }


        /// <summary>
        /// Looks up one server with get-ExchangeServer and returns its Domain in ExchInfo.sDomain.
        /// Returns 3 for an empty name and 1 for any error; ExchInfo is always a fresh object, so
        /// on failure sDomain keeps whatever its constructor gave it.
        /// </summary>
        public int GetExchangeServerInfo(
            [MarshalAs(UnmanagedType.LPWStr)] string ServerName,
            out CExchangeServerInfo ExchInfo
            )
        {
            string nCmd;
            int retVal = 0;

            ExchInfo = new CExchangeServerInfo();
            trc.Trace(TLogLevel.EMERG, "MWInvoke::GetExchangeServerInfo - begin");

            if (ServerName == null || "" == ServerName)
            {
                retVal = 3;
            }
            else
            {
                nCmd = "get-ExchangeServer -identity " + "'" + HelpClass.wrapStringParamer(ServerName) + "'";
                trc.Trace(TLogLevel.EMERG, "Command: {0}", nCmd);

                ICollection<PSObject> result = null;

                try
                {
                    IList errList;
                    IEnumerable pipEnum = null;
                    result = m_ri.Invoke(nCmd, pipEnum, out errList);
                    CheckErrorList(errList, 1, ref retVal);
                }
                catch (RuntimeException ex)
                {
                    retVal = 1;
                    trc.Trace(TLogLevel.ERROR, ex.Message);
                    goto Done;
                }

                // If several objects come back, the last one's Domain remains; with none, sDomain
                // is left as constructed.
                foreach (PSObject data in result)
                {
					ExchInfo.sDomain = data.Members["Domain"].Value.ToString();
                }
            }

        Done:
            trc.Trace(TLogLevel.EMERG, "MWInvoke::GetExchangeServerInfo - end");

            return retVal;

        }


        //
        // Create an AD account for exchange server.
        //
        public int CreateMailbox(
             [MarshalAs(UnmanagedType.LPWStr)] string Name,
             [MarshalAs(UnmanagedType.LPWStr)] string Database,
             [MarshalAs(UnmanagedType.LPWStr)] string OrganizationUnit,
             [MarshalAs(UnmanagedType.LPWStr)] string password,
             [MarshalAs(UnmanagedType.LPWStr)] string UserPrincpleName,
             [MarshalAs(UnmanagedType.LPWStr)] string Alias,
             [MarshalAs(UnmanagedType.LPWStr)] string DisplayName,
             [MarshalAs(UnmanagedType.LPWStr)] string LastName,
             [MarshalAs(UnmanagedType.LPWStr)] string FirstName,
             [MarshalAs(UnmanagedType.LPWStr)] string Initials,
             [MarshalAs(UnmanagedType.Bool)] bool ResetPasswordOnLogon,
             [MarshalAs(UnmanagedType.LPWStr)] string samAccountName
             )
        {
            //
            // Variables declaration and initialization
            //
            string nCmd;
            string command1, command2, command3;
            // Creates an account with a mailbox through New-Mailbox. Name, Database,
            // OrganizationUnit, password and UserPrincpleName must all be non-empty, else 3;
            // optional fields are added only when non-empty, -ResetPasswordOnNextLogon is always
            // given explicitly, and errors give 52.
            int retVal = 0;
            trc.Trace(TLogLevel.EMERG, "MWInvoke::CreateMailbox - begin");

            //check the param validity
            if ((Name != null) && (!(Name.Equals(""))) && (Database != null) && (!(Database.Equals("")))
                    && (OrganizationUnit != null) && (!(OrganizationUnit.Equals(""))) && (password != null) && (!(password.Equals("")))
                    && (UserPrincpleName != null) && (!(UserPrincpleName.Equals(""))))
            {

                SecureString secureString = new SecureString();
                foreach (char c in password.ToCharArray())
                {
                    secureString.AppendChar(c);
                }

                // The password reaches New-Mailbox as a runspace variable: command1 creates
                // $secureString, command2 stores the wrapped text in $password, and command3
                // appends its characters. They must run in this order on m_ri before nCmd, because
                // the runspace keeps variables between Invoke calls.
                command1 = "$secureString = new-object System.Security.SecureString";
                command2 = "$password='" + HelpClass.wrapStringParamer(password) + "'";
                command3 = "foreach($char in $password.ToCharArray()) {   $secureString.AppendChar($char) }";

                nCmd = "New-Mailbox -Name " + "'" + HelpClass.wrapStringParamer(Name) + "'" + " -UserPrincipalName " + "'" + HelpClass.wrapStringParamer(UserPrincpleName) + "'" + " -OrganizationalUnit " + "'" + HelpClass.wrapStringParamer(OrganizationUnit) + "'"
                    + " -Database " + "'" + HelpClass.wrapStringParamer(Database) + "'" + " -password $secureString";



                if (Alias != null && (!("".Equals(Alias))))
                {
                    nCmd = nCmd + " -alias " + "'" + HelpClass.wrapStringParamer(Alias) + "'" + " ";
                }

                if (DisplayName != null && (!("".Equals(DisplayName))))
                {
                    nCmd = nCmd + " -DisplayName " + "'" + HelpClass.wrapStringParamer(DisplayName) + "'" + " ";
                }

                if (LastName != null && (!("".Equals(LastName))))
                {
                    nCmd = nCmd + " -LastName " + "'" + HelpClass.wrapStringParamer(LastName) + "'" + " ";
                }

                if (FirstName != null && (!("".Equals(FirstName))))
                {
                    nCmd = nCmd + " -FirstName " + "'" + HelpClass.wrapStringParamer(FirstName) + "'" + " ";
                }

                if (Initials != null && (!("".Equals(Initials))))
                {
                    nCmd = nCmd + " -Initials " + "'" + HelpClass.wrapStringParamer(Initials) + "'" + " ";
                }

                if (ResetPasswordOnLogon)
                {
                    nCmd = nCmd + " -ResetPasswordOnNextLogon $true";
                }
                else
                {
                    nCmd = nCmd + " -ResetPasswordOnNextLogon $false";
                }

                if (samAccountName != null && (!("".Equals(samAccountName))))
                {
                    nCmd = nCmd + " -samAccountName " + "'" + HelpClass.wrapStringParamer(samAccountName) + "'" + " ";
                }
                trc.Trace(TLogLevel.EMERG, "Command: {0}", nCmd);

                ICollection<PSObject> result = null;

                try
                {
                    IList errList;
                    IEnumerable pipEnum = null;
                    // errList is replaced by each call, so only the error records of New-Mailbox
                    // reach CheckErrorList.
                    m_ri.Invoke(command1, pipEnum, out errList);
                    m_ri.Invoke(command2, pipEnum, out errList);
                    m_ri.Invoke(command3, pipEnum, out errList);

                    result = m_ri.Invoke(nCmd, pipEnum, out errList);
                    CheckErrorList(errList, 52, ref retVal);
                }
                catch (RuntimeException ex)
                {
                    trc.Trace(TLogLevel.ERROR, ex.Message);
                    retVal = 52;
                }
                // The end trace is written only on this branch; the invalid-input path returns 3
                // without it.
                trc.Trace(TLogLevel.EMERG, "MWInvoke::CreateMailbox - end");
            }
            else
            {
                trc.Trace(TLogLevel.ERROR, "Madatory fileds can't be empty");
                retVal = 3;
            }
            return retVal;
        }
        //
        // Create an AD account for exchange server 2010 above version.
        //
        public int CreateMailUser(
             [MarshalAs(UnmanagedType.LPWStr)] string UserName,
             [MarshalAs(UnmanagedType.LPWStr)] string FirstName,
             [MarshalAs(UnmanagedType.LPWStr)] string Password,
             [MarshalAs(UnmanagedType.LPWStr)] string ExternalEmailAddress,
             [MarshalAs(UnmanagedType.LPWStr)] string UserPrincpalName,
             [MarshalAs(UnmanagedType.LPWStr)] string OrganizationalUni,
             [MarshalAs(UnmanagedType.LPWStr)] string Alias
             )
        {
            //
            // Variables declaration and initialization
            //
            string nCmd = "";
            string getUserCmd = "";
            string command1, command2, command3;
            int retVal = 0;
            // Creates a mail user with New-MailUser unless Get-User already finds the UPN.
            // UserName, Password, ExternalEmailAddress, UserPrincpalName and OrganizationalUni
            // must be non-empty, else 3 is returned at once. An existing user returns 0 with no
            // change, a thrown lookup failure 1, and a failed creation 53.
            trc.Trace(TLogLevel.EMERG, "MWInvoke::CreateMailUser - begin");
            if ((UserName != null) && (!(UserName.Equals(""))) && (Password != null) && (!(Password.Equals(""))) && (ExternalEmailAddress != null) && (!(ExternalEmailAddress.Equals("")))
                && (UserPrincpalName != null) && (!(UserPrincpalName.Equals(""))) && (OrganizationalUni != null) && (!(OrganizationalUni.Equals(""))))
            {

                getUserCmd = "Get-User -Identity " + "'" + HelpClass.wrapStringParamer(UserPrincpalName) + "'";

                trc.Trace(TLogLevel.EMERG, "Command: {0}", getUserCmd);

                ICollection<PSObject> usrresult = null;

                try
                {
                    IList errList;
                    IEnumerable pipEnum = null;
                    // Error records from Get-User are not passed to CheckErrorList; only the count
                    // of returned objects decides, and an empty result leads on to creation.
                    usrresult = m_ri.Invoke(getUserCmd, pipEnum, out errList);
                }
                catch (RuntimeException ex)
                {
                    retVal = 1;
                    trc.Trace(TLogLevel.ERROR, ex.Message);
                    goto Done;
                }

                // Create MailUser if user doesn't exist.
                if (!usrresult.Count.Equals(0))
                {
                    // An existing user ends the call with retVal still 0, though it is traced at
                    // ERROR level.
                    trc.Trace(TLogLevel.ERROR, "User exists.");
                    goto Done;
                }
                else
                {
                    trc.Trace(TLogLevel.ERROR, "User doesn't exist. Creating MailUser..");

                }

                // Same runspace-variable sequence as in CreateMailbox: $secureString must exist
                // and be filled before New-MailUser reads it through -Password.
                command1 = "$secureString = new-object System.Security.SecureString";
                command2 = "$password='" + HelpClass.wrapStringParamer(Password) + "'";
                command3 = "foreach($char in $password.ToCharArray()) {   $secureString.AppendChar($char) }";

                nCmd = "New-MailUser -Name " + "'" + HelpClass.wrapStringParamer(UserName) + "'" + " -ExternalEmailAddress " + "'" + HelpClass.wrapStringParamer(ExternalEmailAddress) + "'" + " -UserPrincipalName " + "'" + HelpClass.wrapStringParamer(UserPrincpalName) + "'"
                    + " -OrganizationalUnit " + "'" + HelpClass.wrapStringParamer(OrganizationalUni) + "'" + " -Password $secureString";



                if (Alias != null && (!("".Equals(Alias))))
                {
                    nCmd = nCmd + " -alias " + "'" + HelpClass.wrapStringParamer(Alias) + "'" + " ";
                }

                if (FirstName != null && (!("".Equals(FirstName))))
                {
                    nCmd = nCmd + " -FirstName " + "'" + HelpClass.wrapStringParamer(FirstName) + "'" + " ";
                }

                trc.Trace(TLogLevel.EMERG, "Command: {0}", nCmd);


                try
                {
                    IList errList;
                    IEnumerable pipEnum = null;
                    m_ri.Invoke(command1, pipEnum, out errList);
                    m_ri.Invoke(command2, pipEnum, out errList);
                    m_ri.Invoke(command3, pipEnum, out errList);

                    m_ri.Invoke(nCmd, pipEnum, out errList);
                    CheckErrorList(errList, 53, ref retVal);
                }
                catch (RuntimeException ex)
                {
                    trc.Trace(TLogLevel.ERROR, ex.Message);
                    retVal = 53;
                }
            }
            else
            {
                trc.Trace(TLogLevel.ERROR, "Madatory fields can't be empty");
                // Returns directly, so this path skips the end trace that the paths through Done
                // write.
                return 3;
            }
        Done:
            trc.Trace(TLogLevel.EMERG, "MWInvoke::CreateMailUser - end");
            return retVal;

        }
        //
        // Enable a mailbox
        public int EnableMailbox(
             [MarshalAs(UnmanagedType.LPWStr)] string Database,
             [MarshalAs(UnmanagedType.LPWStr)] string UserPrincpleName,
             [MarshalAs(UnmanagedType.LPWStr)] string UserName,
             [MarshalAs(UnmanagedType.LPWStr)] string Alias
            )
        {
            string nCmd;
            string CmdDisableML;
            int retVal = 0;
            // Gives an existing user a mailbox: first Disable-MailUser on UserName, then
            // Enable-Mailbox on UserPrincpleName in Database. Database, UserPrincpleName and
            // UserName must be non-empty, else 3; errors give 54.
            trc.Trace(TLogLevel.EMERG, "MWInvoke::EnableMailbox - begin");

            if ((Database != null) && (!(Database.Equals(""))) && (UserPrincpleName != null) && (!(UserPrincpleName.Equals(""))) &&
               (UserName != null) && (!(UserName.Equals(""))))
            {
                CmdDisableML = "Disable-MailUser -Identity " + "'" + HelpClass.wrapStringParamer(UserName) + "'" + " -confirm:$false";
                trc.Trace(TLogLevel.EMERG, "Command: {0}", CmdDisableML);

                nCmd = "Enable-Mailbox -Identity " + "'" + HelpClass.wrapStringParamer(UserPrincpleName) + "'" + " -Database " + "'" + HelpClass.wrapStringParamer(Database) + "'";

                if (Alias != null && (!("".Equals(Alias))))
                {
                    nCmd = nCmd + " -alias " + "'" + HelpClass.wrapStringParamer(Alias) + "'" + " ";
                }

                trc.Trace(TLogLevel.EMERG, "Command: {0}", nCmd);
                ICollection<PSObject> result = null;

                try
                {
                    IList errList;
                    IEnumerable pipEnum = null;
                    // errList is replaced by the Enable-Mailbox call, so error records from
                    // Disable-MailUser do not affect the code; only an exception thrown by it
                    // does, giving 54 before Enable-Mailbox runs.
                    m_ri.Invoke(CmdDisableML, pipEnum, out errList);
                    result = m_ri.Invoke(nCmd, pipEnum, out errList);
                    CheckErrorList(errList, 54, ref retVal);
                }
                catch (RuntimeException ex)
                {
                    trc.Trace(TLogLevel.ERROR, ex.Message);
                    retVal = 54;
                }

                trc.Trace(TLogLevel.EMERG, "MWInvoke::EnableMailbox - end");

            }
            else
            {
                trc.Trace(TLogLevel.ERROR, "Madatory fields can't be empty");
                retVal = 3;
            }
            return retVal;

        }



        /// <summary> 
        /// Get the database name and related storage group.
        /// </summary>
        public int GetDatabaseStatus(
            [MarshalAs(UnmanagedType.LPWStr)] string strDBDN,
            [MarshalAs(UnmanagedType.Bool)] bool bPublicDatabase,
            out DatabaseStatus DBStatus)
        {
            // Reads the mount state, backup-in-progress flag and last backup times of one database
            // with get-MailboxDatabase or get-publicFolderDatabase and -status. Returns 3 for an
            // empty name, 1 when the query fails or a field cannot be read, else 0.
            int retVal = 0;
            string strCmd;

            // DBStatus starts as not mounted, no backup running and both times 0, and keeps those
            // values for any field not read.
            DBStatus = new DatabaseStatus();
            DBStatus.BackupInProgress = DBStatus.Mounted = false;
            DBStatus.LastFullBackupTime = DBStatus.LastIncrBackupTime = 0;
            trc.Trace(TLogLevel.EMERG, "MWInvoke::GetDatabaseStatus - begin");

            if ( strDBDN == null || "" == strDBDN)
            {
                retVal = 3;
                goto Fail;
            }
            if (bPublicDatabase)
            {
                strCmd = "get-publicFolderDatabase ";
            }
            else
            {
                strCmd = "get-MailboxDatabase ";
            }
            strCmd = strCmd + " -identity " + "'" + HelpClass.wrapStringParamer(strDBDN) + "'" + " -status ";
            trc.Trace(TLogLevel.EMERG, "Command: {0}", strCmd);



            ICollection<PSObject> result = null;
            try
            {
                IList errList;
                IEnumerable pipEnum = null;
                result = m_ri.Invoke(strCmd, pipEnum, out errList);
                CheckErrorList(errList, 1, ref retVal );
            }
            catch ( RuntimeException exc )
            {
                retVal = 1;
                trc.Trace( TLogLevel.ERROR, exc.Message );
                goto Fail;
            }

            // Only the first returned object is read: the break at the end of the body ends the
            // loop after one pass, whether or not that pass threw.
            foreach (PSObject info in result)
            {
                try
                {
					// it is "True" or "False" string, when converted by powershell, it returns "True" "False".
                    trc.Trace(TLogLevel.EMERG, "mounted:{0}", info.Members["mounted"].Value.ToString());
                    // Convert.ToBoolean accepts True or False in any letter case; any other text
                    // throws FormatException, which the catch below turns into 1.
                    if (info.Members["mounted"].Value.ToString() != null && info.Members["mounted"].Value.ToString() != "")
                    {
                        DBStatus.Mounted = Convert.ToBoolean(info.Members["mounted"].Value.ToString());
                    }

					// it is "True" or "False" string, when converted by powershell, it returns "True" "False".
                    trc.Trace(TLogLevel.EMERG, "backupinprogress:{0}", info.Members["backupinprogress"].Value.ToString());
                    if (info.Members["backupinprogress"].Value.ToString() != null && info.Members["backupinprogress"].Value.ToString() != "")
                    {
                        DBStatus.BackupInProgress = Convert.ToBoolean(info.Members["backupinprogress"].Value.ToString());
                    }

					// it is returned by Exchange::get-mailboxdatabase as
					// 09/22/2009 16:31:43, which is readable.
                    if (info.Members["lastfullbackup"] != null && info.Members["lastfullbackup"].Value != null )
                    {
                        // Convert.ToDateTime parses with the current culture, and ToFileTime turns
                        // the local time into a UTC file time in 100-nanosecond ticks, the same
                        // unit SetMessageFilters takes.
                        trc.Trace(TLogLevel.EMERG, "lastfullbackup:{0}", info.Members["lastfullbackup"].Value.ToString());
                        if (info.Members["lastfullbackup"].Value.ToString() != "")
                        {
                            DateTime dt = Convert.ToDateTime(info.Members["lastfullbackup"].Value.ToString());
                            DBStatus.LastFullBackupTime = dt.ToFileTime();
                        }
                    }

					// it is returned by Exchange::get-mailboxdatabase as
					// 09/22/2009 16:31:43, which is readable.
                    if (info.Members["lastincrementalbackup"] != null && info.Members["lastincrementalbackup"].Value != null)
                    {
                        trc.Trace(TLogLevel.EMERG, "lastincrmentalbackup:{0}", info.Members["lastincrementalbackup"].Value.ToString());
                        if (info.Members["lastincrementalbackup"].Value.ToString() != "")
                        {
                            DateTime dt = Convert.ToDateTime(info.Members["lastincrementalbackup"].Value.ToString());
                            DBStatus.LastIncrBackupTime = dt.ToFileTime();
                        }
                    }
                }
                catch (Exception)
                {
                    // Any failure in the body, such as a null value, sets 1 and leaves the fields
                    // not yet read at their defaults.
                    retVal = 1;
                }

                break;
            }

        Fail:
            trc.Trace(TLogLevel.EMERG, "MWInvoke::GetDatabaseStatus - end");
            return retVal;
        }


		//
		// Get all database from a target server, return the DB GUID, DB name, and it's active status.
		//
		public int GetAllDatabaseInfo(
            [MarshalAs(UnmanagedType.LPWStr)] string strServerName,
            out DatabaseInfoArray DB_info_list)
		{
            // Fills a list with room for 1000 databases on strServerName. Exactly Ver2007_Original
            // takes the storage-group path; any other stored version, including 0 when Init did
            // not finish, takes the later path. Returns the helper's code, 0 or 31.
            int retVal = 0;

            trc.Trace(TLogLevel.EMERG, "MWInvoke::GetAllDatabaseInfo - begin");

            // The capacity of 1000 matches the slot limit both helpers apply when copying.
            DB_info_list = new DatabaseInfoArray(1000);
            DB_info_list.DBCount = 0;
			//if version is not 2007, see version to monad command
			if ( m_iExchVersion == (int)ExchangeServerVersion.Ver2007_Original )
			{
				retVal = GetAllDatabaseInfoFromExchange2007(strServerName, ref DB_info_list);
			}
			else
			{
				retVal =  GetAllDatabaseInfoFrom_PostExchange2007(strServerName, ref DB_info_list);
			}

			return retVal;
		}

		#endregion

		#region private helper method

		//
		// For exchange 2007, we have to use get-storagegroup and get-mailboxdatabase cmdlet to retrieve for
		// all database.
		//
		private int GetAllDatabaseInfoFromExchange2007(string strServerName, ref DatabaseInfoArray DB_info_list)
		{
			// Builds the list from three queries on m_ri: mailbox databases, public folder
			// databases, then storage groups whose GUIDs are matched to the entries by name. A
			// failing query gives 31 and skips the rest, leaving entries already copied in place
			// with DBCount as counted so far. Every entry gets strActiveServer from strServerName
			// and an empty strMasterType.
			int retVal = 0;
			String strCmd;
			int i = 0;
			int DBNum = 0;
			trc.Trace(TLogLevel.EMERG, "MWInvoke::GetAllDatabaseInfoFromExchange2007 - begin");

			//
			// Part I: To retrieve mailbox databases.
			//
			strCmd = "get-mailboxdatabase -status -server " + "'" + HelpClass.wrapStringParamer(strServerName) + "'";
			//  Command
			ICollection<PSObject> result = null;
			try
			{
				IList errList;
				IEnumerable pipEnum = null;
				result = m_ri.Invoke( strCmd, pipEnum, out errList);
				CheckErrorList(errList, 31, ref retVal );
			}
			catch (RuntimeException ex)
			{
				retVal = 31;
				trc.Trace(TLogLevel.ERROR, ex.Message);
				goto Done;
			}
			
			// Rows without a Name are skipped; i counts the kept rows, and the array is trimmed to
			// that count after the loop.
			databaseinfoItem = new DatabaseInfo[ result.Count ];
			i = 0;
			foreach (PSObject dbInfo in result )
			{
				if (dbInfo.Members["Name"].Value == null)
				{
					continue;
				}

				databaseinfoItem[i].sDisplayName = dbInfo.Members["Name"].Value.ToString();
				databaseinfoItem[i].sGuid = dbInfo.Members["Guid"].Value.ToString();
				databaseinfoItem[i].sSGName = dbInfo.Members["StorageGroupName"].Value.ToString();
                // Mounted is read as text: True or False goes through Convert.ToBoolean, and empty
                // text counts as not mounted.
                if (dbInfo.Members["Mounted"].Value.ToString() != null && dbInfo.Members["Mounted"].Value.ToString() != "")
                {
					// it is "True" or "False" string, when converted by powershell, it returns "True" "False".
                    databaseinfoItem[i].bIsMountedNow = Convert.ToBoolean(dbInfo.Members["Mounted"].Value.ToString());
                }
                else
                {
                    databaseinfoItem[i].bIsMountedNow = false;
                }
                databaseinfoItem[i].bIsPublicFolderDatabase = false;
				i++;
			}
			Array.Resize(ref databaseinfoItem, i);
			DBNum = 0;
            // Mailbox databases fill slots from 0, at most 1000; DBNum ends as the next free slot,
            // where the public folder databases continue.
            for (; DBNum < 1000 && DBNum < databaseinfoItem.GetLength(0); DBNum++)
            {
				DB_info_list.DBInfo_Array[DBNum].sDisplayName = databaseinfoItem[DBNum].sDisplayName;
				DB_info_list.DBInfo_Array[DBNum].sGuid = databaseinfoItem[DBNum].sGuid;
				DB_info_list.DBInfo_Array[DBNum].bIsMountedNow = databaseinfoItem[DBNum].bIsMountedNow;
				DB_info_list.DBInfo_Array[DBNum].bIsPublicFolderDatabase = databaseinfoItem[DBNum].bIsPublicFolderDatabase;
				DB_info_list.DBInfo_Array[DBNum].sSGName = databaseinfoItem[DBNum].sSGName;
				DB_info_list.DBInfo_Array[DBNum].sSGGuid = "";
				DB_info_list.DBInfo_Array[DBNum].strMasterType = "";
				DB_info_list.DBInfo_Array[DBNum].strActiveServer = strServerName;
                DB_info_list.DBCount++;
            }
			
			//
			// Part II: To retrieve public folder databases.
			//
			strCmd = "get-publicFolderdatabase -status -server " + "'" + HelpClass.wrapStringParamer(strServerName) + "'";
			try
			{
				IList errList;
				IEnumerable pipEnum = null;
				result = m_ri.Invoke( strCmd, pipEnum, out errList);
				CheckErrorList(errList, 31, ref retVal );
			}
			catch (RuntimeException ex)
			{
				retVal = 31;
				trc.Trace(TLogLevel.ERROR, ex.Message);
				goto Done;
			}

			publicfolderdatabseinfoItem = new DatabaseInfo[ result.Count ];
			i = 0;
			foreach (PSObject dbInfo in result )
			{
				if (dbInfo.Members["Name"].Value == null)
				{
					continue;
				}

				publicfolderdatabseinfoItem[i].sDisplayName = dbInfo.Members["Name"].Value.ToString();
				publicfolderdatabseinfoItem[i].sGuid = dbInfo.Members["Guid"].Value.ToString();
				publicfolderdatabseinfoItem[i].sSGName = dbInfo.Members["StorageGroupName"].Value.ToString();
                if (dbInfo.Members["Mounted"].Value.ToString() != null && dbInfo.Members["Mounted"].Value.ToString() != "")
                {
					// it is "True" or "False" string, when converted by powershell, it returns "True" "False".
                    publicfolderdatabseinfoItem[i].bIsMountedNow = Convert.ToBoolean(dbInfo.Members["Mounted"].Value.ToString());
                }
                else
                {
                    publicfolderdatabseinfoItem[i].bIsMountedNow = false;
                }
                publicfolderdatabseinfoItem[i].bIsPublicFolderDatabase = true;
				i++;
			}
			Array.Resize(ref publicfolderdatabseinfoItem, i);

			i = 0;
			// Public folder databases follow the mailbox ones while slots remain: 3 mailbox and 2
			// public fill slots 0 to 4, while 999 mailbox and 5 public leave room for only one
			// public entry, 1000 in all.
			for (; DBNum < 1000 && i < publicfolderdatabseinfoItem.GetLength(0); DBNum++, i++)
			{
				DB_info_list.DBInfo_Array[DBNum].sDisplayName = publicfolderdatabseinfoItem[i].sDisplayName;
				DB_info_list.DBInfo_Array[DBNum].sGuid = publicfolderdatabseinfoItem[i].sGuid;
				DB_info_list.DBInfo_Array[DBNum].bIsMountedNow = publicfolderdatabseinfoItem[i].bIsMountedNow;
				DB_info_list.DBInfo_Array[DBNum].bIsPublicFolderDatabase = publicfolderdatabseinfoItem[i].bIsPublicFolderDatabase;
				DB_info_list.DBInfo_Array[DBNum].sSGGuid = "";
				DB_info_list.DBInfo_Array[DBNum].sSGName = publicfolderdatabseinfoItem[i].sSGName;
				DB_info_list.DBInfo_Array[DBNum].strMasterType = "";
				DB_info_list.DBInfo_Array[DBNum].strActiveServer = strServerName;
                DB_info_list.DBCount++;
            }

			// DBCount is set to the slots used, the same value the loops already counted up to.
			DB_info_list.DBCount = DBNum;

			//
			// Part III: To retrieve storage group guid.
			//
			strCmd = "get-storagegroup -status -server " + "'" + HelpClass.wrapStringParamer(strServerName) + "'";
			try
			{
				IList errList;
				IEnumerable pipEnum = null;
				result = m_ri.Invoke(strCmd, pipEnum, out errList);
				CheckErrorList(errList, 31, ref retVal );
			}
			catch (RuntimeException ex)
			{
				retVal = 31;
				trc.Trace(TLogLevel.ERROR, ex.Message);
				goto Done;
			}

			// For each storage group, every entry whose sSGName compares equal (culture-aware and
			// case-sensitive) takes that group's Guid; entries with no match keep an empty
			// sSGGuid, and when two groups share a name the later one wins.
			foreach (PSObject sgInfo in result )
			{
				for (i = 0; i < DB_info_list.DBCount; i++)
				{
					// Compare the storage group name.
					if (String.Compare(DB_info_list.DBInfo_Array[i].sSGName, sgInfo.Members["Name"].Value.ToString()) == 0 )
					{
						DB_info_list.DBInfo_Array[i].sSGGuid = sgInfo.Members["Guid"].Value.ToString();
					}
				}
			}

		Done:		
			trc.Trace(TLogLevel.EMERG, "MWInvoke::GetAllDatabaseInfoFromExchange2007 - end");

			return retVal;
		}

		//
		// After exchange 2007, we use get-mailboxdatabase and get-publicfolderdatabase to retrieve all mailbox database and public database. 
		//
		private int GetAllDatabaseInfoFrom_PostExchange2007(string strServerName, ref DatabaseInfoArray DB_info_list)
		{
			// Builds the list from two queries, mailbox databases then public folder databases,
			// and skips any row lacking Name, MasterType or ServerName. Storage-group fields stay
			// empty, and strMasterType and strActiveServer come from each row's MasterType and
			// ServerName rather than from strServerName. A failed query gives 31 and keeps the
			// entries copied before it.
			int retVal = 0;
			String strCmd;
			int i = 0;
			int DBNum = 0;
			trc.Trace(TLogLevel.EMERG, "MWInvoke::GetAllDatabaseInfoFrom_PostExchange2007 - begin");

			//
			// Part I: To retrieve mailbox databases.
			//
			strCmd = "get-mailboxdatabase -status -server " + "'" + HelpClass.wrapStringParamer(strServerName) + "'";
			//  Command
			ICollection<PSObject> result = null;
			try
			{
				IList errList;
				IEnumerable pipEnum = null;
				result = m_ri.Invoke( strCmd, pipEnum, out errList);
				CheckErrorList(errList, 31, ref retVal );
			}
			catch (RuntimeException ex)
			{
				retVal = 31;
				trc.Trace(TLogLevel.ERROR, ex.Message);
				goto Done;
			}

			databaseinfoItem = new DatabaseInfo[ result.Count];
			i = 0;
			foreach (PSObject dbInfo in result )
			{
				if (dbInfo.Members["Name"].Value == null)
				{
					continue;
				}
				// Rows lacking MasterType or ServerName are dropped too, since both values are
				// copied into the entry below.
				if (dbInfo.Members["MasterType"].Value == null)
				{
					continue;
				}
				if (dbInfo.Members["ServerName"].Value == null)
				{
					continue;
				}
		
				databaseinfoItem[i].sDisplayName = dbInfo.Members["Name"].Value.ToString();
				databaseinfoItem[i].sGuid = dbInfo.Members["Guid"].Value.ToString();
                if (dbInfo.Members["Mounted"].Value.ToString() != null && dbInfo.Members["Mounted"].Value.ToString() != "")
                {
					// it is "True" or "False" string, when converted by powershell, it returns "True" "False".
                    databaseinfoItem[i].bIsMountedNow = Convert.ToBoolean(dbInfo.Members["Mounted"].Value.ToString());
                }
                else
                {
                    databaseinfoItem[i].bIsMountedNow = false;
                }
                databaseinfoItem[i].bIsPublicFolderDatabase = false;
				databaseinfoItem[i].strMasterType = dbInfo.Members["MasterType"].Value.ToString();
				databaseinfoItem[i].strActiveServer = dbInfo.Members["ServerName"].Value.ToString();
				i++;
			}
			Array.Resize(ref databaseinfoItem, i);

			DBNum = 0;
			// The same 1000-slot copy as on the storage-group path; public folder rows then
			// continue from DBNum.
			for ( ; DBNum < 1000 && DBNum < databaseinfoItem.GetLength(0); DBNum++)
			{
				DB_info_list.DBInfo_Array[DBNum].sDisplayName = databaseinfoItem[DBNum].sDisplayName;
				DB_info_list.DBInfo_Array[DBNum].sGuid = databaseinfoItem[DBNum].sGuid;
				DB_info_list.DBInfo_Array[DBNum].bIsMountedNow = databaseinfoItem[DBNum].bIsMountedNow;
				DB_info_list.DBInfo_Array[DBNum].bIsPublicFolderDatabase = databaseinfoItem[DBNum].bIsPublicFolderDatabase;
				DB_info_list.DBInfo_Array[DBNum].sSGName = "";
				DB_info_list.DBInfo_Array[DBNum].sSGGuid = "";
				DB_info_list.DBInfo_Array[DBNum].strMasterType = databaseinfoItem[DBNum].strMasterType;
				DB_info_list.DBInfo_Array[DBNum].strActiveServer = databaseinfoItem[DBNum].strActiveServer;
                DB_info_list.DBCount++;
            }

			//
			// Part II: To retrieve public databases.
			//
			strCmd = "get-publicFolderdatabase -status -server " + "'" + HelpClass.wrapStringParamer(strServerName) + "'";
			//  Command
			try
			{
				IList errList;
				IEnumerable pipEnum = null;
				result = m_ri.Invoke( strCmd, pipEnum, out errList);
				CheckErrorList(errList, 31, ref retVal );
			}
			catch (RuntimeException ex)
			{
				retVal = 31;
				trc.Trace(TLogLevel.ERROR, ex.Message);
				goto Done;
			}

			// Sized for every returned row and trimmed after the loop to the rows kept.
			publicfolderdatabseinfoItem = new DatabaseInfo[ result.Count];
			i = 0;
			foreach (PSObject dbInfo in result )
			{
				if (dbInfo.Members["Name"].Value == null)
				{
					continue;
				}

				if (dbInfo.Members["MasterType"].Value == null)
				{
					continue;
				}

				if (dbInfo.Members["ServerName"].Value == null)
				{
					continue;
				}

				publicfolderdatabseinfoItem[i].sDisplayName = dbInfo.Members["Name"].Value.ToString();
				publicfolderdatabseinfoItem[i].sGuid = dbInfo.Members["Guid"].Value.ToString();
                if (dbInfo.Members["Mounted"].Value.ToString() != null && dbInfo.Members["Mounted"].Value.ToString() != "")
                {
					// it is "True" or "False" string, when converted by powershell, it returns "True" "False".
                    publicfolderdatabseinfoItem[i].bIsMountedNow = Convert.ToBoolean(dbInfo.Members["Mounted"].Value.ToString());
                }
                else
                {
                    publicfolderdatabseinfoItem[i].bIsMountedNow = false;
                }
                publicfolderdatabseinfoItem[i].bIsPublicFolderDatabase = true;
				publicfolderdatabseinfoItem[i].strMasterType =   dbInfo.Members["MasterType"].Value.ToString();
				publicfolderdatabseinfoItem[i].strActiveServer = dbInfo.Members["ServerName"].Value.ToString();
				i++;
			}
			Array.Resize(ref publicfolderdatabseinfoItem, i);

			i = 0;
			for ( ; DBNum < 1000 && i < publicfolderdatabseinfoItem.GetLength(0); DBNum++, i++)
			{
				DB_info_list.DBInfo_Array[DBNum].sDisplayName = publicfolderdatabseinfoItem[i].sDisplayName;
				DB_info_list.DBInfo_Array[DBNum].sGuid = publicfolderdatabseinfoItem[i].sGuid;
				DB_info_list.DBInfo_Array[DBNum].bIsMountedNow = publicfolderdatabseinfoItem[i].bIsMountedNow;
				DB_info_list.DBInfo_Array[DBNum].bIsPublicFolderDatabase = publicfolderdatabseinfoItem[i].bIsPublicFolderDatabase;
				DB_info_list.DBInfo_Array[DBNum].sSGName = "";
				DB_info_list.DBInfo_Array[DBNum].sSGGuid = "";
				DB_info_list.DBInfo_Array[DBNum].strMasterType = publicfolderdatabseinfoItem[i].strMasterType;
				DB_info_list.DBInfo_Array[DBNum].strActiveServer = publicfolderdatabseinfoItem[i].strActiveServer;
                DB_info_list.DBCount++;
            }
			// DBCount ends equal to the slots filled; 4 mailbox and 1 public database give 5.
			DB_info_list.DBCount = DBNum;

		Done:
			trc.Trace(TLogLevel.EMERG, "MWInvoke::GetAllDatabaseInfoFrom_PostExchange2007 - end");
			return retVal;
		}
		#endregion

	}
}
