/*
 * Tracks cancellation and termination state for a job and decides, from an exception's type and
 * its inner chain, whether work should be retried or stopped. CancelTask or TerminateTask set the
 * flags, and IsCanceled and IsTerminateTask are polled later to turn that state into a thrown
 * exception. JudgeException sets doesRetry through DoesRetry and then calls the logging and
 * termination hooks.
 */
using Pellara.Office365.Exchange.Ex;
using Pellara.Office365.Log;
using System;


namespace EvroZa.Utils
{
    public partial class DefaultExceptionHandler : Util.IExceptionHandler
    {
        /// <summary>
        /// Cancel the Job
        /// </summary>
        private bool _isCanceled { get; set; }

        /// <summary>
        /// Terminate the current taskset
        /// </summary>
        private bool _isTerminateTask { get; set; }

        /// <summary>
        /// Set by TerminateTask and wrapped when IsTerminateTask throws; CancelTask alone leaves it
        /// unchanged.
        /// </summary>
        private Exception _terminateException { get; set; }

        /// <summary>
        /// Cancel the Job
        /// </summary>
        public void CancelTask()
        {
            // Only the first cancel writes a log entry, so repeated calls log once.
            if (!_isCanceled)
            {
                LogFactory.LogInstance.WriteInfo($"CancelTask, Job is Canceld!!!");
            }

            _isCanceled = true;
            // Setting the terminate flag as well means IsTerminateTask also stops a canceled job.
            _isTerminateTask = true;
        }

        public void IsCanceled()
        {
            if (_isCanceled)
            {
                throw new OperationCanceledException();
            }
        }

        public void IsTerminateTask()
        {
            // Cancellation is checked first, so a canceled job throws OperationCanceledException
            // rather than the wrapped stored exception.
            if (_isCanceled)
            {
                throw new OperationCanceledException();
            }

            if (_isTerminateTask)
            {
                throw new Office365ExistException(_terminateException);
            }
        }

        /// <summary>
        /// Retry to do the action
        /// </summary>
        public bool Retry(Exception ex)
        {
            if (ex as OperationCanceledException != null)
            {
                return false;
            }
            if (ex as Office365ExistException != null)
            {
                return false;
            }
            if (ex as Office365MailboxExistException != null)
            {
                return false;
            }

            // Walks down the inner chain: a wrapper around an OperationCanceledException gives
            // false, and a chain with none of the three types gives true.
            if (ex.InnerException != null)
            {
                return Retry(ex.InnerException);
            }

            return true;
        }

        /// <summary>
        /// Terminated the task
        /// </summary>
        public bool TerminateTask(Exception ex)
        {
            if (ex as OperationCanceledException != null)
            {
                _isCanceled = true;
                _isTerminateTask = true;
                _terminateException = ex;

                return true;
            }
            if (ex as Office365ExistException != null)
            {
                // Clears cancellation, so a later IsTerminateTask throws Office365ExistException
                // wrapping this exception.
                _isCanceled = false;
                _isTerminateTask = true;
                _terminateException = ex;

                return true;
            }
            if (ex.InnerException != null)
            {
                return TerminateTask(ex.InnerException);
            }

            // No match anywhere in the chain leaves all state unchanged.
            return false;
        }
    }

    public static partial class ExceptionHandler
    {

        public static void JudgeException(this Exception e, out bool doesRetry)
        {
            doesRetry = e.DoesRetry();
            e.WriteExceptionToActivityLog();
            e.TerminateAllTask();
        }

        public static void TerminateAllTask(this Exception e)
        {
        }

        public static void WriteExceptionToActivityLog(this Exception e)
        {
        }

    }

    
}
