/*
 * Writes timestamped, level-tagged lines to an append-mode log file that is opened lazily. The log
 * directory comes from a registry value when one is set, otherwise a Logs folder under the
 * application base directory, and the file name comes from the executing module's name. Trace
 * filters by level before opening anything, then formats and writes each line while holding a
 * mutex. Dispose or the finalizer closes the stream and clears the initialized flag, so a later
 * Trace reopens the file.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Diagnostics;
using System.Threading;
using Microsoft.Win32;

namespace CTraceLog
{
    public class TraceLog : IDisposable
    {
        private const string sD2DInstallPathRegKey = @"SOFTWARE\CA\CA PellaRa D2D\InstallPath";
        /// <summary>
        /// Stays false when opening fails, so the next Trace call tries Initialize again.
        /// </summary>
        private bool m_bInitialzied = false;
        private Mutex m_WriteMutex = new Mutex();
        private String m_sLogFilePath = "";
        private String m_sLogFileName = "";
        private FileStream m_FileStream = null;
        private StreamWriter m_StreamWriter = null;
        /// <summary>
        /// Messages whose level number is above this are dropped; lower numbers are more severe, so
        /// a threshold of TRC_INFO (2) skips TRC_DEBUG (3), and the default passes all four.
        /// </summary>
        private int m_iLogLevel = (int)CTraceLog.TraceLog.LogLevel.TRC_DEBUG;
        public enum LogLevel : int
        {
            TRC_ERROR = 0,
            TRC_WARNING = 1,
            TRC_INFO = 2,
            TRC_DEBUG = 3
        };
        public TraceLog()
        {
            Initialize();
        }
         ~TraceLog()
        {
            UnInitialize();
        }
        public void Dispose()
        {
            UnInitialize();
        }
        private long Initialize()
        {
            if (m_bInitialzied == false)
            {
                GetLogConfigFromRegistryTable();
                String sFilePath = AppContext.BaseDirectory;
                int i = 0;
                if (m_sLogFilePath.Length == 0)
                {
                    // When BaseDirectory ends with a separator, as it usually does, this cut keeps
                    // the whole directory and Logs is added beneath it.
                    i = sFilePath.LastIndexOf(Path.DirectorySeparatorChar);
                    m_sLogFilePath = sFilePath.Substring(0, i + 1);
                    m_sLogFilePath += "Logs" + Path.DirectorySeparatorChar;
                }
                Module myModule = Assembly.GetExecutingAssembly().GetModules()[0];
                m_sLogFileName = myModule.Name;
                if (m_sLogFileName == null)
                    m_sLogFileName = "MonadMgrDll.log";
                else
                {
                    // Keeps the name up to and including the first dot and appends log, so
                    // MonadMgrDll.dll becomes MonadMgrDll.log.
                    i = m_sLogFileName.IndexOf('.');
                    m_sLogFileName = m_sLogFileName.Substring(0, i + 1) + "log";
                }
                if (!Directory.Exists(m_sLogFilePath))
                    Directory.CreateDirectory(m_sLogFilePath);
                try
                {
                    // Append mode keeps earlier entries; FileShare.None makes the handle
                    // exclusive, so a second opener of the same file fails here and returns -1.
                    m_FileStream = new FileStream(m_sLogFilePath + m_sLogFileName, FileMode.Append, FileAccess.Write, FileShare.None);
                    m_StreamWriter = new StreamWriter(m_FileStream, Encoding.UTF8);
                    m_StreamWriter.AutoFlush = true;
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                    return -1;
                }
                m_bInitialzied = true;
            }
            return 0;
        }
        private void UnInitialize()
        {
            if (m_bInitialzied)
            {
                if (m_StreamWriter != null)
                {
                    m_StreamWriter = null;
                }
                if (m_FileStream != null)
                {
                    m_FileStream.Close();
                    m_FileStream = null;
                }
                m_bInitialzied = false;
            }
        }
        public void SetLogLevel(int iLogLevel)
        {
            m_iLogLevel = iLogLevel;
        }
        /// <summary>
        /// Appends a Logs folder to the registry Path value, adding a backslash only when one is
        /// missing: D:\App and D:\App\ both give D:\App\Logs\. Leaves the path unchanged when the
        /// key or value is absent, and always returns 0.
        /// </summary>
        public long GetLogConfigFromRegistryTable()
        {
            RegistryKey rk = Registry.LocalMachine;
            if (rk != null)
            {
                using RegistryKey rkSub = rk.OpenSubKey(sD2DInstallPathRegKey);
                if (rkSub != null)
                {
                   String sValue = (String)rkSub.GetValue("Path");
                   if (sValue != null)
                   {
                       if (((sValue.LastIndexOf('\\') + 1) == sValue.Length))
                           m_sLogFilePath = sValue + @"Logs\";
                       else
                           m_sLogFilePath = sValue + @"\Logs\";
                   }
                }
            }
            return 0;
        }
        public long Trace(int iLogLevel, string sFormat, params object[] objs)
        {
            // The level check runs before Initialize, so suppressed messages never open the file.
            if (iLogLevel > m_iLogLevel)
                return 0;
            Initialize();
            m_WriteMutex.WaitOne();
            try
            {
                String sLogLevel = "";
                switch ((CTraceLog.TraceLog.LogLevel)iLogLevel)
                {
                    case CTraceLog.TraceLog.LogLevel.TRC_ERROR:
                        sLogLevel = "[ERR]";
                        break;
                    case CTraceLog.TraceLog.LogLevel.TRC_WARNING:
                        sLogLevel = "[WRN]";
                        break;
                    case CTraceLog.TraceLog.LogLevel.TRC_INFO:
                        sLogLevel = "[INF]";
                        break;
                    case CTraceLog.TraceLog.LogLevel.TRC_DEBUG:
                        sLogLevel = "[DBG]";
                        break;
                }
                String sDisplay = String.Format(sFormat, objs);
                // Year-month-day, then the culture's long time pattern, then the tag and the
                // message, separated by commas.
                String sTraceStr = DateTime.Now.ToString("yyy-MM-dd ") +
                        DateTime.Now.ToString("T") + ", " + sLogLevel + ", " + sDisplay;
                m_StreamWriter.WriteLine(sTraceStr);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                return -1;
            }
            finally
            {
                m_WriteMutex.ReleaseMutex();
            }
            return 0;
        }
    }
}
