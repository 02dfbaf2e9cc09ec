using Pellara.Office365.Exchange.Ex;

namespace EvroZa.Util
{
    public partial class ProgressManager
    {
        /// <summary>
        /// Tells the observers and the log that the job failed as a whole, and why.
        /// </summary>
        public void LogJobFailedWithExistReason(ExistReason existReason)
        {
            // m_topic is left null because EnqueueQueue sets the job-command topic. The value is
            // the reason's ToString text.
            m_Log.WriteWarning(string.Format("Job failed, exist reason:{0}", existReason));
            EnqueueQueue(new ProgressParam()
            {
                m_topic = null,
                m_key = SPConstants.TopicKey_Error_JobRunExecption,
                m_value = existReason.ToString(),
            });
        }
    }
}
