/*
 * Holds the settings of SharePoint jobs in one process-wide instance whose properties start with
 * working defaults and may be changed by callers. LogConfigToLogFile writes the current values of
 * that instance to the log in one line, labelled with the job type. SharePointConfig names the
 * default exception handler to load, by assembly file and type name.
 */
using System.IO;
using Pellara.Office365.Log;

namespace Pellara.Office365.Exchange.Util.Setting
{
    public enum JobType
    {
        Backup,
        Restore
    }

    /// <summary>
    /// Settings of the SharePoint jobs, with their working defaults.
    /// </summary>
    public class CloudConfig
    {
        /// <summary>
        /// Created once with the class and shared by every job in the process.
        /// </summary>
        public static CloudConfig Instance { get; } = new CloudConfig();

        /// <summary>
        /// The default is a Logs folder beside the product's assemblies, resolved when the instance
        /// is created.
        /// </summary>
        public string LogFolder { get; set; } = Path.Combine(FactoryBase.LibPath, "Logs");

        /// <summary>
        /// Defaults to 4.
        /// </summary>
        public int SharepointListMaxThreadCount { get; set; } = 4;

        public int SharepointEnumSiteForTreeThreadCount { get; set; } = 4;

        public int SharePointDownloadInitThreadCount { get; set; } = 2;

        public int SharePointDownloadMaxThreadCount { get; set; } = 4;

        public bool SharePointMultiThread { get; set; } = true;

        public int SharePointRetryMaxCount { get; set; } = 3;

        /// <summary>
        /// Seconds, so the default of 180 allows three minutes per ordinary request.
        /// </summary>
        public int SharePointNormalRequestTimeOutInSecond { get; set; } = 180;

        public int SharePointDownloadAndUploadFileTimeOut { get; set; } = 600;

        public int SharePointLoadListItemCountInCAML { get; set; } = 500;

        /// <summary>
        /// True for an on-premises server, false for SharePoint Online; set from the site URL when a pool is made.
        /// </summary>
        public bool SharePointLocalServer { get; set; }

        /// <summary>
        /// Defaults to false.
        /// </summary>
        public bool UseAnotherThreadForTimeOut { get; set; } = false;

        public SharePointSetting SharePointConfig { get; } = new SharePointSetting();

        /// <summary>
        /// Reads Instance at call time, so values changed after start are the ones logged.
        /// SharePointConfig is not part of the line.
        /// </summary>
        public static void LogConfigToLogFile(JobType jobType)
        {
            var c = Instance;
            LogFactory.LogInstance.WriteInfo(string.Format(
                "Config for {0}: ListMaxThreadCount={1}, EnumSiteForTreeThreadCount={2}, DownloadInitThreadCount={3}, DownloadMaxThreadCount={4}, MultiThread={5}, RetryMaxCount={6}, NormalRequestTimeOutInSecond={7}, DownloadAndUploadFileTimeOut={8}, LoadListItemCountInCAML={9}, LocalServer={10}, UseAnotherThreadForTimeOut={11}, LogFolder={12}",
                jobType, c.SharepointListMaxThreadCount, c.SharepointEnumSiteForTreeThreadCount, c.SharePointDownloadInitThreadCount,
                c.SharePointDownloadMaxThreadCount, c.SharePointMultiThread, c.SharePointRetryMaxCount, c.SharePointNormalRequestTimeOutInSecond,
                c.SharePointDownloadAndUploadFileTimeOut, c.SharePointLoadListItemCountInCAML, c.SharePointLocalServer, c.UseAnotherThreadForTimeOut, c.LogFolder));
        }
    }

    public class SharePointSetting
    {
        /// <summary>
        /// The handler type is given by assembly file and full type name, not loaded here.
        /// </summary>
        public TypeElementCollection ExceptionHandler { get; } = new TypeElementCollection
        {
            Default = new TypeElement { Assembly = "EvroZa.dll", TypeFullName = "EvroZa.Utils.DefaultExceptionHandler" }
        };
    }

    public class TypeElementCollection
    {
        public TypeElement Default { get; set; }

        /// <summary>
        /// Returns Default as set, so it is null if Default was cleared.
        /// </summary>
        public TypeElement GetDefaultElement()
        {
            return Default;
        }
    }

    /// <summary>
    /// A type loaded by reflection: the assembly file (in FactoryBase.LibPath) and the type's full name.
    /// </summary>
    public class TypeElement
    {
        public string Assembly { get; set; }

        public string TypeFullName { get; set; }
    }
}
