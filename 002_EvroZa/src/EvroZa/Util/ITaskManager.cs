using Pellara.Office365.Log;
using System;
using System.Collections.Generic;
using System.Threading;

namespace EvroZa.Util
{
    /// <summary>
    /// Task manager interface.
    /// </summary>
    public interface ITaskManager : IDisposable
    {
        /// <summary>
        /// Insert task.
        /// </summary>
        /// <param name="doAction">Function need be done by the task manager.</param>
        /// <param name="taskType">Task type, use for log.</param>
        /// <param name="taskDescriptionFormat">Task description, use for log.</param>
        /// <param name="args">Task format args, use for log.</param>
        void InsertTask(Action doAction, TaskType taskType, string taskDescriptionFormat, params object[] args);
        /// <summary>
        /// Insert batch task.
        /// </summary>
        /// <typeparam name="T">Task item type.</typeparam>
        /// <param name="items">Task items.</param>
        /// <param name="taskType">Task type, use for log.</param>
        /// <param name="doAction">Function need be done by the task manager.</param>
        /// <param name="taskDescriptionFormat">Task description, use for log.</param>
        /// <param name="args">Task format args, use for log.</param>
        void InsertBatchTask<T>(IEnumerable<T> items, TaskType taskType, Action<T, int> doAction, string taskDescriptionFormat, params object[] args);
        /// <summary>
        /// Wait for all tasks to be completed.
        /// </summary>
        void Wait();
        /// <summary>
        /// Set finished event for task manager to notify all tasks are complete.
        /// </summary>
        void SetFinishedWaitHandle(AutoResetEvent finishedEvent);
        /// <summary>
        /// Log instance.
        /// </summary>
        ILog LogInstance { get; set; }
        /// <summary>
        /// Change thread count if thread pool changed.
        /// </summary>
        void ChangeThreadCount();
    }
}
