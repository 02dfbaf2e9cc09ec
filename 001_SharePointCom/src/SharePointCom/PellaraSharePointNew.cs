/*
 * Exposes SharePoint backup and restore as integer-returning operations: browsing a live site tree
 * to choose backup items, browsing a local backup catalog to choose restore items, running full or
 * incremental backups, and restoring to disk or back to SharePoint. Backup browsing shares one
 * lazily created static context. BeginBrowseForBackup resets static state and creates it,
 * BrowseChildrenForBackup reuses the connection pool registered for the root URL, and
 * EndBrowseForBackup disposes it, so calls are expected in that order. Each Run method opens its
 * own protected context, upgrades the local catalog first, and reports progress through
 * ProgressAction to observers registered on the event sink. Most failures become result codes;
 * catalog upgrade failures are logged and rethrown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using Pellara.Office365.Exchange;
using Pellara.Office365.Exchange.Ex;
using Pellara.Office365.Exchange.Upgrade.DataAccess;
using Pellara.Office365.Exchange.Util;
using Pellara.Office365.Exchange.Util.Setting;
using Pellara.Office365.Log;
using Pellara.Office365;
using EvroZa.Db;
using EvroZa.DbModel;
using EvroZa.Model;
using EvroZa.Network;
using EvroZa;
using Pellara.Office365.SharePoint.Protect.Backup;
using EvroZa.Restore;
using Pellara.Office365.SharePoint.Protect.Upgrade;
using EvroZa.Utils;
using EvroZa.Util;
using Pellara.Office365.Util;
using Microsoft.SharePoint.Client;
using IContext = Pellara.Office365.Exchange.Util.IContext;
using Task = System.Threading.Tasks.Task;

namespace SharePointCom
{
    class PellaraSharePointNew : IPellaraSharePointBase, ISharePoint, ISPEventSink
    {
        /// <summary>
        /// Holds observers keyed by topic for this instance. ProgressAction and the three observer
        /// methods all go through this single sink, so progress raised during a run reaches
        /// whatever observers were added beforehand.
        /// </summary>
        [NonSerialized]
        private SPEventSink EventSink = new SPEventSink();

        /// <summary>
        /// Result codes returned by the browse methods through AnalysisException. 0 means success,
        /// and CommonError covers any exception that none of the specific checks recognise. The Run
        /// methods return only 0 or this same -1.
        /// </summary>
        public const int CommonError = -1;
        public const int InvalidUserPsw = -2147422207;
        public const int AccessDenied = -2147422206;
        public const int UserPswExpired = -2147422205;
        public const int InvalidAddress = -2147422204;
        /// <summary>
        /// Shared by every instance. It is created by InitContext and disposed and cleared by
        /// EndBrowseForBackup and by the finally block of BrowseChildrenForBackup's restore
        /// counterpart. The action registered with InitDisposeStaticObject also clears it.
        /// </summary>
        private static IContext _context;

        /// <summary>
        /// Guards only the creation of _context inside InitContext; disposal elsewhere does not
        /// take this lock.
        /// </summary>
        private static LockObject _lockForContext = new LockObject();

        /// <summary>
        /// Double-checked creation. The outer null test skips the lock once a context exists. The
        /// inner test stops a second thread that also saw null from creating another context after
        /// the first one finished. The registered action sets the field back to null when
        /// InitDisposeStaticObject.DisposeObject runs, so the next InitContext builds a fresh
        /// context.
        /// </summary>
        private static void InitContext()
        {
            if (null == _context)
            {
                lock (_lockForContext)
                {
                    if (null == _context)
                    {
                        _context = ContextProtectUtil.Protect();
                        // The temp folder root is set to the Disk plan type once, together with
                        // creating the context, so browsing code that uses temp folders finds a
                        // root already chosen.
                        TempFolderObj.SetRootTempFolderName(PlanType.Disk);
                        InitDisposeStaticObject.RegisterDisposeObjectAction(() => { _context = null; });
                    }
                }
            }
        }

        /// <summary>
        /// The cursor is reset first, so every item is logged even if the collection was already
        /// read. It then reads exactly GetCount items with GetNext and does not reset the cursor
        /// afterwards.
        /// </summary>
        private void LogISharePointObjectCollection(ISharePointObjectCollection iSharePointObjectCollection)
        {
            iSharePointObjectCollection.ResetPosition();
            int count = iSharePointObjectCollection.GetCount();
            for (int i = 0; i < count; i++)
            {
                SharePointObject spObject = iSharePointObjectCollection.GetNext();
                string message = string.Format("ParentSiteUrl:{0},Url:{1},Title:{2},Type:{3}", spObject.ParentSiteUrl, spObject.Url, spObject.Title, spObject.Type);
                LogFactory.LogInstance.WriteInfo(message);
            }
        }

        /// <summary>
        /// Checks run in a fixed order and the first match wins. An exception that would satisfy
        /// both the credential check and the access check therefore yields InvalidUserPsw. Only the
        /// fallback branch logs the message and stack trace. The log text names
        /// BeginBrowseForBackup even when BrowseChildrenForBackup or the restore browser calls it.
        /// </summary>
        private int AnalysisException(Exception ex, string rootSiteUrl, string userName)
        {
            if (ExceptionHandler.IsInvalidUsernameOrPassword(ex))
            {
                LogFactory.LogInstance.WriteInfo(string.Format("BeginBrowseForBackup return user or psw wrong {2}. SiteUrl: {0}. UserName: {1}", rootSiteUrl, userName, InvalidUserPsw));
                return InvalidUserPsw;
            }
            if (ExceptionHandler.IsLogonPasswordExpired(ex))
            {
                LogFactory.LogInstance.WriteInfo(string.Format("BeginBrowseForBackup return credential expired error {2}. SiteUrl: {0}. UserName: {1}", rootSiteUrl, userName, UserPswExpired));
                return UserPswExpired;
            }
            if (ExceptionHandler.IsInvalidAddress(ex))
            {
                LogFactory.LogInstance.WriteInfo(string.Format("BeginBrowseForBackup return invalid address {2}. SiteUrl: {0}. UserName: {1}", rootSiteUrl,userName, InvalidAddress));
                return InvalidAddress;
            }
            if (ExceptionHandler.IsAccessDenied(ex))
            {
                LogFactory.LogInstance.WriteInfo(string.Format("BeginBrowseForBackup return access error {2}. SiteUrl: {0}. UserName: {1}", rootSiteUrl, userName, AccessDenied));
                return AccessDenied;
            }
            LogFactory.LogInstance.WriteInfo(string.Format("BeginBrowseForBackup return other error {2}. SiteUrl: {0}. UserName: {1}. Details: {3}. Stack:{4}.", rootSiteUrl, userName, CommonError, ex.Message, ex.StackTrace));
            return CommonError;
        }

        /// <summary>
        /// Set-up order matters. DisposeObject clears static state from any earlier session,
        /// including _context through its registered action, before InitContext creates a new one.
        /// Progress is bound to the calling thread's managed id. On failure the method returns a
        /// mapped code and rootObject stays an empty SharePointObject. On success it returns 0 with
        /// the root web filled in.
        /// </summary>
        public int BeginBrowseForBackup(string rootSiteUrl, string userName, string password, out SharePointObject rootObject)
        {
            ThreadData.LogFileNameSuffix = "SP365_BackupBrowser";
            InitDisposeStaticObject.DisposeObject();
            InitContext();
            LoadQueryExpression.InitProperties();
            ProgressManager.InitProgressManager(ProgressAction, System.Threading.Thread.CurrentThread.ManagedThreadId);

            try
            {
                // The caller may pass either a plain URL or a serialized TypeAndPID. If
                // deserialization succeeds, its RootUrl replaces the argument. Any exception means
                // a plain URL was given, and it is kept unchanged.
                var typeAndPID = TypeAndPID.Deserialize_One(rootSiteUrl);
                LogFactory.LogInstance.WriteInfo(string.Format("Try deserialize rootSiteUrl success, so the rootSiteUrl should be {0}", typeAndPID.RootUrl));
                rootSiteUrl = typeAndPID.RootUrl;
            }
            catch(Exception ex)
            {
                LogFactory.LogInstance.WriteInfo(string.Format("Try deserialize rootSiteUrl failed, it should not TypeAndPID type {0}", rootSiteUrl));
            }
            
            // The pool is keyed by this root URL. GetInstance(rootSiteUrl) below and
            // BrowseChildrenForBackup both look it up by that key, and BrowseChildrenForBackup
            // finds it through the RootUrl stored in each node.
            SharePointContextPool.NewSharePointPool(rootSiteUrl, userName, password);
            rootObject = new SharePointObject();

            Microsoft.SharePoint.Client.Web root = null;
            try
            {
                LogFactory.LogInstance.WriteInfo(string.Format("BeginBrowseForBackup begin, SiteUrl: {0}. UserName: {1}", rootSiteUrl, userName));
                // The lambda loads the web in one round trip and stores it in the captured root
                // variable. Any exception from loading or executing the query lands in the catch
                // and is turned into a result code.
                SharePointContextPool.GetInstance(rootSiteUrl).ExecuteQuery(rootSiteUrl, context =>
                {
                    context.Load(context.Web);
                    context.ExecuteQuery();
                    root = context.Web;
                }, "Load web [{0}] for tree", rootSiteUrl);
            }
            catch (Exception ex)
            {
                LogFactory.LogInstance.WriteInfo(string.Format("BeginBrowseForBackup exception with error code: {0}.", ex.HResult));
                return AnalysisException(ex, rootSiteUrl, userName);
            }
            
            LogFactory.LogInstance.WriteInfo(string.Format("BeginBrowseForBackup complete, SiteUrl: {0}. UserName: {1}", rootSiteUrl, userName));

            // rootSiteUrl is stored as the root key next to the web's Id and server URL, so every
            // descendant built from this node can reach the same pool entry. The parent chain is
            // empty because this is the top of the tree.
            rootObject.SetUrl(new UrlAndGuid(SPItemType.Web, rootSiteUrl, root.Id, root.Url));
            rootObject.SetParentSiteUrl(new List<Guid>(0));
            rootObject.Title = root.Title;
            rootObject.Type = DisplayItemTypeEx.GetTypeString(DisplayItemType.RootSite);
            string message = string.Format("BeginBrowseForBackup end, ParentSiteUrl:{0},Url:{1},Title:{2},Type:{3}", rootObject.ParentSiteUrl, rootObject.Url, rootObject.Title, rootObject.Type);
            LogFactory.LogInstance.WriteInfo(message);
            return 0;
        }

        /// <summary>
        /// Only Web nodes produce children here. A path that decodes to any other type returns 0
        /// with an empty collection. UrlAndGuid.Deserialize sits outside the try, so a path that
        /// fails to decode throws instead of returning a code. Each child inherits
        /// parentSPObject.RootUrl, which keeps later calls on the same connection pool.
        /// </summary>
        public int BrowseChildrenForBackup(string spObjectPath, out ISharePointObjectCollection allChildren)
        {
            LogFactory.LogInstance.WriteInfo(string.Format("BrowseChildrenForBackup begin, spObjectPath:[{0}]", spObjectPath));
            ProgressManager.InitProgressManager(ProgressAction, System.Threading.Thread.CurrentThread.ManagedThreadId);
            LoadQueryExpression.InitProperties();
            allChildren = new SharePointObjectCollection();
            var parentSPObject = UrlAndGuid.Deserialize(spObjectPath);
            try
            {
                if (parentSPObject.Type == SPItemType.Web)
                {
                    Microsoft.SharePoint.Client.Web root = null;
                    SharePointContextPool.GetInstance(parentSPObject.RootUrl).ExecuteQuery(parentSPObject.CurrentUrl, context =>
                    {
                        context.Load(context.Web.Webs);
                        // RootFolder is requested explicitly because its Name becomes the list's
                        // URL part below. In the SharePoint client object model, reading a
                        // property that was not loaded throws instead of returning a default.
                        context.Load(context.Web.Lists, lists => lists.IncludeWithDefaultProperties(l => l.RootFolder));
                        context.ExecuteQuery();
                        root = context.Web;
                    }, "Load web [{0}] for tree", parentSPObject.CurrentUrl);

                    // Sub-sites are added before lists, so in the returned collection every
                    // SubSite entry comes ahead of every DocLib or Folder entry.
                    foreach (var subWeb in root.Webs)
                    {
                        var subObject = new SharePointObject();
                        subObject.SetUrl(new UrlAndGuid(SPItemType.Web, parentSPObject.RootUrl, subWeb.Id, subWeb.Url));
                        subObject.Title = subWeb.Title;
                        subObject.Type = DisplayItemTypeEx.GetTypeString(DisplayItemType.SubSite);
                        allChildren.AddItem(subObject);
                    }

                    foreach (var list in root.Lists)
                    {
                        // Hidden lists and lists whose template ListExtension does not support are
                        // skipped. Supported document templates show as DocLib and all other
                        // supported templates show as Folder.
                        if (ListExtension.IsSupport(list.BaseTemplate) && !list.Hidden)
                        {
                            var subObject = new SharePointObject();
                            subObject.SetUrl(new UrlAndGuid(SPItemType.List, parentSPObject.RootUrl, list.Id, list.RootFolder.Name));
                            subObject.Title = list.Title;
                            if (ListExtension.IsDocument(list.BaseTemplate))
                            {
                                subObject.Type = DisplayItemTypeEx.GetTypeString(DisplayItemType.DocLib);
                            }
                            else
                            {
                                subObject.Type = DisplayItemTypeEx.GetTypeString(DisplayItemType.Folder);
                            }

                            allChildren.AddItem(subObject);
                        }
                    }
                }

                LogISharePointObjectCollection(allChildren);
                LogFactory.LogInstance.WriteInfo(string.Format("BrowseChildrenForBackup end, spObjectPath:{0}", spObjectPath));
                return 0;
            }
            catch (Exception ex)
            {
                // No user name is known at this point, so an empty one is logged. The decoded
                // current URL stands in for the site URL in the message.
                return AnalysisException(ex, parentSPObject.CurrentUrl, "");
            }
        }

        /// <summary>
        /// Disposes the shared context directly, so it expects a prior BeginBrowseForBackup or
        /// another InitContext call. DisposeObject then runs every registered static-dispose
        /// action, which also clears _context through InitContext's callback.
        /// </summary>
        public int EndBrowseForBackup(string rootSiteUrl)
        {
            LogFactory.LogInstance.WriteInfo(string.Format("EndBrowseForBackup, rootSiteUrl:{0}", rootSiteUrl));
            _context.Dispose();
            _context = null;
            Pellara.Office365.Exchange.InitDisposeStaticObject.DisposeObject();
            return 0;
        }

        /// <summary>
        /// Passes the node's ancestor chain plus the node's own key to TypeAndPID.GetParentWebInfo,
        /// which selects the web the node belongs to.
        /// </summary>
        public TypeAndPID GetWebPId_RB(SharePointObject parentObject)
        {
            List<TypeAndPID> parentUrlList = parentObject.GetParentSiteUrl_RB();
            TypeAndPID currentUrl = parentObject.GetUrl_RB();
            return TypeAndPID.GetParentWebInfo(parentUrlList, currentUrl);
        }

        /// <summary>
        /// Same inputs as GetWebPId_RB, but it selects the enclosing list. Folder and item browsing
        /// use it to recover the list id and PID from the chain.
        /// </summary>
        public TypeAndPID GetListPID_RB(SharePointObject parentObject)
        {
            List<TypeAndPID> parentUrlList = parentObject.GetParentSiteUrl_RB();
            TypeAndPID currentUrl = parentObject.GetUrl_RB();
            return TypeAndPID.GetParentListInfo(parentUrlList, currentUrl);
        }

        /// <summary>
        /// Converts catalog records into browse nodes, choosing a branch by the runtime type of T.
        /// Each child's parent chain is the parent's chain plus the parent's own key. For example,
        /// a list under a sub-site under the root gets [root, sub-site]. That chain is what
        /// GetListPID_RB and GetWebPId_RB later walk. listBaseTemplate only affects list items.
        /// </summary>
        private void BuildBrowseItem<T>(T arcObjs, SharePointObject parentObject, ISharePointObjectCollection resault, int listBaseTemplate = 0)
        {
            // 只会进第一个判定，想要构造根节点时，调用一下
            if (arcObjs is ArcWeb)
            {
                ArcWeb arcWeb = arcObjs as ArcWeb;
                SharePointObject child = new SharePointObject();
                child.Title = arcWeb.Title;
                child.Type = DisplayItemTypeEx.GetTypeString(DisplayItemType.RootSite);
                // The root node is the only one that keeps a URL in its key. Its list id is
                // Guid.Empty because a web has no list, and its parent chain is empty.
                TypeAndPID typeAndPID = new TypeAndPID(SPItemType.Web, Guid.Empty, arcWeb.PID, arcWeb.Url);
                child.SetUrl_RB(typeAndPID);
                child.SetParentSiteUrl_RB(new List<TypeAndPID>(0));
                resault.AddItem(child);
            }

            if (arcObjs is IEnumerable<ArcWeb>)
            {
                foreach (var arcWeb in arcObjs as IEnumerable<ArcWeb>)
                {
                    var child = new SharePointObject();
                    child.Title = arcWeb.Title;
                    child.Type = DisplayItemTypeEx.GetTypeString(DisplayItemType.SubSite);
                    // Sub-webs are identified by PID alone with an empty URL, because restore
                    // browsing looks them up in the catalog by PID.
                    TypeAndPID typeAndPID = new TypeAndPID(SPItemType.Web, Guid.Empty, arcWeb.PID, "");
                    child.SetUrl_RB(typeAndPID);
                    var parentUrlList = new List<TypeAndPID>();
                    parentUrlList.AddRange(parentObject.GetParentSiteUrl_RB());
                    parentUrlList.Add(parentObject.GetUrl_RB());
                    child.SetParentSiteUrl_RB(parentUrlList);
                    resault.AddItem(child);
                }
            }
            else if (arcObjs is IEnumerable<ArcList>)
            {
                foreach (var arcList in arcObjs as IEnumerable<ArcList>)
                {
                    var child = new SharePointObject();
                    child.Title = arcList.Title;
                    if (ListExtension.IsDocument(arcList.BaseTemplate))
                    {
                        child.Type = DisplayItemTypeEx.GetTypeString(DisplayItemType.DocLib);
                    }
                    else
                    {
                        child.Type = DisplayItemTypeEx.GetTypeString(DisplayItemType.Folder);
                    }
                    // Lists carry their own Id in the key. Item nodes beneath them take the list
                    // id from here through GetListPID_RB.
                    TypeAndPID typeAndPID = new TypeAndPID(SPItemType.List, arcList.Id, arcList.PID, "");
                    child.SetUrl_RB(typeAndPID);
                    var parentUrlList = new List<TypeAndPID>();
                    parentUrlList.AddRange(parentObject.GetParentSiteUrl_RB());
                    parentUrlList.Add(parentObject.GetUrl_RB());
                    child.SetParentSiteUrl_RB(parentUrlList);
                    resault.AddItem(child);
                }
            }
            else if (arcObjs is IEnumerable<ArcListItem>)
            {
                foreach (var arcListItem in arcObjs as IEnumerable<ArcListItem>)
                {
                    var child = new SharePointObject();
                    SPItemType childType = SPItemType.ListItem;
                    child.Title = arcListItem.DisplayName;
                    // In document libraries the file name replaces the display name as the title.
                    // When the caller passes no template, the default of 0 is what
                    // ListExtension.IsDocument receives.
                    if (ListExtension.IsDocument(listBaseTemplate))
                    {
                        child.Title = arcListItem.FileName;
                    }
                    // The catalog stores the client object model's FileSystemObjectType as an int.
                    // Folders become Folder nodes, which BrowseChildrenForRestore can expand.
                    // Files become File nodes, and anything else stays a ListItem shown as Other.
                    if (arcListItem.FileSystemObjectType == (int)FileSystemObjectType.Folder)
                    {
                        child.Type = DisplayItemTypeEx.GetTypeString(DisplayItemType.Folder);
                        childType = SPItemType.Folder;
                    }
                    else if (arcListItem.FileSystemObjectType == (int)FileSystemObjectType.File)
                    {
                        child.Type = DisplayItemTypeEx.GetTypeString(DisplayItemType.Other);
                        childType = SPItemType.File;
                    }
                    else
                    {
                        child.Type = DisplayItemTypeEx.GetTypeString(DisplayItemType.Other);
                    }
                    // The list id comes from the nearest list in the parent chain, so items inside
                    // nested folders still point at their owning list.
                    TypeAndPID listPID = GetListPID_RB(parentObject);
                    TypeAndPID typeAndPID = new TypeAndPID(childType, listPID.ListId, arcListItem.PID, "");
                    child.SetUrl_RB(typeAndPID);
                    var parentUrlList = new List<TypeAndPID>();
                    parentUrlList.AddRange(parentObject.GetParentSiteUrl_RB());
                    parentUrlList.Add(parentObject.GetUrl_RB());
                    child.SetParentSiteUrl_RB(parentUrlList);
                    resault.AddItem(child);
                }
            }
        }

        /// <summary>
        /// The catalog for localSession is upgraded before any query. An upgrade failure is logged
        /// and rethrown out of this method instead of being turned into a code. Each call creates
        /// the shared context and disposes it in finally, so it does not depend on the backup
        /// browse sequence.
        /// </summary>
        public int BrowseChildrenForRestore(string localSession, SharePointObject parentObject, out ISharePointObjectCollection resault)
        {
            int ret = 0;
            ThreadData.LogFileNameSuffix = "SP365_RestoreBrowser";
            InitContext();
            LoadQueryExpression.InitProperties();
            var db = new ISharePointDbAccessForRestore(localSession);
            resault = new SharePointObjectCollection();
            try
            {
                ContextForUpgrade.Upgrade(localSession, true);
            }
            catch (System.Exception ex)
            {
                LogFactory.LogInstance.WriteException(LogLevel.ERROR, ex.Message, ex);
                throw;
            }
            try
            {
                LogFactory.LogInstance.WriteInfo(string.Format("BrowseChildrenForRestore begin, ParentSiteUrl:{0},Url:{1},Title:{2},Type:{3}", parentObject.ParentSiteUrl, parentObject.Url, parentObject.Title, parentObject.Type));
                // A null Url is the request for the top level and returns the single root-site
                // node. Otherwise the node's type picks the query. A web yields sub-webs followed
                // by lists. Lists and folders yield items, along with the list template that
                // BuildBrowseItem uses for titles. Any other type returns an empty collection with
                // 0.
                if (parentObject.Url == null)
                {
                    ArcWeb rootWeb = db.GetRootWebForBrowser();
                    BuildBrowseItem(rootWeb, parentObject, resault);
                }
                else
                {
                    TypeAndPID currentUrl = parentObject.GetUrl_RB();
                    if (currentUrl.Type == SPItemType.Web)
                    {
                        var arcWebs = db.GetWebs(currentUrl.Pid);
                        BuildBrowseItem(arcWebs, parentObject, resault);

                        var arcLists = db.GetLists(currentUrl.Pid);
                        BuildBrowseItem(arcLists, parentObject, resault);
                    }
                    else if (currentUrl.Type == SPItemType.List)
                    {
                        int typeListItems = 0;
                        TypeAndPID webPID = GetWebPId_RB(parentObject);
                        var arcListItems = db.GetDirectChildItemsForList(currentUrl.Pid, out typeListItems);
                        BuildBrowseItem(arcListItems, parentObject, resault, typeListItems);
                    }
                    else if (currentUrl.Type == SPItemType.Folder)
                    {
                        int typeListItems = 0;
                        TypeAndPID listPID = GetListPID_RB(parentObject);
                        // A folder's items are queried with both the folder PID and the owning
                        // list's PID, found by walking the parent chain.
                        var arcListItems = db.GetItemsForFolder(currentUrl.Pid, listPID.Pid, out typeListItems);
                        BuildBrowseItem(arcListItems, parentObject, resault, typeListItems);
                    }
                }
                LogISharePointObjectCollection(resault);

                LogFactory.LogInstance.WriteInfo(string.Format("BrowseChildrenForRestore end, ParentSiteUrl:{0},Url:{1},Title:{2},Type:{3}", parentObject.ParentSiteUrl, parentObject.Url, parentObject.Title, parentObject.Type));
                return ret;
            }
            catch (Exception ex)
            {
                // Exceptions from catalog queries are mapped with empty site and user values. With
                // no SharePoint call involved, they usually end up as CommonError.
                return AnalysisException(ex, "", "");
            }
            finally
            {
                // Runs on success and on a mapped failure alike, leaving _context null, so the
                // next call's InitContext creates a fresh one.
                _context.Dispose();
                _context = null;
            }
        }

        /// <summary>
        /// The Run and browse methods register this with ProgressManager, together with the current
        /// thread id, and it forwards each topic, key and value unchanged to the observers on
        /// EventSink.
        /// </summary>
        public void ProgressAction(ProgressParam param)
        {
            EventSink.notifyObserver(param.m_topic, param.m_key, param.m_value);
        }

        /// <summary>
        /// Rate is bytes converted to megabytes and divided by elapsed minutes. For example,
        /// 1,048,576,000 bytes in 10 minutes gives 1000 MB / 10 = 100.00 MB/Min. With zero elapsed
        /// minutes the double division yields Infinity or NaN instead of throwing. Any exception
        /// here is swallowed, so summary logging never changes the job result.
        /// </summary>
        private void BackupSummary(TimeSpan timeSpan, double dataSizeInBytes)
        {
            try
            {
                LogFactory.LogInstance.WriteInfo(string.Format("End Backup, take time: Hours:{0},Minutes:{1},Seconds:{2} ", timeSpan.TotalHours.ToString("f2"), timeSpan.TotalMinutes.ToString("f2"), timeSpan.TotalSeconds.ToString("f2")));
                LogFactory.LogInstance.WriteInfo(string.Format("Total transfer file data size: {0} Bytes", dataSizeInBytes.ToString()));

                double backupRate = dataSizeInBytes / 1024 / 1024 / timeSpan.TotalMinutes;
                LogFactory.LogInstance.WriteInfo(string.Format("Backup Rate: {0}MB/Min", backupRate.ToString("f2")));
            }
            catch (System.Exception ex)
            {
                
            }
        }

        /// <summary>
        /// Backs up into a temp catalog and always copies it back to localDestFolder in finally,
        /// even after a failure or cancellation. An upgrade failure happens before that try, so it
        /// propagates out of the method. Returns 0 or -1, and a failure while copying the catalog
        /// back overrides an earlier 0.
        /// </summary>
        public int RunBackup(string rootSiteUrl, string userName, string password, bool isFull, string localDestFolder, ISharePointObjectCollection backupItems)
        {
            ThreadData.LogFileNameSuffix = String.Format("SP365_Backup_{0}", ThreadData.JobId);
            int ret = 0;
            using (var context = ContextProtectUtil.Protect())
            {
                try
                {
                    ContextForUpgrade.Upgrade(localDestFolder, true);
                }
                catch (System.Exception ex)
                {
                    LogFactory.LogInstance.WriteException(LogLevel.ERROR, ex.Message, ex);
                    throw;
                }
                TempFolderObj.SetRootTempFolderName(PlanType.Disk);
                TempFolderObj.TempFolderForBackupObj backupFolder = TempFolderObj.NewBackupTempFolderObj();

                try
                {
                    Stopwatch sw = new Stopwatch();
                    sw.Start();

                    LoadQueryExpression.InitProperties();
                    ProgressManager.InitProgressManager(ProgressAction, System.Threading.Thread.CurrentThread.ManagedThreadId);
                    CloudConfig.LogConfigToLogFile(JobType.Backup);

                    if (isFull)
                    {
                        LogFactory.LogInstance.WriteInfo("Start Full Backup");
                        // A full backup opens the database pool on the temp catalog folder as it
                        // stands, without copying the previous catalog into it.
                        SharePointDbContextPool.InitPool(backupFolder.GetCurrentCatalogTempFolder());

                        SharePointContextPool.NewSharePointPool(rootSiteUrl, userName, password);
                        // isFull=true asks the factory for a full backup, and the result is used
                        // as a BackupForChange. The selected items are the caller's collection
                        // converted by Convert.
                        BackupForChange fullbackup = BackupFactory.GetInstance(localDestFolder, userName, password, rootSiteUrl, true) as BackupForChange;
                        fullbackup.SelectedItems = Convert(backupItems);

                        fullbackup.Backup();
                        // Only an explicit Failed result turns a full backup into -1; every other
                        // result keeps 0.
                        if (fullbackup.GetBackupResult() == BackupResult.Failed)
                        {
                            ret = -1;
                        }
                    }
                    else
                    {
                        LogFactory.LogInstance.WriteInfo("Start Incremental Backup");
                        string bakCatalogTempFolder = backupFolder.GetCurrentCatalogTempFolder();
                        
                        // The last catalog must be copied in before InitPool, so the pool opens
                        // the previous catalog and the incremental backup can work from it.
                        backupFolder.CopyLastCatalogToTempFolder(localDestFolder);

                        SharePointDbContextPool.InitPool(bakCatalogTempFolder);

                        SharePointContextPool.NewSharePointPool(rootSiteUrl, userName, password);
                        BackupForChange incrementalBackup = BackupFactory.GetInstance(localDestFolder, userName, password, rootSiteUrl, false) as BackupForChange;
                        incrementalBackup.SelectedItems = Convert(backupItems);

                        incrementalBackup.Backup();
                        // an incremental run with no changed list backs up none, and only failed lists fail it
                        if (FullBackupWorkFlow.m_BackupListFailedCount > 0 && incrementalBackup.GetBackupResult() == BackupResult.Failed)
                        {
                            ret = -1;
                        }
                    }

                    sw.Stop();
                    // Runs only when the backup did not throw. The size is the total file data
                    // ProgressManager counted during the run.
                    BackupSummary(sw.Elapsed, ProgressManager.GetTotalFileTransferDataSize());
                }
                catch (System.Exception ex)
                {
                    // If the exception handler recorded a reason for ending the job, that reason
                    // is reported before the result is chosen. Cancellation returns 0, and every
                    // other exception returns -1.
                    ExistReason existReason = default(ExistReason);
                    if (ExceptionHandlerFactory.Instance.GetExistReason(ref existReason))
                    {
                        ProgressManager.Instance.LogJobFailedWithExistReason(existReason);
                    }
                    if (ex is OperationCanceledException)
                    {
                        LogFactory.LogInstance.WriteException(LogLevel.INFO, "RunBackup job canceled!!!", ex);
                        ret = 0;
                    }
                    else
                    {
                        LogFactory.LogInstance.WriteException(LogLevel.INFO, "RunBackup exception and failed", ex);
                        ret = -1;
                    }
                }
                finally
                {
                    try
                    {
                        // Copies the temp catalog back into the destination and reports its size,
                        // then writes the current database version next to it as Version.log.
                        // Because this runs in finally, it also happens after cancellation. Any
                        // exception here sets -1.
                        long totalsize = backupFolder.CopyTempToCurrentCatalog(localDestFolder, true, true);
                        LogFactory.LogInstance.WriteInfo(String.Format("Copy catalog successfully, the size {0}.",totalsize));
                        ProgressManager.Instance.CatalogCopySuccess(totalsize);
                        DbVersion.WriteNewestDbVersionToFile(IOEx.PathCombine(localDestFolder,"Version.log"));
                    }
                    catch (Office365ExistException ex)
                    {
                        ProgressManager.Instance.LogJobFailedWithExistReason(ex.ExistReason);
                        ret = -1;
                    }
                    catch (Office365Exception ex)
                    {
                        // An Office365Exception wrapping an Office365ExistException reports the
                        // inner exit reason. Other Office365Exceptions are only logged. Both set
                        // -1.
                        if (ex.InnerException != null && ex.InnerException is Office365ExistException)
                        {
                            ProgressManager.Instance.LogJobFailedWithExistReason(((Office365ExistException)ex.InnerException).ExistReason);
                            ret = -1;
                        }
                        else
                        {
                            LogFactory.LogInstance.WriteException(LogLevel.INFO, "RunBackup exception and failed", ex);
                            ret = -1;
                        }
                    }
                    catch (Exception ex)
                    {
                        LogFactory.LogInstance.WriteException(LogLevel.INFO, "RunBackup exception and failed", ex);
                        ret = -1;
                    }
                }

            }

            return ret;
        }

        /// <summary>
        /// The upgrade's rethrow is caught by the outer catch, so every failure, including upgrade,
        /// ends as -1, and cancellation ends as 0. The workflow reads the catalog at localSession
        /// and writes to localDestFolder using options parsed from the restoreOptions string.
        /// </summary>
        public int RunRestoreToDisk(string localSession, string localDestFolder, string restoreOptions, ISharePointObjectCollection restoreItems)
        {
            int ret = 0;
            ThreadData.LogFileNameSuffix = string.Format("SP365_Restore_{0}", ThreadData.JobId);
            try
            {
                using (var context = ContextProtectUtil.Protect())
                {
                    try
                    {
                        ContextForUpgrade.Upgrade(localSession, true);
                    }
                    catch (System.Exception ex)
                    {
                        LogFactory.LogInstance.WriteException(LogLevel.ERROR, ex.Message, ex);
                        throw;
                    }
          
                    TempFolderObj.SetRootTempFolderName(PlanType.Disk);
                    CloudConfig.LogConfigToLogFile(JobType.Restore);
                    // Logging resets the item cursor before and after reading, and
                    // ConvertForRestore resets it again, so the converted list always starts from
                    // the first item.
                    LogRestoreToDisk(localSession, localDestFolder, restoreOptions, restoreItems);
                    ProgressManager.InitProgressManager(ProgressAction, System.Threading.Thread.CurrentThread.ManagedThreadId);
                    var tempRestoreItems = ConvertForRestore(restoreItems);
                    var restoreOption = RestoreOption.GetFromString(restoreOptions);

                    var restoreWorkFlow = new RestoreToDiskWorkFlow(localSession, localDestFolder, restoreOption, tempRestoreItems);
                    restoreWorkFlow.Restore();
                    // A restore that finishes but reports a file copy error still returns -1.
                    if (restoreWorkFlow.isHasErrorWhenCopyFile)
                    {
                        ret = -1;
                    }
                }
            }
            catch (System.Exception ex)
            {
                if (ex is OperationCanceledException)
                {
                    LogFactory.LogInstance.WriteException(LogLevel.INFO, "RunRestoreToDisk job canceled!!!", ex);
                    ret = 0;
                }
                else
                {
                    LogFactory.LogInstance.WriteException(LogLevel.INFO, "RunRestoreToDisk exception and failed", ex);
                    ret = -1;
                }
            }

            return ret;
        }

        /// <summary>
        /// Same error handling as RunRestoreToDisk: upgrade failures and other exceptions return
        /// -1, cancellation returns 0. The per-thread SharePoint pool is created from the
        /// credentials alone, and the workflow receives the user, password, session, parsed options
        /// and converted items.
        /// </summary>
        public int RunRestoreToOriginal(string rootSiteUrl, string userName, string password, string localSession, string restoreOptions, ISharePointObjectCollection restoreItems)
        {
            int ret = 0;
            ThreadData.LogFileNameSuffix = string.Format("SP365_Restore_{0}", ThreadData.JobId);
            try
            {
                using (var context = ContextProtectUtil.Protect())
                {
                    try
                    {
                        ContextForUpgrade.Upgrade(localSession, true);
                    }
                    catch (System.Exception ex)
                    {
                        LogFactory.LogInstance.WriteException(LogLevel.ERROR, ex.Message, ex);
                        throw;
                    }
                    TempFolderObj.SetRootTempFolderName(PlanType.Disk);
                    CloudConfig.LogConfigToLogFile(JobType.Restore);
                    LogRestoreToOriginal(rootSiteUrl, userName, password, localSession, restoreOptions, restoreItems);
                    LoadQueryExpression.InitProperties();
                    ProgressManager.InitProgressManager(ProgressAction, System.Threading.Thread.CurrentThread.ManagedThreadId);

                    SharePointContextPoolForThread.NewSharePointPool(userName, password);

                    var tempRestoreItems = ConvertForRestore(restoreItems);
                    var restoreWorkFlow = new RestoreWorkFlowEx(userName, password, localSession, RestoreOption.GetFromString(restoreOptions), tempRestoreItems);
                    restoreWorkFlow.Restore();
                    // The result is -1 when any list failed to restore, even if the workflow
                    // returned normally.
                    if (restoreWorkFlow.IsHasListRestoreFailed())
                    {
                         ret = -1;
                    }
                }
            }
            catch (System.Exception ex)
            {
                if (ex is OperationCanceledException)
                {
                    LogFactory.LogInstance.WriteException(LogLevel.INFO, "RunRestoreToOriginal job canceled!!!", ex);
                    ret = 0;
                }
                else
                {
                    LogFactory.LogInstance.WriteException(LogLevel.INFO, "RunRestoreToOriginal exception and failed", ex);
                    ret = -1;
                }
            }

            return ret;
        }

        #region convert interface

        /// <summary>
        /// A null collection yields an empty item list rather than throwing. Otherwise the cursor
        /// is reset and exactly GetCount items are read. Each item is written to the progress log
        /// and becomes a SelectedItem whose Id comes from GetUrl; the URL that GetUrl also returns
        /// is not used.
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
            SelectedItemCollection col = new SelectedItemCollection();
            backupItems.ResetPosition();
            col.Items = new List<SelectedItem>(count);
            for (int i = 0; i < count; i++)
            {
                SharePointObject item = backupItems.GetNext();
                LogFactory.LogInstance.WriteProg(item.Serialize());
                string url;
                SelectedItem sitem = new SelectedItem
                {
                    Id = item.GetUrl(out url),
                    ParentPath = item.GetParentSiteUrl(),
                    Type = item.Type,
                    Title = item.Title,
                };
                col.Items.Add(sitem);
            }

            return col;
        }

        /// <summary>
        /// Copies each item's stored Url and ParentSiteUrl strings unchanged, unlike Convert, which
        /// decodes them through GetUrl and GetParentSiteUrl. The cursor is reset first, and the
        /// list is sized to GetCount.
        /// </summary>
        private SelectedItemInUrlCollection ConvertForRestore(ISharePointObjectCollection backupItems)
        {
            SelectedItemInUrlCollection col = new SelectedItemInUrlCollection();
            int count = backupItems.GetCount();
            List<SelectItemForUrl> items = new List<SelectItemForUrl>(count);
            backupItems.ResetPosition();
            for (int i = 0; i < count; i++)
            {
                SharePointObject item = backupItems.GetNext();
                LogFactory.LogInstance.WriteProg(item.Serialize());
                items.Add(new SelectItemForUrl()
                {
                    Url = item.Url,
                    ParentPath = item.ParentSiteUrl,
                    Title = item.Title,
                    Type = item.Type,
                });
            }
            col.Items = items;

            return col;
        }

        /// <summary>
        /// Writes the restore-to-disk parameters and every selected item. The cursor is reset both
        /// before and after the loop, so the conversion that follows reads from the first item.
        /// </summary>
        private void LogRestoreToDisk(string localSession, string localDestFolder, string restoreOptions, ISharePointObjectCollection restoreItems)
        {
            LogFactory.LogInstance.WriteInfo(string.Format("Restore To Disk"));
            LogFactory.LogInstance.WriteInfo(string.Format("localSession:{0}", localSession));
            LogFactory.LogInstance.WriteInfo(string.Format("localDestFolder:{0}", localDestFolder));
            LogFactory.LogInstance.WriteInfo(string.Format("restoreOptions:{0}", restoreOptions));
            LogFactory.LogInstance.WriteInfo(string.Format("***Restore items:"));
            SharePointObject item = new SharePointObject();
            restoreItems.ResetPosition();
            for (int i = 0; i < restoreItems.GetCount(); i++)
            {
                item = restoreItems.GetNext();
                LogFactory.LogInstance.WriteInfo(string.Format("title:{0},type:{1},parentUrl:{2},url:{3}", item.Title, item.Type, item.ParentSiteUrl, item.Url));
            }
            restoreItems.ResetPosition();
            LogFactory.LogInstance.WriteInfo(string.Format("***"));
        }

        /// <summary>
        /// Logs the same item details as LogRestoreToDisk. Of the credentials, only userName is
        /// written; the password parameter is not logged.
        /// </summary>
        private void LogRestoreToOriginal(string rootSiteUrl, string userName, string password, string localSession, string restoreOptions, ISharePointObjectCollection restoreItems)
        {
            LogFactory.LogInstance.WriteInfo(string.Format("Restore To Original"));
            LogFactory.LogInstance.WriteInfo(string.Format("localSession:{0}", localSession));
            LogFactory.LogInstance.WriteInfo(string.Format("rootSiteUrl:{0}", rootSiteUrl));
            LogFactory.LogInstance.WriteInfo(string.Format("userName:{0}", userName));
            LogFactory.LogInstance.WriteInfo(string.Format("restoreOptions:{0}", restoreOptions));
            LogFactory.LogInstance.WriteInfo(string.Format("***Restore items:"));
            SharePointObject item = new SharePointObject();
            restoreItems.ResetPosition();
            for (int i = 0; i < restoreItems.GetCount(); i++)
            {
                item = restoreItems.GetNext();
                LogFactory.LogInstance.WriteInfo(string.Format("title:{0},type:{1},parentUrl:{2},url:{3}", item.Title, item.Type, item.ParentSiteUrl, item.Url));
            }
            restoreItems.ResetPosition();
            LogFactory.LogInstance.WriteInfo(string.Format("***"));
        }
        #endregion

        /// <summary>
        /// Stores the job id as a string in ThreadData. RunBackup and both restore methods build
        /// their log file suffix from it, so it needs to be set before they run. The method always
        /// returns 0.
        /// </summary>
        public int SetJobInfo(int jobId, int jobType)
        {
            ThreadData.JobId = jobId.ToString();
            return 0;
        }

        /// <summary>
        /// Observers are stored per topic on EventSink, and ProgressAction notifies them by the
        /// topic carried in each progress parameter.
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
