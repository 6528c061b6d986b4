/*
 * Extends the crash dumper so that unhandled and unobserved exceptions also write structured
 * crash-report log events, can record crash metrics, and end with a fatal log entry and a flush.
 * Dumps are placed under the given subpath of the app-data directory. The exception handlers are
 * hooked to the base class events only when attachExceptionTrackers is true.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Amazon.MCP.Common;
using Amazon.MCP.Common.Contracts;
using Amazon.MCP.Common.Logging.Events;
using Crash;
using Serilog;
using Process=System.Diagnostics.Process;
using Amazon.MCP.Common.Resources;

namespace MCP.AppCore
{
    /// <summary>
    /// Subclasses CrashDumper to include our bindings and authmetric hooks
    /// </summary>
    public class LoggedCrashDumper : CrashDumper
    {
        private readonly IMetricsPlugin _metrics;
        private readonly bool _uploadMetricsAndData = false;
        private bool _crashDetected;
        public LoggedCrashDumper(String[] args, string prefix, IMetricsPlugin metrics, bool attachExceptionTrackers, bool attachCrashDumpHandlers, bool uploadMetricsAndData, string subpath) : 
            base(Path.Combine(Constants.AppDataPathFull, subpath), prefix, attachExceptionTrackers, attachCrashDumpHandlers)
        {
            _metrics = metrics;
            _crashDetected = false;

            _uploadMetricsAndData = uploadMetricsAndData;

            if(attachExceptionTrackers)
            {
                UnobservedTaskException += OnTaskSchedulerOnUnobservedTaskException;
                CurrentDomainUnhandledException += OnUnhandledException;
            }
        }

        private void OnTaskSchedulerOnUnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs unobservedTaskExceptionEventArgs)
        {
            WriteCrashLog(Constants.CrashTypes.Appdomain, unobservedTaskExceptionEventArgs.Exception, "UnobservedTaskException");
        }

        /// <summary>
        /// Runs in this order: metrics are flushed first, then the crash event is written, then the
        /// logger is closed and flushed. This gets everything out before the process may terminate.
        /// </summary>
        private void OnUnhandledException( object sender, UnhandledExceptionEventArgs e )
        {
            if(_uploadMetricsAndData)
            {
                recordMetrics();
            }
            WriteCrashLog( Constants.CrashTypes.Appdomain, (Exception) e.ExceptionObject, "UnhandledException" );
            logCrash( sender, e );
        }

        /// <summary>
        /// Counts every unhandled exception, but counts the crash metric only once per instance
        /// through _crashDetected. It then flushes at once rather than waiting for the queue.
        /// </summary>
        private void recordMetrics()
        {
            _metrics.AddCounter( MetricStrings.SOURCE_Crash, MetricStrings.METRIC_UnhandledException );
            if(!_crashDetected)
            {
                _metrics.AddCounter( MetricStrings.SOURCE_Crash, MetricStrings.METRIC_Crash );
                _crashDetected = true;
            }
            _metrics.FlushQueue();
        }

        private void logCrash(object s, UnhandledExceptionEventArgs e)
        {
            string message = $"Unhandled Base Exception: sender '{s}' detail '{e.ExceptionObject}', isTerminating '{e.IsTerminating}'";

            // A non-Exception object can only be logged as text through the message.
            if(e.ExceptionObject is Exception)
            {
                Log.Fatal((Exception)e.ExceptionObject, message);
            }
            else
            {
                Log.Fatal(message);
            }
            // Closes and flushes Serilog's global logger, so Log calls made after this point are
            // not written by it.
            Log.CloseAndFlush();
        }

        private void WriteCrashLog( Constants.CrashTypes type, Exception e, string source = null )
        {
            // Breaks into an attached debugger before the crash event is written.
            if (Debugger.IsAttached)
            {
                Debugger.Break();
            }

            Log.Write( CrashReportEvent.Create( type, e, source ) );
            
        }
    }
}
