/*
 * Runs the client's HTML front end, the separate program that shows the client's UI and talks to
 * it through Laguna. Once the client has started, the front end shows its window unless the client
 * was started to the tray. If the front end exits while the client is not shutting down, it has
 * crashed, and RequestCrashReportWindow is raised with its exit code.
 */
using System;
using System.Diagnostics;
using System.IO;
using Dratavo.Common.Base;
using Dratavo.Logging;
using Dratavo.Radium.Core;
using Dratavo.Radium.Desktop;
using Dratavo.Radium.Enumerations;

namespace Dratavo.Radium.Html
{
    public class RequestCrashReportWindowEventArgs : EventArgs
    {
        public RequestCrashReportWindowEventArgs(int exitCode)
        {
            ExitCode = exitCode;
        }

        public int ExitCode { get; }
    }

    /// <summary>The front end failed: it exited with an error code, or left a crash dump.</summary>
    public class ElectronException : Exception
    {
        public ElectronException(int exitCode)
            : base($"The front end exited unexpectedly with code {exitCode}.")
        {
        }

        public ElectronException(string dumpFile)
            : base($"The front end crashed and left the dump {Path.GetFileName(dumpFile)}.")
        {
        }
    }

    public class HtmlManager : BaseSingleton<HtmlManager>
    {
        private static readonly LogCategory Logger = new LogCategory("HtmlManager");

        /// <summary>The front end's program, beside the client.</summary>
        private const string FrontEndFileName = "TwitchUI.exe";

        private volatile bool _isShuttingDown;

        public event EventHandler<RequestCrashReportWindowEventArgs> RequestCrashReportWindow;

        /// <summary>Where the front end leaves its crash dumps.</summary>
        public static string CrashDumpPath => Path.Combine(RadiumApp.LogPath, "Electron");

        /// <summary>Starts the front end, which lives as long as the client.</summary>
        public void Initialize()
        {
            Laguna.Window.RequestShutdown += (s, e) => _isShuttingDown = true;

            var frontEnd = new Process
            {
                StartInfo = new ProcessStartInfo(Path.Combine(RadiumApp.ApplicationPath, FrontEndFileName), "--parent " + Process.GetCurrentProcess().Id)
                {
                    UseShellExecute = false
                },
                EnableRaisingEvents = true
            };
            frontEnd.Exited += FrontEnd_Exited;
            frontEnd.Start();
            Logger.Info("Front end started", new { frontEnd.Id });
        }

        public void RadiumInitialized()
        {
            if (RadiumApp.LaunchMode != ELaunchMode.Minimized)
            {
                Laguna.Window.RaiseShowWindow();
            }
        }

        private void FrontEnd_Exited(object sender, EventArgs e)
        {
            var exitCode = ((Process)sender).ExitCode;
            if (_isShuttingDown || CoreManager.State == EClientState.Stopping)
            {
                Logger.Info("Front end exited", new { exitCode });
                return;
            }

            Logger.Error("Front end exited unexpectedly", new { exitCode });
            RequestCrashReportWindow?.Invoke(this, new RequestCrashReportWindowEventArgs(exitCode));
        }
    }
}
