/*
 * Runs queued actions as Tasks, which one dedicated background thread dispatches while limiting
 * how many run at once. InsertTask queues an action in the inner task manager and wakes the loop.
 * The loop, woken by an insert, a finished task or a one-second timeout, starts as many queued
 * tasks as free slots allow, taking them from the first non-empty TaskType queue. Insert, wait,
 * quit and Dispose each block first until that thread has started. Callers wait for the work to
 * drain with WaitTaskFinishedAndNotExist, or ask the loop to exit afterwards through
 * SetFinishedEventAndIfFinishedThenQuit or Dispose.
 */
using Pellara.Office365;
using Pellara.Office365.Log;
using Pellara.Office365.ThreadEx;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace EvroZa.Util
{
    class Excutor : IDisposable
    {
        /// <summary>
        /// initThreadCount is the starting limit on parallel tasks. maxThreadCount, when above
        /// zero, is the limit that ChangeThreadCount switches to later. The events array holds the
        /// insert event and the per-task finish event, so WaitAny wakes on new work or on a
        /// completed task.
        /// </summary>
        internal Excutor(int initThreadCount, string name, int maxThreadCount = 0)
        {
            this.Name = name;
            this._excutorTaskManager = new ExcutorTaskManager(initThreadCount, name);
            this._events = new AutoResetEvent[] { this._insertEvent, this._eachTaskFinishedEvent.Event};
            this._thread = new Thread(this.ThreadPool);
            this._thread.Name = string.Format("ExecutorThreadPool_{0}", name);
            this._thread.Start();

            this._maxThreadCount = maxThreadCount;
        }

        /// <summary>
        /// Applies only when a positive maximum was given. The new limit takes effect on the loop's
        /// next RunTask; running tasks are not stopped.
        /// </summary>
        public void ChangeThreadCount()
        {
            if (this._maxThreadCount > 0)
            {
                this._excutorTaskManager.ChangeThreadCount(this._maxThreadCount);
            }
        }

        /// <summary>
        /// Returns at once when nothing has ever been inserted. Otherwise it blocks on the
        /// manual-reset event that the loop sets once finished plus skipped equals the total.
        /// InsertTask resets that event before queuing, so a call made right after an insert also
        /// waits for that task.
        /// </summary>
        public void WaitTaskFinishedAndNotExist()
        {
            this.WaitInternalThreadRunning();
            bool noTasks;
            lock (this._taskManagerLock)
            {
                this._excutorTaskManager.IsAllTaskIsFinished(out noTasks);
            }
            if (!noTasks)
            {
                this._internalWaitingTaskFinished.Wait();
            }
        }

        /// <summary>
        /// Expects the work to be done already: if tasks exist and not all are finished or skipped,
        /// it throws instead of waiting. It then asks the loop to terminate and quit. It waits for
        /// the loop's final finished signal and for the thread to exit, and only then releases the
        /// wait handles.
        /// </summary>
        public void Dispose() {
            LogFactory.LogInstance.WriteInfo(string.Format("{0} Dispose.", this.Name));
            this.WaitInternalThreadRunning();

            lock (this._taskManagerLock)
            {
                {
                    bool isNoTasks = false;
                    bool isFinished = this._excutorTaskManager.IsAllTaskIsFinished(out isNoTasks);
                    if (!isFinished && !isNoTasks)
                    {
                        throw new InvalidOperationException("Internal error. Please check the log files under \\Engine\\Logs\\Office365.");
                    }
                }
                // The loop passes ExistThread to the manager on its next pass. From then on the
                // manager refuses inserts, and RunTask counts any task it dequeues as skipped.
                this._terminateReason = ThreadTerminateReason.ExistThread;
                this._quitAfterAllTaskFinished = true;
            }

            this._internalWaitingTaskFinished.Wait();

            this._waitingInterThreadEnd.WaitOne();

            this._internalWaitingTaskFinished.Dispose();
            this._internalWaitingTaskFinished = null;
            this._waitingInterThreadEnd.Dispose();
            this._waitingInterThreadEnd = null;

            this._threadRunning.Dispose();
            this._threadRunning = null;
        }

        /// <summary>
        /// If the loop has already ended, the event is set at once, and a null event is ignored.
        /// Otherwise the event is registered, and the loop sets it as it exits. The quit flag makes
        /// the loop exit at its next pass where all tasks are finished or none were ever inserted.
        /// </summary>
        public void SetFinishedEventAndIfFinishedThenQuit(AutoResetEvent finishedEvent) {
            LogFactory.LogInstance.WriteInfo(string.Format("{0} SetFinishedEventAndIfFinishedThenQuit.", this.Name));
            this.WaitInternalThreadRunning();

            // The loop does its final set-and-clear sweep under this same lock. A registration
            // therefore either lands before the sweep and is set there, or sees _threadEnded and
            // is set here.
            lock (this._waitingEvent)
            {
                if (this._threadEnded)
                {
                    if (finishedEvent != null)
                    {
                        finishedEvent.Set();
                    }
                    return;
                }

                this._waitingEvent.Add(finishedEvent);
            }
                

            //if there had no any tasks at waiting unfinished tasks
            this._quitAfterAllTaskFinished = true;
        }

        /// <summary>
        /// Blocks until the loop's first pass has set _threadRunning, so no caller acts on the
        /// manager before the worker thread is alive.
        /// </summary>
        private void WaitInternalThreadRunning() {
            if (!this._threadRunning.IsSet)
            {
                this._threadRunning.Wait();
            }
        }

        /// <summary>
        /// The finished event is reset inside the lock before queuing, so a concurrent waiter
        /// cannot see a stale finished state. The insert event is set after the lock is released,
        /// which wakes the loop at once instead of after its one-second timeout.
        /// </summary>
        public void InsertTask(Action action, TaskType taskType, string taskName)
        {
            this.WaitInternalThreadRunning();
            lock (this._taskManagerLock)
            {
                if (this._excutorTaskManager == null || this._threadEnded)
                {
                    throw new InvalidOperationException("the task manger is null, please notice your call way. Maybe the way is wrong.");
                }
                this._internalWaitingTaskFinished.Reset();
                this._excutorTaskManager.InsertTask(action, taskType, taskName, this._eachTaskFinishedEvent);
            }
            this._insertEvent.Set();
        }

        private void ThreadPool()
        {
            while (true)
            {
                if (!this._threadRunning.IsSet)
                {
                    this._threadRunning.Set();
                }

                var events = this._events;
                // The one-second timeout makes the loop re-check the quit flag and counters even
                // when neither event fires.
                WaitHandle.WaitAny(events, 1000);
                lock (this._taskManagerLock)
                {
                    // Passes on any termination reason that Dispose requested. UnKnown leaves the
                    // manager's state unchanged.
                    this._excutorTaskManager.Terminate(this._terminateReason);

                    var noUnfinishedTasks = false;
                    // Finished means finished plus skipped equals a nonzero total, for example 5
                    // inserted, 4 finished and 1 skipped. Without the quit flag the loop keeps
                    // running and waits for more inserts.
                    if (this._excutorTaskManager.IsAllTaskIsFinished(out noUnfinishedTasks))
                    {
                        if (this._quitAfterAllTaskFinished)
                        {
                            this._threadEnded = true;
                        }

                        this._internalWaitingTaskFinished.Set();
                        if (!this._quitAfterAllTaskFinished)
                        {
                            continue;
                        }
                        break;
                    }
                    else if (noUnfinishedTasks && this._quitAfterAllTaskFinished)
                    {
                        this._threadEnded = true;
                        this._internalWaitingTaskFinished.Set();
                        break;
                    }

                    // Work is still pending, so waiters are held back before more tasks are
                    // started.
                    this._internalWaitingTaskFinished.Reset(); 
                    this._excutorTaskManager.RunTask();
                }

            }

            LogFactory.LogInstance.WriteInfo(string.Format("{0} Threading finished.", this.Name));

            // A task can still reach its finishedEvent.Set after its counters show it finished.
            // TaskEvent checks disposal under its lock, so that late Set does nothing instead of
            // touching a disposed handle.
            this._insertEvent.Dispose();
            _eachTaskFinishedEvent.Dispose();
            // Dispose waits on this signal before it releases the remaining handles.
            this._waitingInterThreadEnd.Set();
            lock (this._waitingEvent)
            {
                foreach (var item in this._waitingEvent)
                {
                    item.Set();
                }
                this._waitingEvent.Clear();
            }
            
        }

        /// <summary>
        /// Wraps the shared per-task finish event. Set and Dispose share one lock, so completing
        /// Tasks can signal while the loop disposes the event. A second Dispose does nothing.
        /// </summary>
        class TaskEvent : IDisposable
        {
            public bool IsDisposed { get; private set; }
            public AutoResetEvent Event { get; private set; }
            LockObject _lock = new LockObject();
            public TaskEvent(bool initStatus)
            {
                this.Event = new AutoResetEvent(initStatus);
                this.IsDisposed = false;
            }

            public void Dispose() {
                lock (this._lock)
                {
                    if (!this.IsDisposed)
                    {
                        this.IsDisposed = true;
                        this.Event.Dispose();
                        this.Event = null;
                    }
                }
            }

            internal void Set()
            {
                lock (this._lock)
                {
                    if (!this.IsDisposed)
                    {
                        this.Event.Set();
                    }
                }
            }
        }

        private ExcutorTaskManager _excutorTaskManager;
        private readonly string Name;
        
        /// <summary>
        /// Holds one FIFO queue per TaskType and the progress counters. Tasks complete on pool
        /// threads, so the counters and queues are guarded by locking the tasks dictionary; the
        /// outer Excutor serialises inserts and dispatch with its own lock.
        /// </summary>
        class ExcutorTaskManager
        {
            internal ExcutorTaskManager(int threadCount, string name)
            {
                this.Name = name;
                this._threadCount = threadCount;
                this.ExcutorTaskTypeSequence = new List<TaskType>(8);

                // Enum.GetValues returns the values sorted by their underlying values, so this
                // list fixes the priority order that GetToRunTask uses.
                foreach (var item in Enum.GetValues(typeof(TaskType)))
                {
                    this.ExcutorTaskTypeSequence.Add((TaskType)item);
                }
            }

            private int _threadCount;

            private readonly List<TaskType> ExcutorTaskTypeSequence;

            private readonly string Name;
            private ILog _log;
            public ILog LogInstance
            {
                // Falls back to the global log when no instance has been assigned.
                get { return this._log == null ? LogFactory.LogInstance : this._log; }
                set { this._log = value; }
            }

            /// <summary>
            /// The counters keep this invariant: waiting = All - Finished - Running - Skip, with
            /// failed tasks counted as finished.
            /// </summary>
            private int AllTaskCount = 0;
            private int RunningTaskCount = 0;
            private int SkipTaskCount = 0;
            private int FinishedTaskCount = 0;
            /// <summary>
            /// Once set to a reason other than UnKnown, it is never reset here. It blocks inserts
            /// and makes RunTask skip the remaining tasks.
            /// </summary>
            private ThreadTerminateReason _isTerminated = ThreadTerminateReason.UnKnown;
            /// <summary>
            /// Bit 0x10 records that the finished state was seen and bit 0x01 that the total was
            /// logged; see IsAllTaskIsFinished.
            /// </summary>
            private int isTaskUnFinishedAndNoOutput = 0;

            private Dictionary<TaskType, Queue<ExecuteTask>> tasks = new Dictionary<TaskType, Queue<ExecuteTask>>();
            private LockObject _lockObjForCanceled = new LockObject();

            internal void ChangeThreadCount(int newThreadCount)
            {
                lock (this.tasks)
                {
                    this._threadCount = newThreadCount;
                }
            }

            /// <summary>
            /// Only a real reason overwrites the state. The loop passes UnKnown on each pass where
            /// no stop was requested, and that value leaves any reason set by a task intact.
            /// </summary>
            internal void Terminate(ThreadTerminateReason terminateReason)
            {
                if (terminateReason != ThreadTerminateReason.UnKnown)
                    this._isTerminated = terminateReason;
            }

            public ExecuteTask InsertTask(Action action, TaskType taskType, string taskName, TaskEvent finishedEvent)
            {
                lock (this._lockObjForCanceled)
                {
                    if (this._isTerminated != ThreadTerminateReason.UnKnown)
                    {
                        throw new Pellara.Office365.Exchange.Ex.Office365ExistException("Job is terminated, can not insert task.", this._isTerminated);
                    }
                }

                ExecuteTask executeTask = new ExecuteTask(taskType, taskName);
                // The Task is created unstarted; it runs only when RunTask dequeues it and calls
                // Run.
                Task task = new Task(() => {
                    try
                    {
                        action();
                        executeTask.TaskResult = ExecuteResult.Success;
                    }
                    catch (Pellara.Office365.Exchange.Ex.Office365ExistException existEx)
                    {
                        this._isTerminated = existEx.TerminateReason;
                        this.LogInstance.WriteWarning(string.Format("job is terminate:{0}", existEx.TerminateReason));
                        throw;
                    }
                    catch (Exception ex)
                    {
                        executeTask.SetException(ex);
                        LogFactory.LogInstance.WriteException(LogLevel.Error, taskName, ex, true, false);
                        throw;
                    }
                    finally
                    {
                        // The counters are updated before the loop is woken, so the loop sees this
                        // completion when it re-checks.
                        lock (this.tasks)
                        {
                            this.FinishedTaskCount++;
                            this.RunningTaskCount--;
                            this.OutputTaskInformation("TaskCompleted");
                        }

                        finishedEvent.Set();
                    }
                });
                executeTask.Task = task;
                this.AddExecuteTask(executeTask);
                return executeTask;
            }

            /// <summary>
            /// Creates the queue for a TaskType on first use and raises the total that the finished
            /// checks compare against.
            /// </summary>
            private void AddExecuteTask(ExecuteTask executeTask) {

                lock (this.tasks)
                {
                    Queue<ExecuteTask> tasksInType;
                    if (!this.tasks.TryGetValue(executeTask.TaskType, out tasksInType))
                    {
                        tasksInType = new Queue<ExecuteTask>();
                        this.tasks.Add(executeTask.TaskType, tasksInType);
                    }
                    tasksInType.Enqueue(executeTask);
                    this.AllTaskCount++;

                    this.OutputTaskInformation("AddTask");
                }
               
            }

            /// <summary>
            /// Example: 10 inserted, 3 finished, 2 running and 1 skipped leaves 4 waiting.
            /// </summary>
            private int GetWaitingTaskCount() {
                return this.AllTaskCount - this.FinishedTaskCount - this.RunningTaskCount - this.SkipTaskCount;
            }

            /// <summary>
            /// Returns the head of the first non-empty queue in priority order, so a
            /// higher-priority type always runs ahead of queued lower ones.
            /// </summary>
            private ExecuteTask GetToRunTask()
            {
                Queue<ExecuteTask> execuTasks;
                foreach (var item in this.ExcutorTaskTypeSequence)
                {
                    if (this.tasks.TryGetValue(item, out execuTasks) && execuTasks.Count > 0)
                    {
                        return execuTasks.Dequeue();
                    }
                }
                return null;
            }

            /// <summary>
            /// Fills the free slots. With a limit of 4 and 1 task running, up to 3 tasks start. A
            /// limit of zero or below runs one task at a time: it starts one only when none is
            /// running.
            /// </summary>
            public void RunTask()
            {
                lock (this.tasks)
                {
                    var waitRunCount = this._threadCount - this.RunningTaskCount;

                    if (this._threadCount <= 0)
                    {
                        if (this.RunningTaskCount > 0)
                        {
                            waitRunCount = 0;
                        }
                        else
                        {
                            waitRunCount = 1;
                        }
                            
                    }

                    for (int i = 0; i < waitRunCount; i++)
                    {
                        if (this.GetWaitingTaskCount() <= 0)
                        {
                            break;
                        }

                        var runTask = this.GetToRunTask();

                        // After termination each dequeued task is dropped and counted as skipped,
                        // which uses up a slot of this pass. Later passes skip the rest, so the
                        // totals still balance and the loop can finish.
                        lock (this._lockObjForCanceled)
                        {
                            if (this._isTerminated != ThreadTerminateReason.UnKnown)
                            {
                                this.SkipTaskCount++;
                                continue;
                            }
                        }

                        this.RunningTaskCount++;

                        this.OutputTaskInformation("RunTask");
                        this.LogInstance.WriteLog(LogLevel.Prog, "Progress", "will run {0}/{1} task.", this.FinishedTaskCount + this.RunningTaskCount, this.AllTaskCount);
                        // RunningTaskCount is raised before the start, so the decrement in the
                        // task's finally block always has a matching increment.
                        runTask.Run();
                    }
                }
            }

            public void OutputTaskInformation(string prefix)
            {
                string progMsg = null;
                
                lock (this.tasks)
                {
                    progMsg = string.Format(
                                "{4}.All task count:{0}, finished task count:{1}, running task count :{2}, Skip task count:{3}.",
                                this.AllTaskCount,
                                this.FinishedTaskCount,
                                this.RunningTaskCount,
                                this.SkipTaskCount,
                                prefix);
                }

                LogFactory.LogInstance.WriteProg(progMsg);
            }

            /// <summary>
            /// Trace of the log-once flags: at the first finished check, 0 | 0x10 = 0x10, so the
            /// total is logged and the flags become 0x11. Later checks give 0x11 and do not log.
            /// Any unfinished check resets the flags to 0, so a new batch logs its total again.
            /// </summary>
            public bool IsAllTaskIsFinished(out bool noTasks) {
                lock (this.tasks)
                {
                    var isFinished = this.AllTaskCount == this.FinishedTaskCount + this.SkipTaskCount && this.AllTaskCount != 0;
                    if (isFinished)
                    {
                        this.isTaskUnFinishedAndNoOutput = this.isTaskUnFinishedAndNoOutput | 0x10;
                        if (this.isTaskUnFinishedAndNoOutput == 0x10)
                        {
                            this.LogInstance.WriteLog(LogLevel.Debug, string.Format("{0}.Total task count: {1}", this.Name, this.AllTaskCount));
                            this.isTaskUnFinishedAndNoOutput = this.isTaskUnFinishedAndNoOutput | 0x01;
                        }
                    }
                    else
                    {
                        this.isTaskUnFinishedAndNoOutput = 0;
                    }

                    // True only when nothing has ever been inserted; an empty manager never counts
                    // as finished.
                    noTasks = this.AllTaskCount == 0;
                    return isFinished;
                }
            }

            public bool NoRunningTask()
            {
                lock (this.tasks)
                {
                    return this.RunningTaskCount == 0;
                }
                
            }
        }

        enum ExecuteResult { 
            None,
            Success,
            Failed,
            Canceled
        }

        interface IExecuteTask { 
            string TaskName { get; }
            System.Exception TaskException { get; }
            ExecuteResult TaskResult { get; }
            TaskType TaskType { get; }
        }

        interface IExecuteTaskEx : IExecuteTask
        {
            void Run();
            void SetException(System.Exception e);
        }

       

        /// <summary>
        /// Pairs queue metadata with its Task. The wrapper sets TaskResult to Success, and
        /// SetException sets it to Failed.
        /// </summary>
        class ExecuteTask : IExecuteTaskEx
        {
            public Task Task { get; set; }
            public TaskType TaskType { get; set; }
            public string TaskName { get; set; }

            public System.Exception TaskException { get; set; }
            public ExecuteResult TaskResult { get; set; }

            public ExecuteTask(TaskType taskType, string taskName)
            {
                this.TaskType = taskType;
                this.TaskName = taskName;
            }

            /// <summary>
            /// Throws ArgumentException when no Task has been attached. Task.Start also throws if
            /// the Task was already started, so each ExecuteTask can run only once.
            /// </summary>
            public void Run()
            {
                if (this.Task == null)
                {
                    throw new ArgumentException("Please set task first.");
                }

                this.Task.Start();
            }

            public void SetException(System.Exception e)
            {
                this.TaskException = e;
                this.TaskResult = ExecuteResult.Failed;
            }
        }

        /// <summary>
        /// Manual reset: the loop sets it when work drains, and inserts and pending passes clear
        /// it. WaitTaskFinishedAndNotExist and Dispose block on it.
        /// </summary>
        private ManualResetEventSlim _internalWaitingTaskFinished = new ManualResetEventSlim(false);

        private AutoResetEvent _insertEvent = new AutoResetEvent(false);
        private TaskEvent _eachTaskFinishedEvent = new TaskEvent(false);
        /// <summary>
        /// Events to set when the loop exits, guarded by locking the list itself.
        /// </summary>
        private List<AutoResetEvent> _waitingEvent = new List<AutoResetEvent>();
        private Thread _thread;
        private AutoResetEvent[] _events;
        private ManualResetEventSlim _threadRunning = new ManualResetEventSlim(false);
        private LockObject _threadRunningLockObj = new LockObject();
        private readonly LockObject _taskManagerLock = new LockObject();
        /// <summary>
        /// Written by the loop under _taskManagerLock once it decides to exit; after that,
        /// InsertTask throws and SetFinishedEventAndIfFinishedThenQuit signals at once.
        /// </summary>
        private bool _threadEnded = false;
        private ThreadTerminateReason _terminateReason = ThreadTerminateReason.UnKnown;
        private bool _quitAfterAllTaskFinished = false;

        private AutoResetEvent _waitingInterThreadEnd = new AutoResetEvent(false);
        private readonly int _maxThreadCount;
    }
}
