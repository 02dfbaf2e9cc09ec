/*
 * Runs an action with retries and an optional per-attempt timeout, asking ExceptionHandlerFactory
 * after each failure whether to stop, retry or give up. All the work happens inside the private
 * constructor, so DoAction blocks until the action succeeds or an exception is thrown, and the
 * IDisposable it returns holds nothing to release. Each attempt wraps the action in a fresh task
 * object: OneTaskBase runs it inline, while OneTaskThreadInPool runs it on a pool thread and stops
 * waiting after the timeout. A static queue of OneTaskAction entries, guarded by locking the queue
 * itself, is swept to dispose tasks that have completed.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Pellara.Office365.ThreadEx;
using Pellara.Office365.Log;

namespace EvroZa.Util
{
    public class RetryTimeOutHelper : IDisposable
    {
        /// <summary>
        /// Holds OneTaskAction instances whose Task may still be running; TryReleaseTask disposes
        /// only finished ones and keeps the rest for a later sweep.
        /// </summary>
        private static Queue<OneTaskAction> _AllTasks = new Queue<OneTaskAction>();
        /// <summary>
        /// Used for the random pause between attempts; Random.Shared may be called from several
        /// threads at once.
        /// </summary>
        public static Random _random = Random.Shared;
        public static IDisposable DoAction(Action actionToDo,string description,RetryTimeOutParamBuilder retryTimeOutParamters=null)
        {
            // A null parameter set falls back to the static Default, whose values were read from
            // CloudConfig when that field was initialised.
            return new RetryTimeOutHelper(actionToDo, description, retryTimeOutParamters==null?RetryTimeOutParamBuilder.Default:retryTimeOutParamters);
        }
        private class OneTaskBase
        {
            /// <summary>
            /// Holds the first failure of the attempt, either the action's own exception or a
            /// TimeoutException; IsSuccess is simply the absence of one.
            /// </summary>
            public Exception LastException;
            public bool IsSuccess { get
                {
                    return LastException == null;
                } }
            public String Description { get; private set; }
            public int TimeOutInMs { get; private set; }
            /// <summary>
            /// Shared by the worker and the waiting thread so that recording the exception and
            /// releasing the event happen as one step.
            /// </summary>
            protected object _obj=new object();
            protected Action _action;
            public OneTaskBase(Action action,int timeOutInMs,string description)
            {
                this.Description = description;
                this.TimeOutInMs = timeOutInMs;
                this._action = action;
            }
            /// <summary>
            /// Runs the action on the calling thread and captures any exception instead of throwing
            /// it, so TimeOutInMs is not enforced here.
            /// </summary>
            public virtual void Run()
            {
               
                try
                {
                   
                    _action.Invoke();
                }
                catch (Exception ex)
                {
                   
                    LastException = ex;
                }
            }
        }
        private class OneTaskThreadInPool:OneTaskBase
        {
            /// <summary>
            /// Loaned from AutoResetEventPool in the constructor, handed back at the end of Run and
            /// then set to null, so an instance is run once.
            /// </summary>
            private AutoResetEvent _finishedEvent;

            public override void Run()
            {
               
                // The action runs on a pool thread so the caller can stop waiting after the
                // timeout; the worker keeps running in any case and only records its outcome.
                ThreadPool.QueueUserWorkItem(o => 
                {
                  
                    Thread.CurrentThread.Name = this.Description;
                    Exception taskException=null;
                    try
                    {
                        _action.Invoke();
                    }
                    catch(Exception ex)
                    {
                        taskException = ex;
                    }
                    // Under the lock, a worker finishing after the timeout finds _finishedEvent
                    // null and does not set an event already returned to the pool, and it does not
                    // overwrite a TimeoutException already recorded.
                    lock(_obj)
                    {
                        if (taskException != null&&LastException==null)
                        {
                            LastException = taskException;
                        }
                        if (_finishedEvent != null)
                        {
                            _finishedEvent.Set();
                        }
                    }
                });
                // Waits in 300 ms steps and checks the count before adding to it: with TimeOutInMs
                // 1000 the counts checked are 0, 300, 600, 900 and 1200, giving five waits, about
                // 1500 ms, before giving up.
                bool isFinished = false;
                int waitTime = 0;
                int oneStepWaitTime = 300;
                while (true)
                {
                    isFinished=_finishedEvent.WaitOne(oneStepWaitTime);
                    if (isFinished)
                    {
                        break;
                    }
                    if (waitTime > this.TimeOutInMs)
                    {
                        break;
                    }                        
                    waitTime += oneStepWaitTime;                  
                }
                lock (_obj)
                {
                    // A timeout is recorded only when the signal never came and the worker has not
                    // already stored an exception under the same lock.
                    if (!isFinished)
                    {
                        if (LastException == null)
                        {
                            LastException = new TimeoutException();
                        }
                       
                    }
                    AutoResetEventPool.Instance.GiveAutoResetEventBack(_finishedEvent);
                    _finishedEvent = null;
                }
               
            }
            public OneTaskThreadInPool(Action action, int timeOutInMs, string description):base(action, timeOutInMs,  description)
            {
                _finishedEvent = AutoResetEventPool.Instance.LoanAutoResetEvent();
            }
        }
        
        private class OneTaskAction : OneTaskBase
        {
            public int TaskId;
            private Task _task;
           
            public OneTaskAction(Action action, int timeOutInMs, string description):base(action,timeOutInMs,description)
            {
            }
            public override void Run()
            {
                
                Action oneTaskAction = () =>
                {
                      Thread.CurrentThread.Name = this.Description;
                    Exception taskException = null;
                    try
                    {
                        _action.Invoke();
                    }
                    catch (Exception ex)
                    {
                        taskException = ex;
                    }
                    lock(_obj)
                    {
                        if (taskException != null && LastException == null)
                        {
                            LastException = taskException;
                        }
                    }
                };
                bool isFinished = false;
                _task = Task.Run(oneTaskAction);
                TaskId = _task.Id;
                // Waits in 300 ms slices while the counter is below the timeout: with 1000 ms it
                // waits at 0, 300, 600 and 900, about 1200 ms in all, and stops early once a wait
                // reports completion.
                for (int i = 0; i < TimeOutInMs; i += 300)
                {
                    if (isFinished)
                    {
                        break;
                    }
                    isFinished = _task.Wait(300);
                }

               
                lock(_obj)
                {
                    if (!isFinished)
                    {
                        if (LastException == null)
                        {
                            LastException = new TimeoutException();
                        }
                    }
                }
               
            }
            /// <summary>
            /// True when no task was started or the task has reached a final state, which is when
            /// Task.Dispose is allowed.
            /// </summary>
            public bool CanDispose()
            {
                return _task == null || _task.IsCompleted;
            }
            /// <summary>
            /// Disposing a task that is still running throws InvalidOperationException, so callers
            /// check CanDispose first.
            /// </summary>
            public void Dispose()
            {
                if (_task != null && CanDispose())
                {
                    _task.Dispose();
                    _task = null;
                }
                else if (_task != null)
                {
                    throw new InvalidOperationException("can dispose the object.");
                }
            }
        }
        public static void ReleaseAllTask()
        {
            TryReleaseTask();
        }
        /// <summary>
        /// Takes each entry off the front once, disposing finished tasks and putting running ones
        /// back at the end, so after one pass only running tasks remain, in their old order.
        /// </summary>
        private static void TryReleaseTask()
        {
            lock (_AllTasks)
            {
                int count = _AllTasks.Count;
                for (int i = 0; i < count; i++)
                {
                    var oneTaskCheck = _AllTasks.Dequeue();
                    if (oneTaskCheck.CanDispose())
                    {
                        oneTaskCheck.Dispose();
                    }
                    else
                    {
                        _AllTasks.Enqueue(oneTaskCheck);
                    }
                }

            }
        }
        /// <summary>
        /// Sweeps before adding; calling TryReleaseTask inside this lock works because C# locks are
        /// reentrant on the same thread.
        /// </summary>
        private static void AddNeedReleaseTask(OneTaskAction taskAction)
        {
            lock (_AllTasks)
            {
                TryReleaseTask();
                _AllTasks.Enqueue(taskAction);
            }
        }
        public void Dispose()
        {
            
        }
        private RetryTimeOutHelper(Action action, string description, RetryTimeOutParamBuilder retryTimeOutParamters)
        {
            // RetryCount is the total number of attempts: with 3, attempts 1 to 3 run and a third
            // retryable failure leads to the final exception; 0 and 1 both allow one attempt.
            int retryCount = retryTimeOutParamters.RetryCount;
            int currentCount = 1;
            bool isTimeOut = false;             
           
            OneTaskBase taskCurrent;
            while (true)
            {
                // The setting is read on every attempt and a new task object is built each time,
                // since OneTaskThreadInPool has returned its event after one run.
                if (Pellara.Office365.Exchange.Util.Setting.CloudConfig.Instance.UseAnotherThreadForTimeOut)
                {
                    taskCurrent = new OneTaskThreadInPool(action, retryTimeOutParamters.TimeOutInSeconds * 1000, description);
                }
                else
                {
                    taskCurrent = new OneTaskBase(action, retryTimeOutParamters.TimeOutInSeconds * 1000, description);
                }
               
               
                taskCurrent.Run();
                if (taskCurrent.IsSuccess)
                {

                    if (currentCount > 1)
                    {
                        
                        LogFactory.LogInstance.WriteWarning($"{description} is successful after {currentCount} retry.");
                    }
                    return; //success!!!
                }
                else if (ExceptionHandlerFactory.Instance.TerminateTask(taskCurrent.LastException))
                {
                    isTimeOut = true;
                    LogFactory.LogInstance.WriteWarning($"{description} will exist in {currentCount}th retry. details:{string.Format("Message:{0}, StackTrace:{1}", taskCurrent.LastException.Message, taskCurrent.LastException.StackTrace)}.");
                }
                else if (ExceptionHandlerFactory.Instance.Retry(taskCurrent.LastException))
                {
                    LogFactory.LogInstance.WriteWarning($"{description} is failed in {currentCount}th retry. {(currentCount < retryCount ? $"will start {currentCount + 1}th retry." : $"will throw exception after {currentCount} retry.")}. details:{string.Format("Message:{0}, StackTrace:{1}", taskCurrent.LastException.Message, taskCurrent.LastException.StackTrace)}.");
                }
                else
                {
                     LogFactory.LogInstance.WriteWarning("Will stop retry.");
                    if (taskCurrent.LastException is OperationCanceledException)
                    {
                        throw new OperationCanceledException($"can not complete [{description}]. and will not retry 1.", taskCurrent.LastException);
                    }
                    else
                    {
                        throw new Exception($"can not complete [{description}]. and will not retry 2.", taskCurrent.LastException);
                    }

                }

                if (isTimeOut)
                {
                    throw new Pellara.Office365.Exchange.Ex.Office365Exception(taskCurrent.LastException);
                }
                if (currentCount >= retryCount)
                {
                    break;
                }
                // An optional fixed pause in seconds, then a random 30 to 1999 ms pause that
                // spreads retries from parallel callers apart.
                if (retryTimeOutParamters.SleepSecondBeforeRetry > 0)
                {
                    Thread.Sleep(retryTimeOutParamters.SleepSecondBeforeRetry*1000);
                }                
                
                Thread.Sleep(_random.Next(30, 2000));
                currentCount++;
            }
            // Reached only after the last allowed attempt failed with a retryable exception; that
            // exception becomes the inner exception.
            LogFactory.LogInstance.WriteWarning($"{description} is failed after {retryCount} retry.");
            throw new Exception($"can not complete [{description}].",  taskCurrent.LastException);
        }
    }
}
