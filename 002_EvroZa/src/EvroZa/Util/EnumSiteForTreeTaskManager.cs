/*
 * Runs work items either on an Excutor or inline on the calling thread, chosen once in the
 * constructor by the SharePointMultiThread setting. Without an executor every insert runs its
 * action at once, and Wait, ChangeThreadCount and Dispose do nothing. Callers insert tasks, then
 * wait or register a finished event, then dispose.
 */
using Pellara.Office365;
using Pellara.Office365.Exchange.Util.Setting;
using Pellara.Office365.Log;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;

namespace EvroZa.Util
{
    public class EnumSiteForTreeTaskManager : ITaskManager, IDisposable
    {
        private readonly Excutor _excutor;

        public EnumSiteForTreeTaskManager(int initThreadCount, string name, int maxThreadCount = 0)
        {
            if (CloudConfig.Instance.SharePointMultiThread)
            {
                _excutor = new Excutor(initThreadCount, name,maxThreadCount);
            }
        }

        public void Dispose()
        {
            if (_excutor != null)
            {
                _excutor.Dispose();
            }
        }

        public ILog LogInstance { get; set; }
        
        public void InsertBatchTask<T>(IEnumerable<T> items, TaskType taskType, Action<T,int> doAction, string taskDescriptionFormat, params object[] args)
        {
            int indexOfItem = 0;
            foreach (var item in items)
            {

                if (_excutor != null)
                {
                    // The index is copied into a fresh local for each item so every queued closure
                    // keeps its own number; capturing indexOfItem itself would let queued actions
                    // see a later count.
                    int index = indexOfItem++;
                    // The description is built from the same format and arguments for each item,
                    // so all tasks of one batch share one description.
                    _excutor.InsertTask(() => doAction(item,index), taskType, string.Format(taskDescriptionFormat, args));
                }
                else
                {
                    doAction(item, indexOfItem++);
                }
            }
        }

        public void InsertTask(Action doAction, TaskType taskType, string taskDescriptionFormat, params object[] args)
        {
            // The description is logged for each task, whether it is queued or run inline.
            LogFactory.LogInstance.WriteProg(string.Format(taskDescriptionFormat, args));
            if (_excutor != null)
            {
                _excutor.InsertTask(doAction, taskType, (string.Format(taskDescriptionFormat, args)));
            }
            else
            {
                doAction();
            }
        }

        public void Wait()
        {
            if (_excutor != null)
            {
                _excutor.WaitTaskFinishedAndNotExist();
            }
        }

        public void SetFinishedWaitHandle(AutoResetEvent finishedEvent)
        {
            if (_excutor != null)
            {
                _excutor.SetFinishedEventAndIfFinishedThenQuit(finishedEvent);
            }
            else
            {
                // Without an executor all inserted work has already run synchronously, so the
                // event is signalled right away.
                finishedEvent.Set();
            }
        }

        public void ChangeThreadCount()
        {
            if (_excutor != null)
            {
                _excutor.ChangeThreadCount();
            }
        }
    }
}
