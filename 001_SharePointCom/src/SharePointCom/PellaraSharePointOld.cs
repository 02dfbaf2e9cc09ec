/*
 * Exposes SharePoint backup, restore and browse operations behind integer result codes, where 0
 * means success and negative values mean failure. Browsing for backup reads live sites through a
 * SharePoint context pool keyed by the root URL that BeginBrowseForBackup creates. Browsing for
 * restore reads a local backup database and builds a tree in which each child carries its parent's
 * path plus the parent itself. RunBackup, RunRestoreToDisk and RunRestoreToOriginal each open a
 * scoped protected context, set up temp folders, progress reporting and connection pools, then
 * pass the selected items to a workflow. A static protected context is created once by InitContext
 * for BeginBrowseForBackup and BrowseChildrenForRestore, and is disposed by EndBrowseForBackup or
 * at the end of BrowseChildrenForRestore, while progress flows from ProgressManager through
 * ProgressAction to observers registered per topic.
 */
using System;
using Microsoft.SharePoint.Client;
using System.Collections.Generic;
using Pellara.Office365;
using System.Diagnostics;
using System.Linq;
using System.Threading;

using SPBase = EvroZa.Model;
using EvroZa.Network;
using Pellara.Office365.Log;
using EvroZa.Util;
using System.Runtime.InteropServices;

using EvroZa.Db;
using EvroZa.DbModel;
using EvroZa;
using EvroZa.Restore;
using ListExtension = EvroZa.Util.ListExtension;
using EvroZa.Verify;
using Pellara.Office365.Exchange.Util;

namespace SharePointCom
{
    /// <summary>
    /// Each public entry point sets the log file suffix and initialises query properties or
    /// progress reporting. It then reads SharePoint, reads the backup database or starts a
    /// workflow, and callers read the returned integer.
    /// </summary>
    public class PellaraSharePointOld : IPellaraSharePointBase, ISharePoint, ISPEventSink
    {
        
        /// <summary>
        /// Guards creation of the static _context, so concurrent callers of InitContext create only
        /// one protected context.
        /// </summary>
        private static object _lockForContext = new LockObject();
        /// <summary>
        /// Static, so it is shared by every instance of this class. It is null until InitContext
        /// runs and is set back to null whenever a browse session ends.
        /// </summary>
        static IContext _context;

        /// <summary>
        /// Holds observers per topic. ProgressAction and the addObserver, removeObserver and
        /// getObserver methods all go through this one sink.
        /// </summary>
        SPEventSink EventSink = new SPEventSink();
        public PellaraSharePointOld()
        {
        }

        /// <summary>
        /// Double-checked lock: the outer null test skips locking once the context exists. The
        /// inner test stops a thread that waited on the lock from creating a second context. The
        /// temp folder root is set at the same moment, so it is set once per context.
        /// </summary>
        static void InitContext()
        {
            if (_context == null)
            {
                lock (_lockForContext)
                {
                    if (_context == null)
                    {
                        _context = ContextProtectUtil.Protect();
                        TempFolderObj.SetRootTempFolderName(PlanType.Disk);
                    }
                }
            }
        }

        /// <summary>
        /// Writes one info line per object. It resets the collection cursor first and leaves it
        /// past the last item, so a caller that walks the collection afterwards must reset it
        /// again.
        /// </summary>
        private void LogISharePointObjectCollection(ISharePointObjectCollection iSharePointObjectCollection)
        {
            iSharePointObjectCollection.ResetPosition();
            var listSize = iSharePointObjectCollection.GetCount();
            for (int i = 0; i < listSize; ++i)
            {
                SharePointObject spObject = iSharePointObjectCollection.GetNext();
                string message = string.Format("ParentSiteUrl:{0},Url:{1},Title:{2},Type:{3}", spObject.ParentSiteUrl, spObject.Url, spObject.Title, spObject.Type);
                LogFactory.LogInstance.WriteInfo(message);
            }

        }


        /// <summary>
        /// Treats the exception as a sign-in failure when its HResult equals the fixed code below
        /// or its message contains "password does not match". Every other exception returns false.
        /// </summary>
        private bool IsLogonPasswordExpired(Exception ex)
        {
            //Exception message is “The sign-in name or password does not match one in the Microsoft account system”

            int con_expiresException = -2147186655;
            if (ex.HResult == con_expiresException || ex.Message.Contains("password does not match"))
            {
                //password wrong
                return true;
            }
            return false;
        }

        /// <summary>
        /// Opens a browse session for backup. Returns 0 with rootObject describing the root web, -1
        /// when loading the web fails with a sign-in error, and -2 for any other load failure. The
        /// pool created here is keyed by rootSiteUrl, which BrowseChildrenForBackup later finds
        /// through the RootUrl stored in each child's path, so this must run first.
        /// </summary>
        public int BeginBrowseForBackup(string rootSiteUrl, string userName, string password,
                                        out SharePointObject rootObject)
        {
            ThreadData.LogFileNameSuffix = "Browser_Backup_";

            InitContext();
            LoadQueryExpression.InitProperties();

            
            ProgressManager.InitProgressManager(ProgressAction,Thread.CurrentThread.ManagedThreadId);

            // rootSiteUrl may arrive as a serialized TypeAndPID or as a plain URL. When
            // deserializing succeeds, its RootUrl replaces the argument; when it throws, the
            // string is used unchanged.
            try
            {
                TypeAndPID rootTypeAndPID = TypeAndPID.Deserialize_One(rootSiteUrl);
                LogFactory.LogInstance.WriteInfo(string.Format("Try deserialize rootSiteUrl success, so the rootSiteUrl should be {0}", rootTypeAndPID.RootUrl));
                rootSiteUrl = rootTypeAndPID.RootUrl;
            }
            catch (Exception)
            {
                LogFactory.LogInstance.WriteInfo(string.Format("Try deserialize rootSiteUrl failed, it should not TypeAndPID type {0}", rootSiteUrl));
            }
           
            SharePointContextPool.NewSharePointPool(rootSiteUrl, userName, password);

            // Assigned before the web is loaded, so the out parameter is set even on the -1 and -2
            // returns, where it stays an empty object.
            rootObject = new SharePointObject();

            Microsoft.SharePoint.Client.Web root = null;
            try
            {
                LogFactory.LogInstance.WriteInfo(string.Format("BeginBrowseForBackup begin, SiteUrl: {0}. UserName: {1}", rootSiteUrl, userName));
                // The lambda runs against a pooled client context. root is captured from it and
                // holds the web's Id, Url and Title only after ExecuteQuery has loaded them.
                SharePointContextPool.GetInstance(rootSiteUrl).ExecuteQuery(rootSiteUrl, (context) =>
                {
                    context.Load(context.Web);
                    context.ExecuteQuery();
                    root = context.Web;
                }, "Load web [{0}] for tree", rootSiteUrl);
            }
            catch (Exception ex)
            {
                if (IsLogonPasswordExpired(ex))
                {
                    LogFactory.LogInstance.WriteInfo(string.Format("BeginBrowseForBackup return password wrong -1. SiteUrl: {0}. UserName: {1}", rootSiteUrl, userName));
                    return (-1);
                }

                LogFactory.LogInstance.WriteInfo(string.Format("BeginBrowseForBackup return other error -2. SiteUrl: {0}. UserName: {1}", rootSiteUrl, userName));
          
                return -2;
            }

            
            // The root's path is an empty Guid list, marking it as the top of the tree. Its
            // UrlAndGuid holds the root URL used for pool lookup plus the web's Id and Url.
            rootObject.SetUrl(new UrlAndGuid(SPBase.SPItemType.Web, rootSiteUrl, root.Id, root.Url));
            rootObject.SetParentSiteUrl(new List<Guid>(0));
            rootObject.Title = root.Title;
            rootObject.Type = DisplayItemType.RootSite.GetTypeString();

            var message = string.Format("BeginBrowseForBackup end, ParentSiteUrl:{0},Url:{1},Title:{2},Type:{3}", rootObject.ParentSiteUrl, rootObject.Url, rootObject.Title, rootObject.Type);
            LogFactory.LogInstance.WriteInfo(message);
            return 0;
        }

        /// <summary>
        /// Lists the direct children of a web: subsites first, then visible lists whose base
        /// template passes IsSupport. Any other item type yields an empty collection, still with
        /// result 0. There is no catch here, so a failed query propagates to the caller instead of
        /// becoming a negative code.
        /// </summary>
        public int BrowseChildrenForBackup(string spObjectPath, out ISharePointObjectCollection allChildren)
        {
            LogFactory.LogInstance.WriteInfo(string.Format("BrowseChildrenForBackup begin, spObjectPath:[{0}]", spObjectPath));
            ProgressManager.InitProgressManager(ProgressAction,Thread.CurrentThread.ManagedThreadId);
            LoadQueryExpression.InitProperties();
            

            allChildren = new SharePointObjectCollection();
            // The path carries the root URL used to find the pool and the current URL the query
            // runs against. A subsite two levels deep therefore reuses the pool created for its
            // root.
            UrlAndGuid parentSPObject = UrlAndGuid.Deserialize(spObjectPath);

            if (parentSPObject.Type == SPBase.SPItemType.Web)
            {
                Microsoft.SharePoint.Client.Web root = null;

                SharePointContextPool.GetInstance(parentSPObject.RootUrl).ExecuteQuery(parentSPObject.CurrentUrl, (context) =>
                {
                    context.Load(context.Web.Webs);
                    context.Load(context.Web.Lists);
                    context.ExecuteQuery();
                    root = context.Web;
                }, "Load web [{0}] for tree", parentSPObject.CurrentUrl);

                foreach (var spWeb in root.Webs)
                {
                    SharePointObject child = new SharePointObject();
                    child.SetUrl(new UrlAndGuid(SPBase.SPItemType.Web, parentSPObject.RootUrl, spWeb.Id, spWeb.Url));
                    child.Title = spWeb.Title;
                    child.Type = DisplayItemType.SubSite.GetTypeString();
                    allChildren.AddItem(child);
                }

                // A list's UrlAndGuid holds its Title where a web holds its Url. Only lists with a
                // supported template that are not hidden appear in the tree.
                foreach (var l in root.Lists)
                {
                    if (l.BaseTemplate.IsSupport() && !l.Hidden)
                    {
                        SharePointObject child = new SharePointObject();
                        child.SetUrl(new UrlAndGuid(SPBase.SPItemType.List, parentSPObject.RootUrl, l.Id, l.Title));
                        child.Title = l.Title;
                        child.Type = DisplayItemType.Folder.GetTypeString();
                        allChildren.AddItem(child);
                    }
                }
            }

            LogISharePointObjectCollection(allChildren);
            LogFactory.LogInstance.WriteInfo(string.Format("BrowseChildrenForBackup end, spObjectPath:{0}", spObjectPath));
            
            return 0;
        }



        /// <summary>
        /// Disposes the static context created by InitContext and clears it, so the next browse
        /// call builds a fresh one. InitContext must have run before this, since Dispose is called
        /// on the field directly.
        /// </summary>
        public int EndBrowseForBackup(string rootSiteUrl)
        {
            LogFactory.LogInstance.WriteInfo(string.Format("EndBrowseForBackup, rootSiteUrl:{0}", rootSiteUrl));
            _context.Dispose();
            _context = null;
            return 0;
        }





        /// <summary>
        /// Scans the whole parent path and keeps the last List entry, returning -1 when there is
        /// none. For a path [Web pid 1, List pid 7, Folder pid 12] the result is 7, the list that
        /// owns the folder.
        /// </summary>
        public long GetListPID_RB(SharePointObject parentObject)
        {
            long listPid = -1;

            List<TypeAndPID> parentLocationPath = parentObject.GetParentSiteUrl_RB();
            foreach (TypeAndPID tp in parentLocationPath)
            {
                if (tp.Type == SPBase.SPItemType.List)
                {
                    listPid = tp.Pid;
                }
            }

            return listPid;
        }

        /// <summary>
        /// Turns database objects into tree nodes by testing the runtime type of arcObjs. A single
        /// ArcWeb becomes the root node, and sequences of webs, lists or items become children;
        /// unrecognised types add nothing. Each child's parent path is the parent's own path plus
        /// the parent's url. For a root with path [] and url W1, its subsites get [W1], and a list
        /// under subsite S gets [W1, S].
        /// </summary>
        private void BuildBrowseItem<T>(T arcObjs, SharePointObject parentObject, ISharePointObjectCollection resault, int listBaseTemplate = 0)
        {
            // Tested separately from the chain below. Only the root node keeps the web's Url;
            // child nodes get an empty url string and are found by PID.
            if (arcObjs is ArcWeb)
            {
                var web = (arcObjs as ArcWeb);
                SharePointObject child = new SharePointObject();
                child.Title = web.Title;
                child.Type = DisplayItemType.RootSite.GetTypeString();
                TypeAndPID url = new TypeAndPID(SPBase.SPItemType.Web, Guid.Empty, web.PID, web.Url);
                child.SetUrl_RB(url);
                child.SetParentSiteUrl_RB(new List<TypeAndPID>(0));

                resault.AddItem(child);
            }

            if (arcObjs is IEnumerable<ArcWeb>)
            {
                var webs = (arcObjs as IEnumerable<ArcWeb>);
                foreach (var web in webs)
                {
                    SharePointObject child = new SharePointObject();
                    child.Title = web.Title;
                    child.Type = DisplayItemType.SubSite.GetTypeString();
                    TypeAndPID url = new TypeAndPID(SPBase.SPItemType.Web, Guid.Empty, web.PID, "");
                    child.SetUrl_RB(url);

                    List<TypeAndPID> parenURL = new List<TypeAndPID>();
                    parenURL.AddRange(parentObject.GetParentSiteUrl_RB());
                    parenURL.Add(parentObject.GetUrl_RB());

                    child.SetParentSiteUrl_RB(parenURL);
                    resault.AddItem(child);
                }
            }
            else if (arcObjs is IEnumerable<ArcList>)
            {
                var lists = (arcObjs as IEnumerable<ArcList>);
                foreach (var list in lists)
                {
                    SharePointObject child = new SharePointObject();
                    child.Title = list.Title;
                    child.Type = DisplayItemType.Folder.GetTypeString();
                    // A list node carries its own list Id, while item nodes below carry the Id of
                    // their parent list.
                    TypeAndPID url = new TypeAndPID(SPBase.SPItemType.List, list.Id, list.PID, "");
                    child.SetUrl_RB(url);


                    List<TypeAndPID> parenURL = new List<TypeAndPID>();
                    parenURL.AddRange(parentObject.GetParentSiteUrl_RB());
                    parenURL.Add(parentObject.GetUrl_RB());
                    child.SetParentSiteUrl_RB(parenURL);
                    resault.AddItem(child);
                }
            }
            else if (arcObjs is IEnumerable<ArcListItem>)
            {
                var items = (arcObjs as IEnumerable<ArcListItem>);
                foreach (var item in items)
                {
                    SharePointObject child = new SharePointObject();
                    SPBase.SPItemType type = SPBase.SPItemType.ListItem;

                    child.Title = item.DisplayName;

                    // For document templates, the file name replaces the display name as the
                    // title.
                    if (listBaseTemplate.IsDocument())
                    {
                        child.Title = item.FileName;
                    }

                    // Folder items become Folder nodes that can be browsed further. Files become
                    // File nodes shown as Other, and anything else stays a ListItem, also shown as
                    // Other.
                    if (item.FileSystemObjectType == (int)FileSystemObjectType.Folder)
                    {
                        child.Type = DisplayItemType.Folder.GetTypeString();
                        type = SPBase.SPItemType.Folder;
                    }
                    else if (item.FileSystemObjectType == (int)FileSystemObjectType.File)
                    {
                        child.Type = DisplayItemType.Other.GetTypeString();
                        type = SPBase.SPItemType.File;
                    }
                    else
                    {
                        child.Type = DisplayItemType.Other.GetTypeString();
                    }

                    TypeAndPID url = new TypeAndPID(type, item.ParentListId, item.PID, "");
                    child.SetUrl_RB(url);


                    List<TypeAndPID> parenURL = new List<TypeAndPID>();
                    parenURL.AddRange(parentObject.GetParentSiteUrl_RB());
                    parenURL.Add(parentObject.GetUrl_RB());
                    child.SetParentSiteUrl_RB(parenURL);
                    resault.AddItem(child);
                }
            }
        }

        /// <summary>
        /// Browses one level of a backup database. A null parent Url asks for the root web; a Web
        /// returns its subsites, then its lists; a List returns its direct items; a Folder returns
        /// its items, using the owning list PID from the parent path. Other types give an empty
        /// collection. On success it returns the database version check's value, and -1 on any
        /// exception.
        /// </summary>
        public int BrowseChildrenForRestore(string localSession, SharePointObject parentObject,
                                           out ISharePointObjectCollection resault)
        {
            // The version check runs before logging and context setup, and its value is what the
            // method returns when browsing succeeds.
            var result = EvroZa.Verify.DbVersionExcute.ExeuteForMain(EvroZa.Verify.DbVersionExcute.TransCodeForBrowse, localSession, localSession, 0);
            ThreadData.LogFileNameSuffix = "Browser_Restore_"; 
            InitContext();
            LoadQueryExpression.InitProperties();

            // The database is located from localSession, and each call builds its own accessor.
            ISharePointDbAccessForRestore dbAccessor = new ISharePointDbAccessForRestore(ISharePointDbAccessForRestore.GetDbServiceIns(localSession));
            resault = new SharePointObjectCollection();

            try
            {
                LogFactory.LogInstance.WriteInfo(string.Format("BrowseChildrenForRestore begin, ParentSiteUrl:{0},Url:{1},Title:{2},Type:{3}", parentObject.ParentSiteUrl, parentObject.Url, parentObject.Title, parentObject.Type));
           
                if (parentObject.Url == null)
                {
                    ArcWeb rootWeb = dbAccessor.GetRootWebForBrowser();
                    BuildBrowseItem(rootWeb, parentObject, resault);
                }
                else
                {
                    TypeAndPID url = parentObject.GetUrl_RB();
                    if (url.Type == SPBase.SPItemType.Web)
                    {
                        var webs = dbAccessor.GetWebs(url.Pid);
                        BuildBrowseItem(webs, parentObject, resault);

                        var lists = dbAccessor.GetLists(url.Pid);
                        BuildBrowseItem(lists, parentObject, resault);

                    }
                    else if (url.Type == SPBase.SPItemType.List)
                    {
                        int listBaseTemplate = 0;
                        var items = dbAccessor.GetDirectChildItemsForList(url.Pid, out listBaseTemplate);
                        BuildBrowseItem(items, parentObject, resault, listBaseTemplate);
                    }
                    else
                    if (url.Type == SPBase.SPItemType.Folder)
                    {
                        int listBaseTemplate = 0;
                        // Folder items are looked up by the folder PID and the owning list PID
                        // that GetListPID_RB finds in the parent path. A folder with no List entry
                        // above it passes -1.
                        var items = dbAccessor.GetItemsForFolder(url.Pid, GetListPID_RB(parentObject), out listBaseTemplate);
                        BuildBrowseItem(items, parentObject, resault, listBaseTemplate);
                    }
                }

                LogISharePointObjectCollection(resault);
                LogFactory.LogInstance.WriteInfo(string.Format("BrowseChildrenForRestore end, ParentSiteUrl:{0},Url:{1},Title:{2},Type:{3}", parentObject.ParentSiteUrl, parentObject.Url, parentObject.Title, parentObject.Type));
                return result;
            }
            catch (Exception ex)
            {
                LogFactory.LogInstance.WriteException(LogLevel.Error, "BrowseChildrenForRestore exception and failed", ex, true);
                result = -1;
                return result;
            }
            finally
            {
                // Runs whether browsing succeeded or threw. It disposes and clears the shared
                // static context, so the next call re-creates it through InitContext.
                _context.Dispose();
                _context = null;
            }
        }



        /// <summary>
        /// Registered with ProgressManager together with the current thread id. Each report is
        /// forwarded unchanged to the observers of param.m_topic.
        /// </summary>
        public void ProgressAction(ProgressParam param)
        {
            EventSink.notifyObserver(param.m_topic, param.m_key, param.m_value);
        }
        /// <summary>
        /// Logs duration, bytes transferred and rate, where rate is bytes / 1024 / 1024 / minutes.
        /// For example, 104,857,600 bytes over 4 minutes logs 25.00 MB/Min. Double division by zero
        /// minutes gives Infinity or NaN rather than an exception. Any exception from logging is
        /// swallowed, so it never changes the backup result.
        /// </summary>
        private void BackupSummary(TimeSpan timeSpan, double dataSizeInBytes)
        {
            try
            {
                LogFactory.LogInstance.WriteInfo(string.Format("End Backup, take time: Hours:{0},Minutes:{1},Seconds:{2} ", timeSpan.TotalHours.ToString("f2"), timeSpan.TotalMinutes.ToString("f2"), timeSpan.TotalSeconds.ToString("f2")));
                LogFactory.LogInstance.WriteInfo(string.Format("Total transfer file data size: {0} Bytes", dataSizeInBytes.ToString()));
                double mb_pers_minute = (dataSizeInBytes / 1024.0 / 1024.0) / timeSpan.TotalMinutes;
                LogFactory.LogInstance.WriteInfo(string.Format("Backup Rate: {0}MB/Min", mb_pers_minute.ToString("f2")));
            }
            catch (Exception)
            {
               
            }
        }

        /// <summary>
        /// Returns 0 on success or cancellation and -1 on failure. The log suffix uses
        /// ThreadData.JobId, so SetJobInfo is expected beforehand. Both branches stage the catalog
        /// in a new temp folder, open the database pool on it, open a SharePoint pool for
        /// rootSiteUrl, run the workflow, then copy the temp catalog into localDestFolder.
        /// </summary>
        public int RunBackup(string rootSiteUrl, string userName, string password, bool isFull, string localDestFolder, ISharePointObjectCollection backupItems)
        {
            int result = 0;

            ThreadData.LogFileNameSuffix = string.Format("Backup_Job_{0}", ThreadData.JobId);

            try
            {
                // A protected context scoped to this job, separate from the static one used by
                // browsing. The using block disposes it on the exception path as well.
                using (ContextProtectUtil.Protect())
                {
             
                    TempFolderObj.SetRootTempFolderName(PlanType.Disk);

                    // Timing covers setup, the workflow and the catalog copy. It is summarised
                    // only when no exception is thrown.
                    Stopwatch sp = new Stopwatch();
                    sp.Start();

                    LoadQueryExpression.InitProperties();

                    ProgressManager.InitProgressManager(ProgressAction, Thread.CurrentThread.ManagedThreadId);

                    if (isFull)
                    {
                        LogFactory.LogInstance.WriteInfo("Start Full Backup");
                        TempFolderObj.TempFolderForBackupObj backupFolder = TempFolderObj.NewBackupTempFolderObj();
                        SharePointDbContextPool.InitPool(backupFolder.GetCurrentCatalogTempFolder());
                        SharePointContextPool.NewSharePointPool(rootSiteUrl, userName, password);
                        FullBackupWorkFlow workFlow = new FullBackupWorkFlow(userName, password, localDestFolder);
                        workFlow.SelectedItems = Convert(backupItems);
                        workFlow.DoBackup(rootSiteUrl);
                        backupFolder.CopyTempToCurrentCatalog(localDestFolder, true, false);

                        // A full backup fails when every list failed, or when the static total
                        // count of lists backed up is zero. A run that backs up no list therefore
                        // also reports -1.
                        if (workFlow.IsAllListBackupFailed())
                        {
                            result = -1;
                        }

                        if (FullBackupWorkFlow.m_BackupListTotalCount == 0)
                        {
                            result = -1;
                        }
                      
                    }
                    else
                    {
                        LogFactory.LogInstance.WriteInfo("Start Incremental Backup");

                        TempFolderObj.TempFolderForBackupObj backupFolder = TempFolderObj.NewBackupTempFolderObj();
                        String currentCatalogTempFolder = backupFolder.GetCurrentCatalogTempFolder();

                        // The previous catalog in localDestFolder is copied into the temp area
                        // before the database pool is opened on currentCatalogTempFolder.
                        backupFolder.CopyLastCatalogToTempFolder(localDestFolder);

                        SharePointDbContextPool.InitPool(currentCatalogTempFolder);
                        SharePointContextPool.NewSharePointPool(rootSiteUrl, userName, password);

                        IncrementBackup workFlow = new IncrementBackup(userName, password, localDestFolder);
                        workFlow.SelectedItems = Convert(backupItems);
                        workFlow.DoBackup(rootSiteUrl);

                        backupFolder.CopyTempToCurrentCatalog(localDestFolder, true, true);

                        // an incremental run with no changed list backs up none, and only failed lists fail it
                        if (FullBackupWorkFlow.m_BackupListFailedCount > 0 && workFlow.IsAllListBackupFailed())
                        {
                            result = -1;
                        }
                    }

                    sp.Stop();

                    // The byte total comes from ProgressManager, which was initialised for this
                    // thread above.
                    BackupSummary(sp.Elapsed, ProgressManager.GetTotalFileTransferDataSize());

                }
            }
            catch (Exception ex)
            {
                // Cancellation is logged at error level but reported as 0, the same code as
                // success.
                if (ex is OperationCanceledException)
                {
                    LogFactory.LogInstance.WriteException(LogLevel.Error, "RunBackup job canceled!!!", ex, true);
                    result = 0;
                }
                else
                {
                    LogFactory.LogInstance.WriteException(LogLevel.Error, "RunBackup exception and failed", ex, true);
                    result = -1;
                }
            }
            return result;
        }

        /// <summary>
        /// Restores selected items from the backup session into localDestFolder. Returns -1 when
        /// the workflow reports a file copy error or a non-cancel exception occurs, and 0
        /// otherwise, including after cancellation. No SharePoint pool is opened here; the workflow
        /// reads localSession.
        /// </summary>
        public int RunRestoreToDisk(string localSession, string localDestFolder, string restoreOptions, ISharePointObjectCollection restoreItems)
        {
            int result = 0;

            ThreadData.LogFileNameSuffix = string.Format("Restore_Job_{0}", ThreadData.JobId);

            try
            {
                using (ContextProtectUtil.Protect())
                {
                   
                    TempFolderObj.SetRootTempFolderName(PlanType.Disk);

                    // Logs the request before progress is set up. The log helper resets the item
                    // cursor afterwards, so ConvertForRestore still sees every item.
                    LogRestoreToDisk(localSession, localDestFolder, restoreOptions, restoreItems);

                    ProgressManager.InitProgressManager(ProgressAction, Thread.CurrentThread.ManagedThreadId);

                    SelectedItemInUrlCollection selectedObjs = ConvertForRestore(restoreItems);
                    RestoreOption option = RestoreOption.GetFromString(restoreOptions);
                    RestoreToDiskWorkFlow restoreWorkFlow = new RestoreToDiskWorkFlow(localSession, localDestFolder, option, selectedObjs);
                    restoreWorkFlow.Restore();
                    if (restoreWorkFlow.isHasErrorWhenCopyFile)
                    {
                        result = -1;
                    }
                }
            }
            catch (Exception ex)
            {
                if (ex is OperationCanceledException)
                {
                    LogFactory.LogInstance.WriteException(LogLevel.Error, "RunRestoreToDisk job canceled!!!", ex, true);
                    result = 0;
                }
                else
                {
                    LogFactory.LogInstance.WriteException(LogLevel.Error, "RunRestoreToDisk exception and failed", ex, true);
                    result = -1;
                }
            }
            return result;
        }

        /// <summary>
        /// Restores selected items to SharePoint with the given credentials. It uses a per-thread
        /// context pool built from the user name and password alone, without a root URL. It returns
        /// -1 if any list failed to restore or a non-cancel exception occurs.
        /// </summary>
        public int RunRestoreToOriginal(string rootSiteUrl, string userName, string password, string localSession, string restoreOptions, ISharePointObjectCollection restoreItems)
        {
            int result = 0;

            ThreadData.LogFileNameSuffix = string.Format("Restore_Job_{0}", ThreadData.JobId);

            try
            {
                using (ContextProtectUtil.Protect())
                {
                    
                    TempFolderObj.SetRootTempFolderName(PlanType.Disk);

                    // The password is passed in, but the log helper writes only the user name.
                    LogRestoreToOriginal(rootSiteUrl, userName, password, localSession, restoreOptions, restoreItems);

                    LoadQueryExpression.InitProperties();

                    ProgressManager.InitProgressManager(ProgressAction, Thread.CurrentThread.ManagedThreadId);

                    SharePointContextPoolForThread.NewSharePointPool(userName, password);

                    SelectedItemInUrlCollection selectedObjs = ConvertForRestore(restoreItems);
                    RestoreWorkFlowEx restoreWorkFlow = new RestoreWorkFlowEx(userName, password, localSession, RestoreOption.GetFromString(restoreOptions), selectedObjs);

                    restoreWorkFlow.Restore();
                    if (restoreWorkFlow.IsHasListRestoreFailed())
                    {
                        result = -1;
                    }
                }
            }
            catch (Exception ex)
            {
                if (ex is OperationCanceledException)
                {
                    LogFactory.LogInstance.WriteException(LogLevel.Error, "RunRestoreToOriginal job canceled!!!", ex, true);
                    result = 0;
                }
                else
                {
                    LogFactory.LogInstance.WriteException(LogLevel.Error, "RunRestoreToOriginal exception and failed", ex, true);
                    result = -1;
                }
            }
            return result;

        }



        /// <summary>
        /// Maps the collection to SelectedItem entries for the backup workflows, and a null
        /// collection gives an empty list rather than an error. Each item's Id comes from GetUrl,
        /// whose parent-url out value is discarded. ParentPath comes from GetParentSiteUrl.
        /// </summary>
        private SelectedItemCollection Convert(ISharePointObjectCollection backupItems)
        {

            if (backupItems == null)
            {
                return new SelectedItemCollection()
                    {
                        Items = new List<SelectedItem>(0)
                    };
            }

            int count = backupItems.GetCount();
            SelectedItemCollection selectedItems = new SelectedItemCollection();

            // Resets the cursor so GetNext starts at the first item, even if the collection was
            // walked before.
            backupItems.ResetPosition();

            selectedItems.Items = new List<SelectedItem>(count);
            for (int i = 0; i < count; ++i)
            {
                SharePointObject item = backupItems.GetNext();
              

                // Each item's serialized form is written to the progress log before conversion.
                Pellara.Office365.Log.LogFactory.LogInstance.WriteProg(item.Serialize());
               
                
                string parentUrl;
                var si = new SelectedItem()
                {
                    Id = item.GetUrl(out parentUrl),
                    Type = item.Type,
                    ParentPath = item.GetParentSiteUrl(),
                    Title = item.Title
                };

                selectedItems.Items.Add(si);
            }
            return selectedItems;
        }


        /// <summary>
        /// Copies each item's raw Url, ParentSiteUrl, Title and Type strings into SelectItemForUrl
        /// entries for the restore workflows. There is no null check here, so backupItems must not
        /// be null.
        /// </summary>
        private SelectedItemInUrlCollection ConvertForRestore(ISharePointObjectCollection backupItems)
        {
            SelectedItemInUrlCollection resault = new SelectedItemInUrlCollection();
      

            int count = backupItems.GetCount();
            List<SelectItemForUrl> selectedItems = new List<SelectItemForUrl>(count);
            backupItems.ResetPosition();
            for (int i = 0; i < count; ++i)
            {
                SharePointObject item = backupItems.GetNext();


                Pellara.Office365.Log.LogFactory.LogInstance.WriteProg(item.Serialize());
                SelectItemForUrl url = new SelectItemForUrl() { Url = item.Url, ParentPath = item.ParentSiteUrl, Title = item.Title, Type = item.Type};
                selectedItems.Add(url);
            }

            resault.Items = selectedItems;
            return resault;
        }

        /// <summary>
        /// Logs the restore request and every selected item. The cursor is reset before and after
        /// the loop, so later readers start from the first item.
        /// </summary>
        private void LogRestoreToDisk(string localSession, string localDestFolder, string restoreOptions, ISharePointObjectCollection restoreItems)
        {
            LogFactory.LogInstance.WriteInfo(String.Format("Restore To Disk"));

            LogFactory.LogInstance.WriteInfo(String.Format("localSession:{0}", localSession));
            LogFactory.LogInstance.WriteInfo(String.Format("localDestFolder:{0}", localDestFolder));
            LogFactory.LogInstance.WriteInfo(String.Format("restoreOptions:{0}", restoreOptions));
            LogFactory.LogInstance.WriteInfo(String.Format("***Restore items:"));
            SharePointObject item = new SharePointObject();

            restoreItems.ResetPosition();
            for (int i = 0; i < restoreItems.GetCount(); ++i)
            {
                item = restoreItems.GetNext();

                LogFactory.LogInstance.WriteInfo(String.Format("title:{0},type:{1},parentUrl:{2},url:{3}", item.Title, item.Type, item.ParentSiteUrl, item.Url));
            }
            restoreItems.ResetPosition();
            LogFactory.LogInstance.WriteInfo(String.Format("***"));

        }

        /// <summary>
        /// Logs the same item lines as LogRestoreToDisk, plus the root site URL and user name. The
        /// password argument is accepted but not written.
        /// </summary>
        private void LogRestoreToOriginal(string rootSiteUrl, string userName, string password, string localSession, string restoreOptions, ISharePointObjectCollection restoreItems)
        {

            LogFactory.LogInstance.WriteInfo(String.Format("Restore To Original"));
            LogFactory.LogInstance.WriteInfo(String.Format("localSession:{0}", localSession));
            LogFactory.LogInstance.WriteInfo(String.Format("rootSiteUrl:{0}", rootSiteUrl));
            LogFactory.LogInstance.WriteInfo(String.Format("userName:{0}", userName));
            LogFactory.LogInstance.WriteInfo(String.Format("restoreOptions:{0}", restoreOptions));
            LogFactory.LogInstance.WriteInfo(String.Format("***Restore items:"));
            SharePointObject item = new SharePointObject();

            restoreItems.ResetPosition();
            for (int i = 0; i < restoreItems.GetCount(); ++i)
            {
                item = restoreItems.GetNext();

                LogFactory.LogInstance.WriteInfo(String.Format("title:{0},type:{1},parentUrl:{2},url:{3}", item.Title, item.Type, item.ParentSiteUrl, item.Url));
            }
            restoreItems.ResetPosition();
            LogFactory.LogInstance.WriteInfo(String.Format("***"));
        }

        /// <summary>
        /// Stores the job id in ThreadData for the log file names built by RunBackup and the
        /// restore methods. jobType is not used, and the result is always 0.
        /// </summary>
        public int SetJobInfo(int jobId, int jobType)
        {
            ThreadData.JobId = jobId.ToString();

            return 0;
        }



        /// <summary>
        /// Observer registration is delegated to EventSink and keyed by topic. ProgressAction
        /// reports to the observers registered here.
        /// </summary>
        public void addObserver(string topic, ISPObserver observer)
        {
            EventSink.addObserver(topic, observer);
        }

        public void removeObserver(string topic, ISPObserver observer)
        {
            EventSink.removeObserver(topic, observer);
        }

        public ISPObserver[] getObserver(string topic)
        {
            return EventSink.getObserver(topic);
        }

        public void SetDbVersion(int versionNumber)
        {
        }
    }
}
