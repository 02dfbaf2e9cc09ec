/*
 * Exception types for Office 365 jobs, split by how much work they end.
 * Office365MailboxExistException ends one mailbox, while Office365ExistException ends the whole
 * job and carries an ExistReason and a ThreadTerminateReason. Office365Exception is their common
 * base, and wrapping an Office365ExistException in a new one keeps both of its values.
 */
using System;
using Pellara.Office365.ThreadEx;

namespace Pellara.Office365.Exchange.Ex
{
    /// <summary>
    /// Why a job stopped as a whole.
    /// </summary>
    public enum ExistReason
    {
        /// <summary>
        /// Default value, and the value left when the job stop is built from a message and a
        /// terminate reason.
        /// </summary>
        UnKnown,
        InvalidUsernameOrPassword,
        AccessDenied
    }

    public class Office365Exception : Exception
    {
        /// <summary>
        /// Takes the inner exception's message, or a fixed text when it is null.
        /// </summary>
        public Office365Exception(Exception innerException)
            : base(innerException == null ? "Office 365 job error." : innerException.Message, innerException)
        {
        }

        public Office365Exception(string message, Exception innerException = null)
            : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// Stops the job (all its tasks), not only the current task; TerminateReason is ExistThread unless given.
    /// </summary>
    public class Office365ExistException : Office365Exception
    {
        /// <summary>
        /// The reasons are copied only when the inner exception is itself an
        /// Office365ExistException; otherwise ExistReason stays UnKnown and TerminateReason is
        /// ExistThread.
        /// </summary>
        public Office365ExistException(Exception innerException)
            : base(innerException)
        {
            TerminateReason = ThreadTerminateReason.ExistThread;
            var inner = innerException as Office365ExistException;
            if (inner != null)
            {
                ExistReason = inner.ExistReason;
                TerminateReason = inner.TerminateReason;
            }
        }

        /// <summary>
        /// Without a message, the text names the reason, e.g. "Job stopped: AccessDenied.".
        /// </summary>
        public Office365ExistException(ExistReason existReason, string message = null, Exception innerException = null)
            : base(message ?? string.Format("Job stopped: {0}.", existReason), innerException)
        {
            ExistReason = existReason;
            TerminateReason = ThreadTerminateReason.ExistThread;
        }

        /// <summary>
        /// ExistReason stays UnKnown here.
        /// </summary>
        public Office365ExistException(string message, ThreadTerminateReason terminateReason)
            : base(message)
        {
            TerminateReason = terminateReason;
        }

        public ExistReason ExistReason { get; private set; }

        public ThreadTerminateReason TerminateReason { get; private set; }
    }

    /// <summary>
    /// Stops the work on one mailbox.
    /// </summary>
    public class Office365MailboxExistException : Office365Exception
    {
        public Office365MailboxExistException(string message, Exception innerException = null)
            : base(message, innerException)
        {
        }
    }
}
