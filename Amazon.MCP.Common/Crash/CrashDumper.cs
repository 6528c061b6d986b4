/*
 * Watches the process for exceptions nobody handled. With exception trackers attached it raises
 * its own events for unobserved task exceptions and unhandled app-domain exceptions; with crash
 * dump handlers attached it also writes a dump of each unhandled exception, a text file named
 * <prefix>-<time>.dmp.txt, into its dump folder.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Amazon.MCP.Common.Contracts;

namespace Crash
{
    public class CrashDumper : ICrashDumper
    {
        private readonly string _dumpFolder;
        private readonly string _prefix;
        private readonly bool _writeDumps;

        public event EventHandler<UnobservedTaskExceptionEventArgs> UnobservedTaskException;
        public event UnhandledExceptionEventHandler CurrentDomainUnhandledException;

        public CrashDumper(string dumpFolder, string prefix, bool attachExceptionTrackers, bool attachCrashDumpHandlers)
        {
            _dumpFolder = dumpFolder;
            _prefix = prefix;
            _writeDumps = attachCrashDumpHandlers;
            if (attachExceptionTrackers || attachCrashDumpHandlers)
            {
                TaskScheduler.UnobservedTaskException += (s, e) => UnobservedTaskException?.Invoke(s, e);
                AppDomain.CurrentDomain.UnhandledException += (s, e) => OnUnhandledException(s, e);
            }
        }

        /// <summary>Treats an exception that another part caught at its top level as unhandled.</summary>
        public void InvokeExternalUnhandledException(object sender, Exception exception)
        {
            OnUnhandledException(sender, new UnhandledExceptionEventArgs(exception, false));
        }

        private void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            if (_writeDumps)
                WriteDump(e.ExceptionObject);
            CurrentDomainUnhandledException?.Invoke(sender, e);
        }

        /// <summary>The dump's path, or null when it could not be written.</summary>
        private string WriteDump(object exception)
        {
            try
            {
                Directory.CreateDirectory(_dumpFolder);
                var path = Path.Combine(_dumpFolder, $"{_prefix}-{DateTime.Now:yyyyMMdd-HHmmss-fff}.dmp.txt");
                File.WriteAllText(path, exception?.ToString());
                return path;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
