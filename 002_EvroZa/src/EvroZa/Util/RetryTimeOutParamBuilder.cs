/*
 * Holds retry settings for one call: attempt count and timeout come from CloudConfig at
 * construction, with no extra pause before retries, and callers may change any property
 * afterwards. Default is built once and shared by every caller passing null.
 */
using Pellara.Office365.Exchange.Util.Setting;

namespace EvroZa.Util
{
    public class RetryTimeOutParamBuilder
    {
        public static RetryTimeOutParamBuilder Default = new RetryTimeOutParamBuilder();

        public int RetryCount { get; set; }
        public int TimeOutInSeconds { get; set; }
        public int SleepSecondBeforeRetry { get; set; }

        public RetryTimeOutParamBuilder()
        {
            RetryCount = CloudConfig.Instance.SharePointRetryMaxCount;
            TimeOutInSeconds = CloudConfig.Instance.SharePointNormalRequestTimeOutInSecond;
            SleepSecondBeforeRetry = 0;
        }
    }
}
