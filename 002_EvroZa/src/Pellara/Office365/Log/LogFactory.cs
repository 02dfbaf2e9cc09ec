/*
 * Formats log messages and appends each one as a timestamped line to a file named by the current
 * asynchronous flow. LogFactory hands out one shared FileLog. Its Write* methods resolve their
 * arguments through Format, WriteException builds its text from the exception chain, and both end
 * in Write. Write reads ThreadData.LogFileNameSuffix on every call, so a job must set the suffix
 * before it logs. An IO or access error drops the line.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;

namespace Pellara.Office365.Log
{
    public enum LogLevel
    {
        Debug,
        Prog,
        Info,
        Warning,
        Error,
        Critical,
        /// <summary>
        /// INFO and ERROR are aliases that hold the same values as Info and Error, so they compare
        /// equal to them.
        /// </summary>
        INFO = Info,
        ERROR = Error
    }

    /// <summary>
    /// Names the log file of the current job: each job's thread, and the work it hands on, keeps its own.
    /// </summary>
    public static class ThreadData
    {
        /// <summary>
        /// AsyncLocal copies the value into work started after it is set, but a value set inside an
        /// awaited method or a child task does not flow back to the caller.
        /// </summary>
        private static readonly AsyncLocal<string> _logFileNameSuffix = new AsyncLocal<string>();
        private static readonly AsyncLocal<string> _jobId = new AsyncLocal<string>();

        public static string LogFileNameSuffix { get { return _logFileNameSuffix.Value; } set { _logFileNameSuffix.Value = value; } }

        public static string JobId { get { return _jobId.Value; } set { _jobId.Value = value; } }
    }

    public interface ILog
    {
        void WriteDebug(string format, params object[] args);
        void WriteProg(string format, params object[] args);
        void WriteInfo(string format, params object[] args);
        void WriteWarning(string format, params object[] args);
        void WriteError(string format, params object[] args);
        void WriteLog(LogLevel level, string format, params object[] args);
        void WriteException(LogLevel level, string message, Exception ex, bool withStackTrace = false, bool withInnerException = true);
    }

    public static class LogFactory
    {
        private static readonly ILog _instance = new FileLog();

        public static ILog LogInstance
        {
            get { return _instance; }
        }
    }

    /// <summary>
    /// Writes to {LogFolder}/{ThreadData.LogFileNameSuffix}.log; the file follows the suffix the job sets.
    /// </summary>
    internal class FileLog : ILog
    {
        private readonly object _lock = new object();

        public void WriteDebug(string format, params object[] args) { WriteLog(LogLevel.Debug, format, args); }
        public void WriteProg(string format, params object[] args) { WriteLog(LogLevel.Prog, format, args); }
        public void WriteInfo(string format, params object[] args) { WriteLog(LogLevel.Info, format, args); }
        public void WriteWarning(string format, params object[] args) { WriteLog(LogLevel.Warning, format, args); }
        public void WriteError(string format, params object[] args) { WriteLog(LogLevel.Error, format, args); }

        public void WriteLog(LogLevel level, string format, params object[] args)
        {
            Write(level, Format(format, args));
        }

        public void WriteException(LogLevel level, string message, Exception ex, bool withStackTrace = false, bool withInnerException = true)
        {
            var sb = new StringBuilder(message);
            // Without withInnerException the loop stops after the outer exception. For example,
            // "Copy failed" with an IOException that wraps a TimeoutException gives "Copy failed
            // [System.IO.IOException: ...] [System.TimeoutException: ...]".
            for (var e = ex; e != null; e = withInnerException ? e.InnerException : null)
            {
                sb.AppendFormat(" [{0}: {1}]", e.GetType().FullName, e.Message);
                if (withStackTrace && e.StackTrace != null)
                {
                    sb.AppendLine().Append(e.StackTrace);
                }
            }
            Write(level, sb.ToString());
        }

        // Callers pass either (message), (format, args) or (title, format, args).
        private static string Format(string first, object[] args)
        {
            // With no arguments the first text is returned as it is, so braces in a plain message
            // are not treated as placeholders.
            if (args == null || args.Length == 0)
            {
                return first;
            }
            try
            {
                // The first text is used as a format when it contains a '{' or when the first
                // argument is not a string, so ("Saved {0} items", 3) gives "Saved 3 items". A
                // FormatException from mismatched braces falls through to the joins below.
                if (first.IndexOf('{') >= 0 || !(args[0] is string))
                {
                    return string.Format(first, args);
                }
            }
            catch (FormatException)
            {
            }
            // This is the title form. ("Upload", "{0} of {1}", 2, 5) gives "Upload " plus
            // Format("{0} of {1}", [2, 5]), which is "Upload 2 of 5". Each level of recursion
            // consumes one argument.
            if (args[0] is string format)
            {
                var rest = new object[args.Length - 1];
                Array.Copy(args, 1, rest, 0, rest.Length);
                return first + " " + Format(format, rest);
            }
            // This is reached only after a FormatException with a non-string first argument, so
            // ("Count {", 4) gives "Count { 4".
            return first + " " + string.Join(", ", args);
        }

        private void Write(LogLevel level, string text)
        {
            var line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2,-8} {3}{4}", DateTime.Now,
                Thread.CurrentThread.ManagedThreadId, level, text, Environment.NewLine);
            var folder = Exchange.Util.Setting.CloudConfig.Instance.LogFolder;
            // An unset or empty suffix sends the line to SP365.log.
            var suffix = string.IsNullOrEmpty(ThreadData.LogFileNameSuffix) ? "SP365" : ThreadData.LogFileNameSuffix;
            try
            {
                lock (_lock)
                {
                    Directory.CreateDirectory(folder);
                    File.AppendAllText(Path.Combine(folder, suffix + ".log"), line);
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }
}
