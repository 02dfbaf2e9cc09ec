using System;

namespace EvroZa.Util
{
    /// <summary>
    /// Exception handler interface.
    /// </summary>
    public interface IExceptionHandler
    {
        /// <summary>
        /// If need retry task.
        /// </summary>
        /// <param name="ex">Exception</param>
        /// <returns>True means need retry</returns>
        bool Retry(Exception ex);
        /// <summary>
        /// If task should not do, to terminate the task for this exception.
        /// </summary>
        /// <param name="ex">Exception</param>
        /// <returns>True means terminate task, flase means skip error or retry</returns>
        bool TerminateTask(Exception ex);
        /// <summary>
        /// If need terminate task.
        /// </summary>
        void IsTerminateTask();
        /// <summary>
        /// Cancel task.
        /// </summary>
        void CancelTask();
        /// <summary>
        /// If is cancelled.
        /// </summary>
        void IsCanceled();
        /// <summary>
        /// Implementations may write an ExistReason back through the ref argument. The meaning of
        /// the returned bool is set by the handler that ExceptionHandlerFactory loads.
        /// </summary>
        bool GetExistReason(ref Pellara.Office365.Exchange.Ex.ExistReason existReason);
    }
}
