/*
 * Builds an in-memory tree of a SharePoint Online site's webs and lists. It reuses the
 * breadth-first backup flow with the backup parts turned off: no select types and no list items.
 * While the base flow walks, the root web creates SharePointTree in DoForWebAfterLoad, and other
 * webs and lists are added at LoadedLevel + 1. DoBackup runs the walk, waits on the task manager,
 * then marks the tree complete. Other threads can read the partial tree through GetChildren,
 * GetNode and GetParents, which all lock on the tree object.
 */
using EvroZa.Model;
using EvroZa.Network;
using EvroZa.Util;
using EvroZa.Util.Tree;
using Microsoft.SharePoint.Client;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using ObjectModel = EvroZa.Model;
using Pellara.Office365.Util;
using Pellara.Office365.Exchange.Util.Setting;
using Pellara.Office365.Log;
using Pellara.Office365.Exchange.Util;
using EvroZa.Utils;

namespace EvroZa
{
    /// <summary>
    /// SharePoint Online 广度遍历
    /// </summary>
    public class CreateBackupTreeWorkFlow : BackupFlowBreadth
    {
        public CreateBackupTreeWorkFlow(string rootUrl, string userName, string password)
            : base(userName, password)
        {
            ArcWebService = NetworkServiceFactory.NewWebServiceForTree(rootUrl);
            // Worker count comes from configuration; DoBackup waits on this manager and disposes
            // it in its finally block.
            TaskManager = TaskManagerFactory.NewEnumSiteTreeTaskManager(CloudConfig.Instance.SharepointEnumSiteForTreeThreadCount, null);
        }

        /// <summary>
        /// Null until the root web is loaded, and a lock on a null reference throws, so the readers
        /// and the non-root adds depend on the root web arriving first.
        /// </summary>
        public SharePointTree SharePointTree { get; set; }

        #region Public methods

        public IEnumerable<ObjectModel.IClientObject> GetParents(ObjectModel.IClientObject obj)
        {
            lock (SharePointTree)
            {
                return SharePointTree.GetParents(obj, false).Select(m => m.Data).ToList();
            }
        }

        public TreeNode<ObjectModel.IClientObject, Guid> GetNode(Guid guid)
        {
            lock (SharePointTree)
            {
                return SharePointTree.GetNode(guid);
            }
        }

        public IEnumerable<ObjectModel.IClientObject> GetChildren(Guid parentGuid)
        {
            lock (SharePointTree)
            {
                // Guid.Empty asks for the top of the tree: a one-item list holding the root web.
                if (parentGuid == Guid.Empty)
                {
                    if (SharePointTree.Root != null && SharePointTree.Root.Data != null)
                    {
                        return new List<ObjectModel.IClientObject>(1) { SharePointTree.Root.Data };
                    }
                    else
                    {
                        // Null tells the caller the data is not loaded yet, while an empty list
                        // means no children; once any level is loaded, a missing root is treated
                        // as an internal error.
                        if (LoadedLevel > 0)
                            throw new System.InvalidProgramException("Code Error.");

                        return null;
                    }
                }

                var node = SharePointTree.GetNode(parentGuid);
                if (node == null)
                {
                    // An unknown Guid is only an error once loading has finished; before that, the
                    // node may simply not have been added yet.
                    if (_isLoadTreeCompleted)
                        throw new System.NullReferenceException(string.Format("Guid:{0} is not in the tree.", parentGuid));

                    return null;
                }
                // Lists are leaves because list items are never loaded by this flow.
                var list = node.Data as IArcList;
                if (list != null)
                    return new List<IArcList>(0);

                // Children of a node sit at Level + 1, so they are complete only once that level
                // is loaded; for example, a node at Level 1 returns its children when LoadedLevel
                // reaches 2 and null while it is still 1.
                if (node.Level + 1 <= LoadedLevel)
                {
                    return node.Childrens.Select(m => m.Data).ToList();
                }

                return null;
            }
        }
        #endregion

        protected override void DoForWebAfterLoad(IArcWeb web, bool isRootWeb, SelectType selectType)
        {
            base.DoForWebAfterLoad(web, isRootWeb, selectType);
            if (isRootWeb)
            {
                // The root web starts a new tree at level 0, and this must happen before any
                // non-root web or list is added.
                SharePointTree = new SharePointTree(new TreeNode<ObjectModel.IClientObject, Guid>
                {
                    Data = web,
                    Key = web.Id,
                    Level = 0
                });
            }
            else
            {
                lock (SharePointTree)
                {
                    SharePointTree.AddNode(web, this.LoadedLevel + 1);
                }
            }
        }

        protected override void DoForList(IArcWeb parentWeb, SelectType webSelectType, IArcList list, SelectType listSelectType)
        {
            //所有类型的list都有Id属性, 因此pass list转换为IClientObject
            lock (SharePointTree)
            {
                SharePointTree.AddNode(list, this.LoadedLevel + 1);
            }
        }

        public override void DoBackup(UriEx site)
        {
            try
            {
                base.DoBackup(site);
                TaskManager.Wait();

                LogFactory.LogInstance.WriteLog(LogLevel.INFO, "Tree finished");
                // Runs only after Wait returns, so the tree is flagged complete only when the
                // queued tasks are done; if an exception is thrown, it is never flagged.
                AfterEnumStart();
            }
            catch (Exception ex)
            {
                LogFactory.LogInstance.WriteLog(LogLevel.ERROR, ex.Message, "message:{0}, stack:{1}.", ex.Message, ex.StackTrace);
                throw;
            }
            finally
            {
                TaskManager.Dispose();
            }
        }

        protected void AfterEnumStart()
        {
            SharePointTree.UpdateComplete();
        }


        protected override EvroZa.Util.SelectType GetWebSelectType(IArcWeb web)
        {
            // Every web gets SelectType.None, since the tree is built without any selection.
            return SelectType.None;
        }

        protected override bool IsWebInvalidBySelectType(IArcWeb web, SelectType selectType)
        {
            // Webs that the support check rejects for this root URL and user are skipped.
            return !IArcWebExtension.IsSupport(web, _rootSiteUrl, UserName);
        }

        protected override SelectType GetListSelectType(IArcWeb parentWeb, SelectType parentWebSelectType, IArcList list)
        {
            return SelectType.None;
        }

        protected override bool IsListInvalidBySelectType(IArcWeb parentWeb, SelectType webSelectType, IArcList list, SelectType listSelectType)
        {
            // Lists whose base template is not supported are skipped.
            return !ListExtension.IsSupport(list.BaseTemplate);
        }

        protected override IEnumerable<IArcListItem> LoadListItems(IArcWeb parentWeb, IArcList parentList, UriEx siteUrl, SelectType parentListSelectType)
        {
            // Returning no items keeps the tree limited to webs and lists.
            return new List<IArcListItem>(0);
        }

        protected override bool IsWebInvalid(IArcWeb web)
        {
            // Keeps only webs whose Url starts with the root site URL; IndexOf with a string
            // argument is case-sensitive, so a match found later in the URL, or one that differs
            // only in case, marks the web invalid.
            if (web.Url.IndexOf(_rootSiteUrl) == 0)
            {
                return false;
            }
            return true;
        }
    }
}
