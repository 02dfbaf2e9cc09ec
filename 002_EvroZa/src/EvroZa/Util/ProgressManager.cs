/*
 * Collects progress notifications from the backup and restore workers and writes each one to the
 * log. A subset of them also become ProgressParam messages for a single callback supplied by the
 * host. Messages raised on the registered main thread reach that callback at once. Messages from
 * any other thread are queued and an event is signalled; WaitJobFinished wakes on that event and
 * drains the queue, while also watching one event from the list task manager and one from the
 * download task manager, and it returns once both have fired. InitProgressManager must run first
 * to create the shared Instance, whose constructor zeroes the static counters that the
 * notification methods increment.
 */
using Pellara.Office365;
using EvroZa.Util;
using Pellara.Office365.Util;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Pellara.Office365.Exchange.Manager;
using Pellara.Office365.Log;

namespace EvroZa.Util
{
    public partial class ProgressManager : IDisposable
    {
        /// <summary>
        /// Log sink taken from LogFactory when the instance is built; every notification method
        /// writes at least one line through it, and failure paths add the exception at Debug level.
        /// </summary>
        private ILog m_Log;

        /// <summary>
        /// Total number of files to download, as given to SetDownloadFileTotalCount; reads and
        /// writes through this property take _lockFor_Count so a value is never observed
        /// half-written by another thread.
        /// </summary>
        public static int m_DownloadFileTotalCount
        {
            get
            {
                lock (_lockFor_Count)
                {
                    return _DownloadFileTotalCount;
                }
            }
            set
            {
                lock (_lockFor_Count)
                {
                    _DownloadFileTotalCount = value;
                }
            }
        }

        /// <summary>
        /// Returns the running byte sum that FileDownloadSuccess adds to; CatalogCopySuccess does
        /// not contribute, and the constructor of a new instance resets it to 0.
        /// </summary>
        public static long GetTotalFileTransferDataSize()
        {
            return m_TotalFileTransferDataSize;
        }

        /// <summary>
        /// Creates the shared instance once, using a check, a lock and a second check so two
        /// threads racing here cannot both construct one; later calls while Instance is set do
        /// nothing, so their callback and thread id are ignored.
        /// </summary>
        public static void InitProgressManager(Action<ProgressParam> actLogAction, int mainThreadId)
        {
            if (Instance == null)
            {
                lock (_lock)
                {
                    // Re-check inside the lock, because another thread may have created the
                    // instance between the outer check and acquiring the lock.
                    if (Instance == null)
                    {
                        Instance = new ProgressManager(actLogAction, mainThreadId);
                        // Registration happens inside the lock, so each constructed instance is
                        // registered exactly once.
                        DisposeManager.RegisterInstance(Instance);
                    }
                }
            }
        }

        /// <summary>
        /// Releases the common-message event and clears Instance; a later InitProgressManager then
        /// builds a new instance, whose constructor zeroes the static counters again.
        /// </summary>
        public void Dispose()
        {
            _eventForCom.Dispose();
            Instance = null;
        }

        /// <summary>
        /// Guards creation of the singleton in InitProgressManager.
        /// </summary>
        private static LockObject _lock = new LockObject();
        /// <summary>
        /// Guards the m_DownloadFileTotalCount property.
        /// </summary>
        private static LockObject _lockFor_Count = new LockObject();
        private static LockObject _lockFor_FileTransferDataSize = new LockObject();

        // 用于GUI转动变量
        private static int _BackupListCurrentCount = 0;

        public static int _DownloadFileTotalCount = 0;
        /// <summary>
        /// Number of files downloaded so far, changed only by Interlocked.Increment in
        /// FileDownloadSuccess, so concurrent downloads each receive a distinct new value.
        /// </summary>
        private static int _DownloadFileCurrentCount = 0;
        /// <summary>
        /// Sum of downloaded file lengths in bytes, updated with Interlocked.Add; held as a long so
        /// totals beyond int's 2,147,483,647 still fit.
        /// </summary>
        private static long m_TotalFileTransferDataSize = 0;
        /// <summary>
        /// The single shared instance, set by InitProgressManager and cleared by Dispose; workers
        /// reach the notification methods through it.
        /// </summary>
        public static ProgressManager Instance = null;

        /// <summary>
        /// Private, so InitProgressManager is the only way an instance comes into being.
        /// </summary>
        private ProgressManager(Action<ProgressParam> action, int mainThreadId)
        {
            m_Log = LogFactory.LogInstance;
            m_action = action;
            // EnqueueQueue compares this id with the calling thread: messages raised on this
            // thread skip the queue and the event and go straight to the callback.
            MainThreadId = mainThreadId;
            // The counters are static and outlive an instance, so zeroing them here makes each new
            // instance start its counts at 0; the chained assignment sets all three at once.
            _BackupListCurrentCount = _DownloadFileTotalCount = _DownloadFileCurrentCount = 0;
            m_TotalFileTransferDataSize = 0;
        }

        /// <summary>
        /// Starts unsignalled; EnqueueQueue sets it after adding a message, and WaitAny resets it
        /// automatically when it wakes on it.
        /// </summary>
        private readonly AutoResetEvent _eventForCom = new AutoResetEvent(false);

        /// <summary>
        /// Filled on each WaitJobFinished call: index 0 the common-message event, 1 the list
        /// manager's event, 2 the download manager's event. WaitAny reports the lowest signalled
        /// index, so pending messages win over a completion signalled at the same moment.
        /// </summary>
        private readonly AutoResetEvent[] _eventWaiting = new AutoResetEvent[3];

        /// <summary>
        /// Guards comParamQueue so worker threads enqueuing and WaitJobFinished draining never
        /// touch it at the same time.
        /// </summary>
        private readonly LockObject _comEventLock = new LockObject();

        /// <summary>
        /// Holds the two completion flags for the current WaitJobFinished run.
        /// </summary>
        private readonly JobFinished _isJobFinished = new JobFinished();

        /// <summary>
        /// Tracks which task manager has reported completion. Each setter marks its own flag and
        /// returns true only if the other flag is already set. Example: list completes first, so
        /// SetListFinished returns false; download completes later, so SetDownloadFinished returns
        /// true. A repeated signal from the same manager keeps returning false until the other one
        /// arrives.
        /// </summary>
        private class JobFinished
        {
            private bool _isListFinished;
            private bool _isDownloadFinished;

            /// <summary>
            /// One lock for both flags, so setting a flag and reading the other happen as a single
            /// step and the two completions cannot both see false.
            /// </summary>
            private readonly LockObject _obj = new LockObject();

            public bool SetListFinished()
            {
                lock (_obj)
                {
                    _isListFinished = true;
                    if (_isDownloadFinished)
                    {
                        return true;
                    }
                    return false;
                }
            }

            public bool SetDownloadFinished()
            {
                lock (_obj)
                {
                    _isDownloadFinished = true;
                    if (_isListFinished)
                    {
                        return true;
                    }

                    return false;
                }
            }
        }

        /// <summary>
        /// Blocks the calling thread until both task managers have signalled, handing queued
        /// progress messages to the callback while it waits. listBackupFinished runs every time the
        /// list manager's event fires, before that completion is recorded.
        /// </summary>
        public void WaitJobFinished(AutoResetEvent downloadTaskManagerFinishedEvent,
            AutoResetEvent listTaskManagerFinishedEvent, Action listBackupFinished)
        {
            // The common event goes in slot 0 so that, when several handles are signalled
            // together, WaitAny picks the message queue first.
            _eventWaiting[0] = _eventForCom;
            _eventWaiting[1] = listTaskManagerFinishedEvent;
            _eventWaiting[2] = downloadTaskManagerFinishedEvent;

            while (true)
            {
                // Waits at most 1000 ms per round; the returned index says which handle woke the
                // loop, and that AutoResetEvent is reset as part of the wait.
                var n = AutoResetEvent.WaitAny(_eventWaiting, 1000);
                switch (n)
                {
                    // A timeout just starts another wait, so the method as a whole has no time
                    // limit.
                    case AutoResetEvent.WaitTimeout:
                        continue;
                    case 0: // for common job command
                        // The whole queue is emptied under the lock. Several Set calls before one
                        // wake collapse into a single signal, so draining everything here keeps
                        // messages from lingering until the next signal. Messages reach the
                        // callback in the order they were queued.
                        lock (_comEventLock)
                        {
                            while (comParamQueue.Count > 0)
                            {
                                if (m_action != null)
                                {
                                    ProgressParam param = comParamQueue.Dequeue();
                                    m_action(param);
                                }
                            }
                        }
                        break;
                    case 1: // ListTaskManager
                        // The hook runs before completion is recorded, so it also runs when this
                        // is the second completion and the method is about to return.
                        listBackupFinished();
                        // Returns only if the download manager has already reported; otherwise the
                        // loop keeps waiting for it.
                        if (_isJobFinished.SetListFinished())
                        {
                            return;
                        }
                        break;
                    case 2: // DownloadTaskManager
                        // Returns only if the list manager has already reported; otherwise the
                        // loop keeps waiting for it.
                        if (_isJobFinished.SetDownloadFinished())
                        {
                            return;
                        }
                        break;
                    default:
                        // WaitAny over three handles yields only 0 to 2 or WaitTimeout, so this
                        // branch is not reached with the array built above.
                        throw new NotSupportedException();
                }
            }
        }

        /// <summary>
        /// FIFO of messages raised off the main thread; written by EnqueueQueue and emptied by
        /// WaitJobFinished, both under _comEventLock.
        /// </summary>
        private readonly Queue<ProgressParam> comParamQueue = new Queue<ProgressParam>();

        /// <summary>
        /// Single exit for every progress message: it stamps the job-command topic, then either
        /// calls the callback directly on the main thread or queues the message for
        /// WaitJobFinished.
        /// </summary>
        private void EnqueueQueue(ProgressParam progressParam)
        {
            // Overwrites the null topic every caller sets, so all messages share one topic and
            // differ only by key and value.
            progressParam.m_topic = SPConstants.Topic_JobCommand;

            // On the main thread the message goes straight to the callback, without the queue or
            // the event.
            if (MainThreadId == System.Threading.Thread.CurrentThread.ManagedThreadId)
            {
                if (m_action != null)
                {
                    m_action(progressParam);
                }
                // Returning here keeps a main-thread message from also being queued and delivered
                // a second time.
                return;
            }

            lock (_comEventLock)
            {
                comParamQueue.Enqueue(progressParam);
                // Set is called inside the lock after the enqueue, so when WaitJobFinished wakes
                // on it the message is already in the queue.
                _eventForCom.Set();
            }
        }

        /// <summary>
        /// Host callback that receives every ProgressParam. When it is null, messages raised on the
        /// main thread are dropped.
        /// </summary>
        private Action<ProgressParam> m_action;

        private int MainThreadId;

        /// <summary>
        /// Logs the start and sends a BeginCalcListCount message; it carries no value, so the key
        /// alone tells the callback that list counting has begun.
        /// </summary>
        public void SiteCollectionStart(UriEx uri)
        {
            m_Log.WriteInfo(string.Format("SiteCollection Start uri:{0}", uri));

            // 开始分析备份数据总量
            ProgressParam progressParam = new ProgressParam()
            {
                m_topic = null,
                m_key = SPConstants.TopicKey_BeginCalcListCount,
                m_value = null,
            };

            EnqueueQueue(progressParam);
        }

        /// <summary>
        /// Only logs the three counts; a successful end sends nothing to the callback.
        /// </summary>
        public void SiteCollectionEnd(UriEx uri, int backupListTotalCount, int backupListSuccessCount,
            int backupListFailedCount)
        {
            string strLog = string.Format(
                "SiteCollection End, uri:{0}, backupListTotalCount:{1}, backupListSuccessCount:{2}, backupListFailedCount:{3}",
                uri, backupListTotalCount, backupListSuccessCount, backupListFailedCount);

            m_Log.WriteInfo(strLog);
        }

        /// <summary>
        /// Sends a FailedToBackupSite warning whose value is the uri and the exception message
        /// separated by a tab, in the form "&lt;uri&gt;\t&lt;message&gt;". It then logs the counts
        /// at Info level and the exception with its stack at Debug level.
        /// </summary>
        public void SiteCollectionFailed(UriEx uri, int backupListTotalCount, int backupListSuccessCount,
            int backupListFailedCount, Exception e)
        {
            string strLog =
                string.Format(
                    "SiteCollection Failed, uri:{0}, backupListTotalCount:{1}, backupListSuccessCount:{2}, backupListFailedCount:{3}",
                    uri, backupListTotalCount, backupListSuccessCount, backupListFailedCount);

            ProgressParam progressParam = new ProgressParam()
            {
                m_topic = null,
                m_key = SPConstants.TopicKey_Warning_FailedToBackupSite,
                m_value = string.Format("{0}\t{1}", uri, e.Message),
            };

            EnqueueQueue(progressParam);

            m_Log.WriteInfo(strLog);
            if (e != null)
            {
                //只记录堆栈信息 不上传错误日志
                m_Log.WriteException(LogLevel.Debug, strLog, e);
            }
        }

        /// <summary>
        /// The build-tree and filter-tree notifications that follow only write to the log and send
        /// nothing to the callback.
        /// </summary>
        public void SiteCollectionBuildTreeStart(UriEx uri)
        {
            m_Log.WriteInfo(string.Format("SiteCollectionBuildTree Start uri:{0}", uri));
        }

        public void SiteCollectionBuildTreeEnd(UriEx uri, int totalTreeItemCount)
        {
            m_Log.WriteInfo(string.Format("SiteCollectionBuildTree End uri:{0} , count:{1}", uri, totalTreeItemCount));
        }

        public void SiteCollectionFilterTreeStart(UriEx uri, int selectedItemsCount)
        {
            m_Log.WriteInfo(string.Format("SiteCollectionFilterTree Start uri:{0} , selectedItemsCount:{1}", uri,
                selectedItemsCount));
        }

        public void SiteCollectionFilterTreeEnd(UriEx uri, int selectedItemsCount)
        {
            m_Log.WriteInfo(string.Format("SiteCollectionFilterTree End uri:{0} , selectedItemsCount:{1}", uri,
                selectedItemsCount));
        }

        /// <summary>
        /// Sends three messages in this order: the site's list count, a BackupList phase marker
        /// with no value, and the same count again as the backup-list total. Because delivery is
        /// FIFO, the callback sees them in that order. Example: listCount 12 sends "12", then null,
        /// then "12".
        /// </summary>
        public void SiteCollectionSetListTotalCount(UriEx uri, int listCount)
        {
            m_Log.WriteInfo(string.Format("SiteCollectionSetListTotalCount uri:{0} , listCount:{1}", uri, listCount));

            ProgressParam progressParam = new ProgressParam()
            {
                m_topic = null,
                m_key = SPConstants.TopicKey_CurrentTotalListCount,
                m_value = listCount.ToString(),
            };

            EnqueueQueue(progressParam);

            ProgressParam progressParam2 = new ProgressParam()
            {
                m_topic = null,
                m_key = SPConstants.TopicKey_BackupList,
                m_value = null,
            };

            EnqueueQueue(progressParam2);

            ProgressParam progressParam3 = new ProgressParam()
            {
                m_topic = null,
                m_key = SPConstants.TopicKey_BackupListTotalCount,
                m_value = listCount.ToString(),
            };

            EnqueueQueue(progressParam3);
        }

        /// <summary>
        /// Marks the start of the download phase with a DownloadFile key and no value.
        /// </summary>
        public void FileDownloadPhaseStart()
        {
            m_Log.WriteInfo(string.Format("FileDownloadPhaseStart"));

            ProgressParam progressParam = new ProgressParam()
            {
                m_topic = null,
                m_key = SPConstants.TopicKey_DownloadFile,
                m_value = null,
            };

            EnqueueQueue(progressParam);
        }

        /// <summary>
        /// Stores the total through the locked property and announces it under
        /// DownloadFileTotalCount. Together with the DownloadFileCurrentCount messages from
        /// FileDownloadSuccess, this lets the callback show progress such as 7 of 40.
        /// </summary>
        public void SetDownloadFileTotalCount(int fileTotalCount)
        {
            m_Log.WriteInfo(string.Format("SetDownloadFileTotalCount :{0}", fileTotalCount));
            //GUI转动变量初始化
            m_DownloadFileTotalCount = fileTotalCount;

            //才开始要下载文件的时候发通知
            ProgressParam progressParam = new ProgressParam()
            {
                m_topic = null,
                m_key = SPConstants.TopicKey_DownloadFileTotalCount,
                m_value = m_DownloadFileTotalCount.ToString(),
            };

            EnqueueQueue(progressParam);
        }

        public void FileDownloadStart(string fileName)
        {
            m_Log.WriteInfo(string.Format("FileDownload Start, {0}",
                fileName));
        }

        /// <summary>
        /// Sends two messages: the running count of successful downloads and this file's length.
        /// Interlocked.Increment returns the new value, so the first success sends "1" and the
        /// second "2", even on different threads. The length message is per file, and the
        /// cumulative sum goes to m_TotalFileTransferDataSize. Example: files of 100 and 250 bytes
        /// send "100" and "250" and leave the total at 350.
        /// </summary>
        public void FileDownloadSuccess(string fileName, string versionLabel, long fileLength, int fileSize)
        {
            // fileSize is only logged; fileLength is what feeds both the transfer message and the
            // running total.
            m_Log.WriteInfo(string.Format("FileDownload Success, FileName:{0}, Version:{1}, FileLength:{2}, FileSize:{3}",
                fileName, versionLabel, fileLength, fileSize));

            ProgressParam progressParam = new ProgressParam()
            {
                m_topic = null,
                m_key = SPConstants.TopicKey_DownloadFileCurrentCount,
                m_value = Interlocked.Increment(ref _DownloadFileCurrentCount).ToString(),
            };

            EnqueueQueue(progressParam);

            ProgressParam progressParam2 = new ProgressParam()
            {
                m_topic = null,
                m_key = SPConstants.TopicKey_TransferDataSize,
                m_value = fileLength.ToString()
            };

            EnqueueQueue(progressParam2);

            // The add comes after both messages are queued, so a reader of
            // GetTotalFileTransferDataSize can briefly see a total that does not yet include this
            // file.
            System.Threading.Interlocked.Add(ref m_TotalFileTransferDataSize, fileLength);
        }

        /// <summary>
        /// Sends a TransferDataSize message with the given length. Unlike FileDownloadSuccess, it
        /// neither bumps the download count nor adds to m_TotalFileTransferDataSize.
        /// </summary>
        public void CatalogCopySuccess(long fileLength)
        {
            ProgressParam progressParam2 = new ProgressParam()
            {
                m_topic = null,
                m_key = SPConstants.TopicKey_TransferDataSize,
                m_value = fileLength.ToString()
            };

            EnqueueQueue(progressParam2);
        }

        public void FileDownloadFailed(string fileName, Exception e)
        {
            if (e is OperationCanceledException)
            {
                m_Log.WriteInfo(string.Format("FileDownload Canceled, FileName:{0}, errorMsg:{1}",
                    fileName, e.Message));
                return;
            }

            m_Log.WriteInfo(string.Format("FileDownload Failed, FileName:{0}, errorMsg:{1}",
                fileName, e.Message));

            ProgressParam progressParam = new ProgressParam()
            {
                m_topic = null,
                m_key = SPConstants.TopicKey_Warning_DownloadFileFail_Generic,
                m_value = string.Format("{0}\t{1}", fileName, e.Message),
            };

            EnqueueQueue(progressParam);
        }

        public void SiteCollectionSetSiteTotalCount(UriEx uri, int webCount)
        {
            m_Log.WriteInfo(string.Format("SiteCollectionSetSiteTotalCount uri:{0} , webCount:{1}", uri, webCount));
        }

        public void SiteStart(UriEx uri, Model.IArcWeb parentWeb)
        {
            m_Log.WriteInfo(string.Format("Site Start, uri:{0}", uri));
        }

        public void SiteEnd(UriEx uri, Model.IArcWeb parentWeb, Model.IArcWeb currentWeb)
        {
            string strLog = string.Format("Site End, uri:{0}", uri);
            m_Log.WriteInfo(strLog);
        }

        /// <summary>
        /// Site, site-load, site-collection and sub-web failures all send FailedToBackupSite with
        /// the same "&lt;uri&gt;\t&lt;message&gt;" value, so the callback cannot tell them apart by
        /// key.
        /// </summary>
        public void SiteFailed(UriEx uri, Model.IArcWeb parentWeb, Model.IArcWeb currentWeb, Exception e)
        {
            string strLog = string.Format("Site Failed, uri:{0}", uri);

            ProgressParam progressParam = new ProgressParam()
            {
                m_topic = null,
                m_key = SPConstants.TopicKey_Warning_FailedToBackupSite,
                m_value = string.Format("{0}\t{1}", uri, e.Message),
            };

            EnqueueQueue(progressParam);

            m_Log.WriteInfo(strLog);
            if (e != null)
            {
                //只记录堆栈信息 不上传错误日志
                m_Log.WriteException(LogLevel.Debug, strLog, e);
            }
        }

        public void SiteLoadStart(UriEx uri)
        {
            m_Log.WriteInfo(string.Format("SiteLoad Start uri:{0}", uri));
        }

        public void SiteLoadEnd(UriEx uri, Model.IArcWeb web)
        {
            string strLog = string.Format("SiteLoad End, uri:{0}", uri);
            m_Log.WriteInfo(strLog);
        }

        public void SiteLoadFailed(UriEx uri, Model.IArcWeb web, Exception e)
        {
            string strLog = string.Format("SiteLoad Failed, uri:{0}", uri);

            ProgressParam progressParam = new ProgressParam()
            {
                m_topic = null,
                m_key = SPConstants.TopicKey_Warning_FailedToBackupSite,
                m_value = string.Format("{0}\t{1}", uri, e.Message),
            };
            EnqueueQueue(progressParam);

            m_Log.WriteInfo(strLog);
            if (e != null)
            {
                //只记录堆栈信息 不上传错误日志
                m_Log.WriteException(LogLevel.Debug, strLog, e);
            }
        }

        /// <summary>
        /// web must be non-null, since its Url is read for the log line.
        /// </summary>
        public void SiteDoStart(Model.IArcWeb web, bool isRootWeb, SelectType selectType)
        {
            m_Log.WriteInfo(string.Format("SiteDo Start web.Url:{0} , isRootWeb:{1}", web.Url, isRootWeb));
        }

        public void SiteDoEnd(Model.IArcWeb web, bool isRootWeb, SelectType selectType)
        {
            string strLog = string.Format("SiteDo End, web.Url:{0} , isRootWeb:{1}", web.Url, isRootWeb);
            m_Log.WriteInfo(strLog);
        }

        /// <summary>
        /// Logs only; unlike SiteFailed, no warning reaches the callback.
        /// </summary>
        public void SiteDoFailed(Model.IArcWeb web, bool isRootWeb, SelectType selectType, Exception e)
        {
            string strLog = string.Format("SiteDo Failed, web.Url:{0} , isRootWeb:{1}", web.Url, isRootWeb);
            m_Log.WriteInfo(strLog);
            if (e != null)
            {
                //只记录堆栈信息 不上传错误日志
                m_Log.WriteException(LogLevel.Debug, strLog, e);
            }
        }

        /// <summary>
        /// parentWeb must be non-null, since its Url is read for the log line.
        /// </summary>
        public void SiteLoadSubWebsStart(UriEx uri, Model.IArcWeb parentWeb, SelectType selectType)
        {
            m_Log.WriteInfo(string.Format("SiteLoadSubWebs Start site:{0} , parentSite:{1}", uri, parentWeb.Url));
        }

        /// <summary>
        /// Logs each sub-web URL on its own line; a null subWebs is skipped, and an empty one adds
        /// no lines.
        /// </summary>
        public void SiteLoadSubWebsEnd(UriEx uri, Model.IArcWeb parentWeb, SelectType selectType,
            IEnumerable<Model.IArcWeb> subWebs)
        {
            string strLog = string.Format("SiteLoadSubWebs End, site:{0} , parentSite:{1}", uri, parentWeb.Url);
            m_Log.WriteInfo(strLog);
            if (subWebs != null)
            {
                foreach (var sub in subWebs)
                {
                    m_Log.WriteInfo(string.Format("Sub webs:{0}", sub.Url));
                }
            }
        }

        /// <summary>
        /// Queues the site warning first, then logs any sub-webs passed in, then writes the stack
        /// at Debug level.
        /// </summary>
        public void SiteLoadSubWebsFailed(UriEx uri, Model.IArcWeb parentWeb, SelectType selectType,
            IEnumerable<Model.IArcWeb> subWebs, Exception e)
        {
            string strLog = string.Format("SiteLoadSubWebs Failed, site:{0} , parentSite:{1}", uri, parentWeb.Url);

            ProgressParam progressParam = new ProgressParam()
            {
                m_topic = null,
                m_key = SPConstants.TopicKey_Warning_FailedToBackupSite,
                m_value = string.Format("{0}\t{1}", uri, e.Message),
            };

            EnqueueQueue(progressParam);

            m_Log.WriteInfo(strLog);
            if (subWebs != null)
            {
                foreach (var sub in subWebs)
                {
                    m_Log.WriteInfo(string.Format("Sub webs:{0}", sub.Url));
                }
            }

            if (e != null)
            {
                //只记录堆栈信息 不上传错误日志
                m_Log.WriteException(LogLevel.Debug, strLog, e);
            }
        }

        public void SiteLoadSubListsStart(UriEx uri, Model.IArcWeb parentWeb, SelectType selectType)
        {
            m_Log.WriteInfo(string.Format("SiteLoadSubLists Start uri:{0} , parentWeb:{1}", uri, parentWeb.Url));
        }

        /// <summary>
        /// Logs each list's title together with its BaseTemplate.
        /// </summary>
        public void SiteLoadSubListsEnd(UriEx uri, Model.IArcWeb parentWeb, SelectType selectType,
            IEnumerable<Model.IArcList> subLists)
        {
            string strLog = string.Format("SiteLoadSubLists End, uri:{0} , parentWeb:{1}", uri, parentWeb.Url);
            m_Log.WriteInfo(strLog);
            if (subLists != null)
            {
                foreach (var sub in subLists)
                {
                    m_Log.WriteInfo(string.Format("Sub lists:{0}, listType:{1}", sub.Title, sub.BaseTemplate));
                }
            }
        }

        /// <summary>
        /// Logs only, listing titles without their template; no warning is sent.
        /// </summary>
        public void SiteLoadSubListsFailed(UriEx uri, Model.IArcWeb parentWeb, SelectType selectType,
            IEnumerable<Model.IArcList> subLists, Exception e)
        {
            string strLog = string.Format("SiteLoadSubLists Failed, uri:{0} , parentWeb:{1}", uri, parentWeb.Url);
            m_Log.WriteInfo(strLog);
            if (subLists != null)
            {
                foreach (var sub in subLists)
                {
                    m_Log.WriteInfo(string.Format("Sub lists:{0}", sub.Title));
                }
            }

            if (e != null)
            {
                //只记录堆栈信息 不上传错误日志
                m_Log.WriteException(LogLevel.Debug, strLog, e);
            }
        }

        public void ListEnumStart(Model.IArcWeb web, Model.IArcList list)
        {
            m_Log.WriteInfo(string.Format("ListEnum Start web:{0} , list:{1}", web.Url, list.Title));
        }

        /// <summary>
        /// Each list that finishes enumeration advances the shared backup-list counter by one and
        /// sends the new value; Interlocked.Increment keeps the values distinct across threads.
        /// </summary>
        public void ListEnumEnd(Model.IArcWeb web, Model.IArcList list)
        {
            string strLog = string.Format("ListEnum End, web:{0} , list:{1} , BaseTemplate:{2}", web.Url, list.Title, list.BaseTemplate);
            m_Log.WriteInfo(strLog);

            //更新备份数据总量
            ProgressParam progressParam = new ProgressParam()
            {
                m_topic = null,
                m_key = SPConstants.TopicKey_BackupListCurrentCount,
                m_value = Interlocked.Increment(ref _BackupListCurrentCount).ToString(),
            };

            EnqueueQueue(progressParam);
        }

        /// <summary>
        /// A failed list advances the same counter as a finished one, so failures still count
        /// toward the total announced by SiteCollectionSetListTotalCount. With 3 lists and one
        /// failure, the counts sent still run 1, 2, 3. A FailedToBackupList warning
        /// "&lt;title&gt;\t&lt;message&gt;" follows.
        /// </summary>
        public void ListEnumFailed(Model.IArcWeb web, Model.IArcList list, Exception e)
        {
            string strLog = string.Format("ListEnum Failed, web:{0} , list:{1}", web.Url, list.Title);
            m_Log.WriteInfo(strLog);

            //更新备份数据总量
            ProgressParam progressParam = new ProgressParam()
            {
                m_topic = null,
                m_key = SPConstants.TopicKey_BackupListCurrentCount,
                m_value = Interlocked.Increment(ref _BackupListCurrentCount).ToString(),
            };

            EnqueueQueue(progressParam);

            ProgressParam progressParam2 = new ProgressParam()
            {
                m_topic = null,
                m_key = SPConstants.TopicKey_Warning_FailedToBackupList,
                m_value = string.Format("{0}\t{1}", list.Title, e.Message)
            };

            EnqueueQueue(progressParam2);

            if (e != null)
            {
                m_Log.WriteException(LogLevel.Debug, strLog, e);
            }
        }

        public void WebListsStart(Model.IArcWeb web)
        {
            m_Log.WriteInfo(string.Format("WebLists Start web:{0}", web.Url));
        }

        public void WebListsEnd(Model.IArcWeb web)
        {
            string strLog = string.Format("WebLists End, web:{0}", web.Url);
            m_Log.WriteInfo(strLog);
        }

        public void WebListsFailed(Model.IArcWeb web, Exception e)
        {
            string strLog = string.Format("WebLists Failed, web:{0}", web.Url);
            m_Log.WriteInfo(strLog);
            if (e != null)
            {
                //只记录堆栈信息 不上传错误日志
                m_Log.WriteException(LogLevel.Debug, strLog, e);
            }
        }

        public void ListDoStart(Model.IArcWeb web, Model.IArcList list)
        {
            m_Log.WriteInfo(string.Format("ListDo Start web:{0} , list:{1}", web.Url, list.Title));
        }

        public void ListDoEnd(Model.IArcWeb web, Model.IArcList list)
        {
            string strLog = string.Format("ListDo End, web:{0} , list:{1}", web.Url, list.Title);
            m_Log.WriteInfo(strLog);
        }

        /// <summary>
        /// Sends a FailedToBackupList warning that, unlike ListEnumFailed, puts the web URL in
        /// parentheses after the title, as "&lt;title&gt; (&lt;webUrl&gt;)\t&lt;message&gt;". It
        /// does not advance the list counter.
        /// </summary>
        public void ListDoFailed(Model.IArcWeb web, Model.IArcList list, Exception e)
        {
            string strLog = string.Format("ListDo Failed, web:{0} , list:{1}", web.Url, list.Title);
            m_Log.WriteInfo(strLog);

            ProgressParam progressParam = new ProgressParam()
            {
                m_topic = null,
                m_key = SPConstants.TopicKey_Warning_FailedToBackupList,
                m_value = string.Format("{0} ({1})\t{2}", list.Title, web.Url, e.Message)
            };

            EnqueueQueue(progressParam);

            if (e != null)
            {
                //只记录堆栈信息 不上传错误日志
                m_Log.WriteException(LogLevel.Debug, strLog, e);
            }
        }

        /// <summary>
        /// startIndex and count describe the batch being processed and are only logged.
        /// </summary>
        public void ListItemCollectionDoStart(IEnumerable<Model.IArcListItem> listItems, Model.IArcWeb web,
            Model.IArcList list, SelectType parentListSelectType, int startIndex, int count)
        {
            m_Log.WriteInfo(string.Format("ListItemCollectionDo Start web:{0} , list:{1} , startIndex:{2} , count:{3}",
                web.Url, list.Title, startIndex, count));
        }

        public void ListItemCollectionDoEnd(IEnumerable<Model.IArcListItem> listItems, Model.IArcWeb web,
            Model.IArcList list)
        {
            string strLog = string.Format("ListItemCollectionDo End web:{0} , list:{1}", web.Url, list.Title);
            m_Log.WriteInfo(strLog);
        }

        public void ListItemCollectionDoFailed(IEnumerable<Model.IArcListItem> listItems, Model.IArcWeb web,
            Model.IArcList list, Exception e)
        {
            string strLog = string.Format("ListItemCollectionDo Failed, web:{0} , list:{1}", web.Url, list.Title);
            m_Log.WriteInfo(strLog);
            if (e != null)
            {
                //只记录堆栈信息 不上传错误日志
                m_Log.WriteException(LogLevel.Debug, strLog, e);
            }
        }

        public void ListItemsLoadStart(Model.IArcWeb web, Model.IArcList list)
        {
            m_Log.WriteInfo(string.Format("ListItemsLoad Start web:{0} , list:{1}", web.Url, list.Title));
        }

        /// <summary>
        /// listItems.Count() enumerates the sequence to log its size, so listItems must be non-null
        /// or LINQ throws ArgumentNullException.
        /// </summary>
        public void ListItemsLoadEnd(Model.IArcWeb web, Model.IArcList list, IEnumerable<Model.IArcListItem> listItems)
        {
            string strLog = string.Format("ListItemsLoad End, web:{0} , list:{1}, ItemsCount:{2}", web.Url, list.Title, listItems.Count());
            m_Log.WriteInfo(strLog);
        }

        public void ListItemsLoadFailed(Model.IArcWeb web, Model.IArcList list, IEnumerable<Model.IArcListItem> listItems,
            Exception e)
        {
            string strLog = string.Format("ListItemsLoad Failed web:{0} , list:{1}", web.Url, list.Title);
            m_Log.WriteInfo(strLog);

            if (e != null)
            {
                //只记录堆栈信息 不上传错误日志
                m_Log.WriteException(LogLevel.Debug, strLog, e);
            }
        }

        /// <summary>
        /// The item is cast to IArcListItemEx to read RelativeUrl; an item that does not implement
        /// it throws InvalidCastException here.
        /// </summary>
        public void ListItemDoStart(Model.IArcWeb web, Model.IArcList list, Model.IArcListItem listItem,
            SelectType parentListSelectType)
        {
            m_Log.WriteInfo(string.Format("ListItemDo Start web:{0} , list:{1} , listitem:{2}", web.Url, list.Title,
                ((Model.IArcListItemEx)listItem).RelativeUrl));
        }

        public void ListItemDoEnd(Model.IArcWeb web, Model.IArcList list, Model.IArcListItem listItem)
        {
            string strLog = string.Format("ListItemDo End, web:{0} , list:{1} , listitem:{2}", web.Url, list.Title,
                ((Model.IArcListItemEx)listItem).RelativeUrl);
            m_Log.WriteInfo(strLog);
        }

        /// <summary>
        /// A cancellation is logged as a warning and sends nothing to the callback. Any other error
        /// sends FailedToBackupListItem with the value "&lt;relativeUrl&gt;\t&lt;message&gt;". In
        /// both cases the Info line and the Debug stack are still written.
        /// </summary>
        public void ListItemDoFailed(Model.IArcWeb web, Model.IArcList list, Model.IArcListItem listItem, Exception e)
        {
            string strLog = string.Format("ListItemDo Failed, web:{0} , list:{1} , listitem:{2}", web.Url, list.Title,
                ((Model.IArcListItemEx)listItem).RelativeUrl);

            //CatalogEx move, need not do anything
            if (e is OperationCanceledException)
            {
                m_Log.WriteWarning(
                    string.Format("ListItemDo Canceled, web:{0} , list:{1} , listitem:{2}", web.Url, list.Title,
                    ((Model.IArcListItemEx)listItem).RelativeUrl));
            }
            else
            {
                ProgressParam progressParam = new ProgressParam()
                {
                    m_topic = null,
                    m_key = SPConstants.TopicKey_Warning_FailedToBackupListItem,
                    m_value = string.Format("{0}\t{1}", ((Model.IArcListItemEx)listItem).RelativeUrl, e.Message),
                };

                EnqueueQueue(progressParam);
            }

            m_Log.WriteInfo(strLog);

            if (e != null)
            {
                //只记录堆栈信息 不上传错误日志
                m_Log.WriteException(LogLevel.Debug, strLog, e);
            }
        }

        /// <summary>
        /// Unselected webs and lists are only logged.
        /// </summary>
        public void WebUnSelect(Model.IArcWeb web, SelectType selectType)
        {
            m_Log.WriteInfo(string.Format("WebUnSelect web:{0}", web.Url));
        }

        public void ListUnSelect(Model.IArcWeb web, SelectType webSelectType, Model.IArcList list,
            SelectType listSelectType)
        {
            m_Log.WriteInfo(string.Format("ListUnSelect web:{0} , list:{1}", web.Url, list.Title));
        }


        //========Restored==========

        public void Restore_SetRestoredTotalListCount(UriEx uri, int listCount)
        {
            // Sends listCount under the RestoreTotalListItemCount key, the same key
            // RestoreListItems_RestoreListCount uses, so the callback receives both as one kind of
            // total.
            m_Log.WriteInfo(string.Format("Restore_SetRestoredTotalListCount uri:{0} , listCount:{1}", uri, listCount));

            ProgressParam progressParam = new ProgressParam()
            {
                m_topic = null,
                m_key = SPConstants.TopicKey_RestoreTotalListItemCount,
                m_value = listCount.ToString(),
            };

            EnqueueQueue(progressParam);
        }

        public void Restore_ListStart(Model.IArcList list)
        {
            m_Log.WriteInfo(string.Format("Restore_ListStart, list title: {0}", list.Title));
        }

        public void Restore_ListEnd(Model.IArcList list)
        {
            m_Log.WriteInfo(string.Format("Restore_ListEnd, list title: {0}", list.Title));
        }

        /// <summary>
        /// Restore-side list failures are logged only; no warning is sent to the callback.
        /// </summary>
        public void Restore_ListFailed(Model.IArcList list, Exception e)
        {
            string strLog = string.Format("Restore_ListFailed, list title: {0}", list.Title);
            m_Log.WriteInfo(strLog);

            if (e != null)
            {
                //只记录堆栈信息 不上传错误日志
                m_Log.WriteException(LogLevel.Debug, strLog, e);
            }
        }

        public void Restore_InitListsEnd(int count)
        {
            m_Log.WriteInfo(string.Format("Restore_InitListsEnd, count: {0}", count));
        }

        public void Restore_InitListsStart()
        {
            m_Log.WriteInfo(string.Format("Restore_InitListsStart,"));
        }

        public void Restore_Start()
        {
            m_Log.WriteInfo(string.Format("Restore_Start"));
        }

        /// <summary>
        /// Logs the final restore counts; nothing is sent to the callback.
        /// </summary>
        public void Restore_End(int restoreListTotalCount, int restoreListSuccessCount, int restoreListFailedCount)
        {
            m_Log.WriteInfo(
                string.Format(
                    "Restore_End, restoreListTotalCount:{0}, restoreListSuccessCount:{1}, restoreListFailedCount:{2}",
                    restoreListTotalCount, restoreListSuccessCount, restoreListFailedCount));
        }

        public void RestoreEachList_Start(string listTitle, string webUrl)
        {
            m_Log.WriteInfo(string.Format("RestoreEachList_Start, listTitle:{0}, web:{1}", listTitle, webUrl));
        }

        public void RestoreEachList_End(string listTitle, string webUrl)
        {
            m_Log.WriteInfo(string.Format("RestoreEachList_End, listTitle:{0}, web:{1}", listTitle, webUrl));
        }

        public void RestoreEachList_Failed(string listTitle, Exception e)
        {
            string strLog = string.Format("RestoreEachList_Failed, listTitle:{0}", listTitle);
            m_Log.WriteInfo(strLog);

            if (e != null)
            {
                //只记录堆栈信息 不上传错误日志
                m_Log.WriteException(LogLevel.Debug, strLog, e);
            }
        }

        public void RestoreWeb_Start(string webUrl)
        {
            m_Log.WriteInfo(string.Format("RestoreWeb_Start, webUrl:{0}", webUrl));
        }

        public void RestoreWeb_End(string webUrl)
        {
            m_Log.WriteInfo(string.Format("RestoreWeb_End, webUrl:{0}", webUrl));
        }

        public void RestoreList_Start(string listTitle, string webUrl)
        {
            m_Log.WriteInfo(string.Format("RestoreList_Start, listTitle:{0}, web:{1}", listTitle, webUrl));
        }

        public void RestoreList_End(string listTitle, string webUrl)
        {
            m_Log.WriteInfo(string.Format("RestoreList_End, listTitle:{0}, web:{1}", listTitle, webUrl));
        }

        /// <summary>
        /// Takes no exception, so only the title is logged and no stack is written.
        /// </summary>
        public void RestoreList_Failed(string listTitle)
        {
            m_Log.WriteInfo(string.Format("RestoreList_Failed, listTitle:{0}", listTitle));
        }

        public void RestoreListItems_Start(string listTitle, string webUrl)
        {
            m_Log.WriteInfo(string.Format("RestoreListItems_Start, listTitle:{0}, webUrl:{1}", listTitle, webUrl));
        }

        public void RestoreListItems_End(string listTitle, string webUrl)
        {
            m_Log.WriteInfo(string.Format("RestoreListItems_End, listTitle:{0}, webUrl:{1}", listTitle, webUrl));
        }

        /// <summary>
        /// The count arrives as text and is forwarded unchanged, since ToString on a string returns
        /// the same text; it is not checked to be a number before it reaches the callback.
        /// </summary>
        public void RestoreListItems_RestoreListCount(string totalListCount)
        {
            m_Log.WriteInfo(
                 string.Format("RestoreListItems_TotalItemCount, totalListCount:{0}",
                     totalListCount));

            ProgressParam progressParam = new ProgressParam()
            {
                m_topic = null,
                m_key = SPConstants.TopicKey_RestoreTotalListItemCount,
                m_value = totalListCount.ToString(),
            };
            EnqueueQueue(progressParam);
        }

        public void CreateList_Start(string listTitle)
        {
            m_Log.WriteInfo(string.Format("CreateList_Start, listTitle:{0}", listTitle));
        }

        public void CreateList_End(string listTitle)
        {
            m_Log.WriteInfo(string.Format("CreateList_End, listTitle:{0}", listTitle));
        }

        public void RestoreListMetaData_Start(string listTitle)
        {
            m_Log.WriteInfo(string.Format("RestoreListMetaData_Start, listTitle:{0}", listTitle));
        }

        public void RestoreListMetaData_End(string listTitle)
        {
            m_Log.WriteInfo(string.Format("RestoreListMetaData_End, listTitle:{0}", listTitle));
        }

        public void RestoreListContentTypes_Start(string listTitle)
        {
            m_Log.WriteInfo(string.Format("RestoreListContentTypes_Start, listTitle:{0}", listTitle));
        }

        public void RestoreListContentTypes_End(string listTitle)
        {
            m_Log.WriteInfo(string.Format("RestoreListContentTypes_End, listTitle:{0}", listTitle));
        }

        public void RestoreListFields_Start(string listTitle)
        {
            m_Log.WriteInfo(string.Format("RestoreListFields_Start, listTitle:{0}", listTitle));
        }

        public void RestoreListFields_End(string listTitle)
        {
            m_Log.WriteInfo(string.Format("RestoreListFields_End, listTitle:{0}", listTitle));
        }

        /// <summary>
        /// Accepts any object as the title; string.Format prints it through its ToString, and a
        /// null prints as an empty string.
        /// </summary>
        public void RestoreListRoleAssignments_Start(object listTitle)
        {
            m_Log.WriteInfo(string.Format("RestoreListRoleAssignments_Start, listTitle:{0}", listTitle));
        }

        public void RestoreListRoleAssignments_End(object listTitle)
        {
            m_Log.WriteInfo(string.Format("RestoreListRoleAssignments_End, listTitle:{0}", listTitle));
        }

        public void RestoreListViews_Start(string listTitle)
        {
            m_Log.WriteInfo(string.Format("RestoreListViews_Start, listTitle:{0}", listTitle));
        }

        public void RestoreListViews_End(string listTitle)
        {
            m_Log.WriteInfo(string.Format("RestoreListViews_End, listTitle:{0}", listTitle));
        }

        public void RestoreSite_Start(string webUrl)
        {
            m_Log.WriteInfo(string.Format("RestoreSite_Start, webUrl:{0}", webUrl));
        }

        public void RestoreSite_End(string webUrl)
        {
            m_Log.WriteInfo(string.Format("RestoreSite_End, webUrl:{0}", webUrl));
        }

        /// <summary>
        /// The single-file restore notifications only log the list, the server-relative URL and the
        /// local path and name.
        /// </summary>
        public void RestoreOneFile_Start(string listTitle, string fileServerRelativeUrl, string localFilePath,
            string localFileName)
        {
            m_Log.WriteInfo(
                string.Format(
                    "RestoreOneFile_Start, listTitle:{0}, fileServerRelativeUrl:{1}, localFilePath:{2}, localFileName:{3}",
                    listTitle, fileServerRelativeUrl, localFilePath, localFileName));
        }

        public void RestoreOneFile_End(string listTitle, string fileServerRelativeUrl, string localFilePath,
            string localFileName)
        {
            m_Log.WriteInfo(
                string.Format(
                    "RestoreOneFile_End, listTitle:{0}, fileServerRelativeUrl:{1}, localFilePath:{2}, localFileName:{3}",
                    listTitle, fileServerRelativeUrl, localFilePath, localFileName));
        }

        public void RestoreOneFile_Failed(string listTitle, string fileServerRelativeUrl, string localFilePath,
            string localFileName)
        {
            m_Log.WriteInfo(
                string.Format(
                    "RestoreOneFile_Failed, listTitle:{0}, fileServerRelativeUrl:{1}, localFilePath:{2}, localFileName:{3}",
                    listTitle, fileServerRelativeUrl, localFilePath, localFileName));
        }
        /// <summary>
        /// Sends a Cancelled message with an empty value to the callback; it returns nothing and
        /// reads no cancellation state.
        /// </summary>
        public void IsJobCanceled()
        {
            ProgressParam progressParam = new ProgressParam()
            {
                m_topic = null,
                m_key = SPConstants.TopicKey_Cancelled,
                m_value = string.Empty,
            };

            EnqueueQueue(progressParam);
        }

    }
}
