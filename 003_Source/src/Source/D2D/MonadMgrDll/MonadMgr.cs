/*
 * Provides a non-interactive PowerShell host whose output goes to a TraceLog instead of a console.
 * MyHost hands out MyUI as its UI and logs lifecycle notifications. MyUI logs write, verbose,
 * warning and debug output as DEBUG lines and progress as INFO lines. Every prompt, read or
 * nested-prompt request throws NotSupportedException, so a script that asks for input fails rather
 * than waits. The host and its UI share the TraceLog object passed to MyHost's constructor.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Management.Automation.Runspaces;
using System.Management.Automation;
using System.Management.Automation.Host;
using System.Collections.ObjectModel;
using System.Security;
using CTraceLog;
namespace MonadMgrDlls
{
    /// <summary>
    /// Host UI that records output through the trace log; its Dispose does nothing, so the logger
    /// stays with whoever created it.
    /// </summary>
    class MyUI : PSHostUserInterface, IDisposable
    {
        public void Dispose()
        {
        }
        TraceLog trc = null;
        public MyUI(ref TraceLog trc)
        {
            this.trc = trc;
        }

        public override void WriteProgress(long value, ProgressRecord record)
        {
            // Logs only the activity text, id and percent, at INFO, so progress stays visible at
            // an INFO threshold; the source id in value is not logged.
            trc.Trace((int)CTraceLog.TraceLog.LogLevel.TRC_INFO, "activity:{0},activityId:{1},percent:{2}", record.Activity, record.ActivityId, record.PercentComplete);
        }

        public override Dictionary<string, PSObject> Prompt
            (string caption, string message, Collection<FieldDescription> descriptions)
        {
            throw new NotSupportedException();
        }

        public override int PromptForChoice
            (string caption, string message, Collection<ChoiceDescription> choices, int defaultChoice)
        {
            throw new NotSupportedException();
        }

        public override PSCredential PromptForCredential
            (string caption, string message, string userName, string targetName)
        {
            throw new NotSupportedException();
        }

        public override PSCredential PromptForCredential
            (string caption, string message, string userName, string targetName,
            PSCredentialTypes allowedCredentialTypes, PSCredentialUIOptions options)
        {
            throw new NotSupportedException();
        }

        public override string ReadLine()
        {
            throw new NotSupportedException();
        }

        public override SecureString ReadLineAsSecureString()
        {
            throw new NotSupportedException();
        }

        public override void Write(string value)
        {
            trc.Trace((int)CTraceLog.TraceLog.LogLevel.TRC_DEBUG, "{0}", value);
        }

        public override void Write
            (ConsoleColor foregroundColor, ConsoleColor backgroundColor, string value)
        {
            trc.Trace((int)CTraceLog.TraceLog.LogLevel.TRC_DEBUG, "{0}", value);
        }

        public override void WriteDebugLine(string message)
        {
            trc.Trace((int)CTraceLog.TraceLog.LogLevel.TRC_DEBUG, "{0}", message);
        }

        /// <summary>
        /// Error-stream lines are not written to the log here.
        /// </summary>
        public override void WriteErrorLine(string message)
        {
        }

        public override void WriteLine(string value)
        {
            trc.Trace((int)CTraceLog.TraceLog.LogLevel.TRC_DEBUG, "{0}", value);
        }

        public override void WriteVerboseLine(string message)
        {
            trc.Trace((int)CTraceLog.TraceLog.LogLevel.TRC_DEBUG, "{0}", message);
        }

        /// <summary>
        /// Warnings are logged at TRC_DEBUG, so they are dropped once the threshold is set below
        /// debug.
        /// </summary>
        public override void WriteWarningLine(string message)
        {
            trc.Trace((int)CTraceLog.TraceLog.LogLevel.TRC_DEBUG, "{0}", message);
        }

        /// <summary>
        /// There is no raw UI: callers asking for buffer size, cursor or key input get null.
        /// </summary>
        public override PSHostRawUserInterface RawUI
        {
            get { return null; }
        }
    }

    /// <summary>
    /// Host identity given to a runspace; it reports this assembly's version and a GUID made for
    /// each instance.
    /// </summary>
    class MyHost : PSHost
    {
        private static readonly Version version;
        private readonly Guid instanceID;

        static MyHost()
        {
            // Read once per process from the executing assembly.
            version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
        }
        MyUI myUI = null;
        CTraceLog.TraceLog trc = null;
        /// <summary>
        /// The ref parameter is only read; the host and its UI keep the same logger object.
        /// </summary>
        public MyHost(ref TraceLog trc)
        {
            myUI = new MyUI(ref trc);
            this.trc = trc;
            instanceID = Guid.NewGuid();
        }

        public override PSHostUserInterface UI
        {
            get { return myUI; }
        }

        /// <summary>
        /// Nested prompts are unsupported, so pausing a pipeline for interactive input throws.
        /// </summary>
        public override void EnterNestedPrompt()
        {
            throw new NotSupportedException();
        }

        public override void ExitNestedPrompt()
        {
            throw new NotSupportedException();
        }

        public override void NotifyBeginApplication()
        {
            trc.Trace((int)CTraceLog.TraceLog.LogLevel.TRC_INFO, "MonadHost.NotifyBeginApplication()");
            return;
        }

        public override void NotifyEndApplication()
        {
            trc.Trace((int)CTraceLog.TraceLog.LogLevel.TRC_INFO, "MonadHost.NotifyEndApplication()");
            return;
        }

        /// <summary>
        /// Only logs the request; the exit code is ignored and nothing exits.
        /// </summary>
        public override void SetShouldExit(int exitCode)
        {
            trc.Trace((int)CTraceLog.TraceLog.LogLevel.TRC_INFO, "MonadHost.SetShouldExit()");
            return;
        }

        /// <summary>
        /// Both cultures follow the current thread's settings at the moment of each call.
        /// </summary>
        public override System.Globalization.CultureInfo CurrentCulture
        {
            get { return System.Globalization.CultureInfo.CurrentCulture; }
        }

        public override System.Globalization.CultureInfo CurrentUICulture
        {
            get { return System.Globalization.CultureInfo.CurrentUICulture; }
        }

        public override Guid InstanceId
        {
            get { return this.instanceID; }
        }

        public override string Name
        {
            get { return "Exchange Agent Host"; }
        }

        public static string ServerVersion
        {
            // Joins the fixed host name with the assembly version; if the version is null, the
            // null-conditional leaves the suffix empty.
            get { return "Exchange Agent Host:" + version?.ToString(); }
        }

        public override Version Version
        {
            get { return MyHost.version; }
        }
    }
}
