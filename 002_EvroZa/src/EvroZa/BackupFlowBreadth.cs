/*
 * Walks a site tree breadth-first. The overridden EnumSubWeb and EnumList do not descend: they
 * record each child's parent web and select type in _childToParent and enqueue the child. DoBackup
 * handles the root site directly, then drains the whole queue as one level, runs that level's
 * lists and webs as task batches, and lets those tasks enqueue the next level. The queue and the
 * parent map are shared with worker tasks and are only touched under the lock on _childToParent.
 * After each level, Notify raises EnumTreeLevelCompleted and advances LoadedLevel, which
 * IsCurrentLevelLoaded reads to report progress.
 */
using Pellara.Office365.Log;
using Pellara.Office365.Util;
using EvroZa.Model;
using EvroZa.Util;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.Taxonomy;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace EvroZa
{
    /// <summary>
    /// 备份流程的广度模式基类
    /// </summary>
    public abstract class BackupFlowBreadth : BackupWorkFlow
    {
        /// <summary>
        /// Context a queued child needs later: the web it was found under and that web's select
        /// type, so the child is processed with the same parent arguments it was reported with.
        /// </summary>
        private class ClientObjectWithSelectType
        {
            /// <summary>
            /// ClientObject对象
            /// </summary>
            public IClientObject ClientObject { get; set; }
            /// <summary>
            /// 选择类型
            /// </summary>
            public SelectType SelectType { get; set; }
        }

        /// <summary>
        /// 遍历树的所有级别全部完成
        /// </summary>
        protected bool _isLoadTreeCompleted { get; private set; } = false;

        /// <summary>
        /// 遍历树的某个级别完成的事件
        /// </summary>
        public event EventHandler<EventTreeLevelCompletedArgs> EnumTreeLevelCompleted;
        /// <summary>
        /// 已经加载的层级，当LoadedLevel == 1时，有1个级别加载完成了
        /// </summary>
        public int LoadedLevel { get; protected set; }

        /// <summary>
        /// 遍历所有的树节点的队列
        /// </summary>
        private Queue<IClientObject> ClientObjectsStack = new Queue<IClientObject>();
        /// <summary>
        /// Maps a child Id to its parent context. Add throws on a repeated Id, so each web or list
        /// can be enqueued only once per instance.
        /// </summary>
        private Dictionary<Guid, ClientObjectWithSelectType> _childToParent = new Dictionary<Guid, ClientObjectWithSelectType>();

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="userName"></param>
        /// <param name="password"></param>
        public BackupFlowBreadth(String userName, String password)
            : base(userName, password)
        {
            // -1 means no level is loaded yet, so IsCurrentLevelLoaded(0) stays false until the
            // first Notify.
            LoadedLevel = -1;
        }

        /// <summary>
        /// 判断某个树节点（级别）是否已经加载完成
        /// </summary>
        /// <param name="level"></param>
        /// <returns></returns>
        public bool IsCurrentLevelLoaded(int level)
        {
            // Levels up to LoadedLevel count as loaded. Once DoBackup has ended, every level
            // counts as loaded, even one that was never reached.
            return level <= LoadedLevel || _isLoadTreeCompleted;
        }

        /// <summary>
        /// 批量处理集合中的项目
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="collections"></param>
        /// <param name="doForItem"></param>
        /// <param name="descriptionFormat"></param>
        /// <param name="args"></param>
        protected sealed override void ForEachItems<T>(IEnumerable<T> collections, Action<T, int> doForItem, string descriptionFormat, params object[] args)
        {
                // Sealed, so derived flows can't change item batching here; the call only forwards
                // to the base.
                base.ForEachItems<T>(collections, doForItem, descriptionFormat, args);
        }

        /// <summary>
        /// 执行备份动作
        /// </summary>
        /// <param name="site"></param>
        public override void DoBackup(UriEx site)
        {
            try
            {
                    _rootSiteUrl = site;
                    int level = 0;
                    IArcWeb webEmpty = null;
                    // The root runs synchronously with no parent. Any child it reports goes
                    // through the overrides below into the queue and is processed as level 1.
                    DoBackupForEachSite(site, true, null, ref webEmpty, SelectType.None);

                    // Each pass handles one tree level. The loop ends after a level whose tasks
                    // enqueue nothing further.
                    while (ClientObjectsStack.Count > 0)
                    {
                        // Publishes the level just finished before level is advanced; the first
                        // pass reports the root as level 0.
                        Notify(level);

                        level++;

                        // 保存web或list的暂存区，因为当前队列里的List或Web是可能交叉的，所以先临时保存，这样保证第n次循环的ProcessAll处理的是不是为：Web里有List、List里又有Web
                        List<IArcWeb> webList = new List<IArcWeb>();
                        List<IArcList> listList = new List<IArcList>();
                        // Drain the queue completely before starting tasks, so items the tasks
                        // enqueue land in an empty queue and form the next level instead of mixing
                        // with this one.
                        while (ClientObjectsStack.Count > 0)
                        {
                            IClientObject item = ClientObjectsStack.Dequeue();
                            if (item is IArcList)
                            {
                                listList.Add((IArcList)item);
                            }
                            else if (item is IArcWeb)
                            {
                                webList.Add((IArcWeb)item);
                            }
                            else
                            {
                                // Only lists and webs are expected. Anything else aborts the
                                // backup, and the finally block still marks the tree as completed.
                                throw new NotSupportedException(string.Format("Not support the type :[{0}], [{1}].", item.GetType().FullName, item.GetType().ToString()));
                            }
                        }

                        // 处理List，使用多线程
                        TaskManager.InsertBatchTask(listList, TaskType.List,
                            (IArcList list, int index) =>
                            {
                                ClientObjectWithSelectType parent;
                                lock (_childToParent)
                                {
                                    // Every queued item was registered under the same lock that
                                    // enqueued it, so the key is present.
                                    parent = _childToParent[list.Id];
                                }
                                // Calls base.EnumList on purpose: this class's override would
                                // enqueue the list again and Add its Id a second time, which
                                // throws.
                                base.EnumList(parent.ClientObject as IArcWeb, parent.SelectType, list);
                            }, "Enum {0} level list", level);
                        // 处理Site，使用多线程
                        TaskManager.InsertBatchTask(webList, TaskType.Site,
                            (IArcWeb web, int index) =>
                            {
                                SelectType webSelectType = SelectType.None;
                                webSelectType = GetWebSelectType(web);
                                // A web rejected by its select type is dropped here, so none of
                                // its subwebs or lists are ever queued.
                                if (IsWebInvalidBySelectType(web, webSelectType))
                                {
                                    // 已经被忽略了的Web，则停止往下扫
                                    return;
                                }

                                ClientObjectWithSelectType parent;
                                lock (_childToParent)
                                {
                                    parent = _childToParent[web.Id];
                                }
                                // Non-root pass; subwebs and lists found here are enqueued for the
                                // next level.
                                DoBackupForEachSite(web.Url, false, parent.ClientObject as IArcWeb, ref web, webSelectType);
                            }, "Enum {0} level site", level);
                        // The queue check and the next Notify rely on both batches having finished
                        // at this point.
                        TaskManager.Wait();
                        // Count is the size of the next level.
                        LogFactory.LogInstance.WriteInfo("Finished.", "Count:{0}", ClientObjectsStack.Count);
                    }
                    LogFactory.LogInstance.WriteInfo("Finished.");
                    // Reports the last level once the queue stays empty. Example: if the root's
                    // children enqueue nothing, the loop runs once with Notify(0), and this call
                    // sets LoadedLevel to 1.
                    Notify(level);
            }
            finally
            {
                // Runs whether DoBackup returns or throws, so IsCurrentLevelLoaded turns true for
                // every level either way.
                _isLoadTreeCompleted = true;
            }
        }

        /// <summary>
        /// 通知已经枚举完成的级别
        /// </summary>
        /// <param name="level"></param>
        private void Notify(int level)
        {
            if (EnumTreeLevelCompleted != null)
            {
                try
                {
                    // Level carries LoadedLevel before this call updates it, so subscribers see
                    // the previously completed level, which is -1 on the first call. Handler
                    // exceptions are swallowed so a failing subscriber can't stop the traversal.
                    EnumTreeLevelCompleted.Invoke(this, new EventTreeLevelCompletedArgs()
                    { Flow = this, Level = LoadedLevel });
                }
                catch (Exception)
                {
                }
            }
            // Set after the event, so the counter advances even when a handler throws.
            LoadedLevel = level;
        }

        /// <summary>
        /// 枚举某个Web下的Sub Web
        /// </summary>
        /// <param name="web"></param>
        /// <param name="isRoot"></param>
        /// <param name="webSelectType"></param>
        /// <param name="parentWeb"></param>
        /// <param name="parentWebSelectType"></param>
        protected override void EnumSubWeb(IArcWeb web, bool isRoot, SelectType webSelectType, IArcWeb parentWeb, SelectType parentWebSelectType)
        {
            // Worker tasks call this concurrently. The lock guards both collections and keeps the
            // map entry and the enqueue together, which the lookups in DoBackup depend on.
            lock (_childToParent)
            {
                // For webs only the parent web is read back; DoBackup recomputes the web's own
                // select type with GetWebSelectType.
                _childToParent.Add(web.Id, new ClientObjectWithSelectType()
                {
                    ClientObject = parentWeb,
                    SelectType = parentWebSelectType
                });
                ClientObjectsStack.Enqueue(web);
            }
        }

        /// <summary>
        /// 枚举某个Web下的某个List
        /// </summary>
        /// <param name="web"></param>
        /// <param name="parentWebSelectType"></param>
        /// <param name="list"></param>
        protected override void EnumList(IArcWeb web, SelectType parentWebSelectType, IArcList list)
        {
            lock (_childToParent)
            {
                // For lists, both the web and its select type are read back and passed to
                // base.EnumList.
                _childToParent.Add(list.Id, new ClientObjectWithSelectType()
                {
                    ClientObject = web,
                    SelectType = parentWebSelectType
                });
                ClientObjectsStack.Enqueue(list);
            }
        }
    }
}
