/*
 * Catches fatal errors from every source the app exposes and turns each into one crash sequence.
 * Initialize hooks AppDomain, task-scheduler and Windows Forms thread exceptions plus Electron
 * exit notices, and AttachApplication adds the WPF dispatcher. All of these except the
 * unobserved-task path funnel into HandleCrash. HandleCrash lets only the first crash through,
 * writes a JSON crash file, logs it and shows the crash window, whose text boxes feed
 * _emailAddress and _description through change handlers. After the window closes, the UI and core
 * are shut down, a user report is sent if a description was typed, an optional restart is started,
 * and the process exits.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Threading;
using Dratavo.Common;
using Dratavo.Common.Base;
using Dratavo.Common.Extensions;
using Dratavo.Logging;
using Dratavo.Radium.BugReporting;
using Dratavo.Radium.Core;
using Dratavo.Radium.Desktop;
using Dratavo.Radium.Desktop.Models.Reporting;
using Dratavo.Radium.Html;
using Dratavo.Radium.Windows.Helpers;
using Dratavo.ServiceClients;
using Dratavo.ServiceClients.Contracts;
using Newtonsoft.Json;
using WindowEx = Dratavo.Wpf.Controls.WindowEx;
using Dratavo.Common.Threading;

namespace Dratavo.Radium.Windows.Helpers
{
    /// <summary>
    /// Carries a crash-dialog outcome: whether to send details, the exception, whether to restart,
    /// and the typed email and description.
    /// </summary>
    public class SendExceptionClickEventArgs : EventArgs
    {
        public bool SendExceptionDetails;
        public Exception UnhandledException;
        public bool RestartApp;
        public string EmailAddress;
        public string Description;

        public SendExceptionClickEventArgs(bool sendDetails, Exception exception, bool restartApp, string emailAddress, string description)
        {
            SendExceptionDetails = sendDetails;
            UnhandledException = exception;
            RestartApp = restartApp;
            EmailAddress = emailAddress;
            Description = description;
        }
    }

    /// <summary>
    /// A simple class managing unhandled exceptions for the Radium Desktop.
    /// </summary>
    /// <example>
    /// CrashHandler.Initialize();
    /// CrashHandler.AttachApplication(Application.Current);
    /// </example>
    public static class CrashHandler
    {
        /// <summary>
        /// Read at the end of ShowUnhandledExceptionDlg. The restart checkbox overwrites it when
        /// the checkbox has a value.
        /// </summary>
        private static bool _doRestart = false;
        /// <summary>
        /// Set once by the first HandleCrash and never cleared, since that path ends by exiting the
        /// process. Every later crash returns immediately.
        /// </summary>
        private static bool _isHandlingCrash = false;
        /// <summary>
        /// Updated on every keystroke in the crash window and read after the window closes.
        /// </summary>
        private static string _emailAddress;
        private static string _description;
        private static readonly SmartLock _syncRoot = new SmartLock("CrashHandlerLock");

        public delegate void SendExceptionClickHandler(object sender, SendExceptionClickEventArgs args);

        /// <summary>
        /// Restarts the app after crash reporting window.
        /// </summary>
        public static bool RestartApp
        {
            get { return _doRestart; }
            set { _doRestart = value; }
        }

        /// <summary>
        /// Initializes the consumption of critical exceptions.
        /// </summary>
        public static void Initialize()
        {
            // Under a debugger nothing is hooked, including the Electron crash request below,
            // because the early return skips it.
            if (Debugger.IsAttached)
            {
                Logger.Debug("Skipping Crash Handler");
                return;
            }
            else
            {
                Logger.Info("Initializing Crash Handler");
                AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
                TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
                System.Windows.Forms.Application.ThreadException += OnThreadException;
                // CatchException routes Windows Forms UI-thread exceptions to ThreadException. The
                // library throws if this mode is set after a Windows Forms window exists, so
                // Initialize must run before any form is created.
                System.Windows.Forms.Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            }

            HtmlManager.Instance.RequestCrashReportWindow += HtmlManager_RequestCrashReportWindow;
        }

        /// <summary>
        /// Attachs to the application's dispatcher crash handler for grabbing UI-thread exceptions.
        /// </summary>
        public static void AttachApplication(System.Windows.Application application)
        {
            // WPF dispatcher exceptions are raised on this event rather than through the Windows
            // Forms or AppDomain events, so it needs its own subscription.
            application.DispatcherUnhandledException += OnDispatcherUnhandledException;
        }

        private static void OnUnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            using (_syncRoot.Enter())
            {
                // SetObserved stops the .NET Framework 4 default of ending the process when an
                // unobserved task exception is finalized. A background failure therefore only
                // produces an automatic report and no crash window.
                e.SetObserved();
                BugReportingHelper.SafelySubmitAutoReport(e.Exception ?? new Exception("Unknown task exception"), "An unhandled exception occurred in a background worker thread.");
            }
        }

        private static void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            // Setting Handled stops WPF's own termination, so HandleCrash controls shutdown and
            // exit.
            e.Handled = true;
            HandleCrash("Application Dispatcher UnhandledException", e.Exception ?? new Exception("Unknown"));
        }

        private static void OnThreadException(object sender, ThreadExceptionEventArgs e)
        {
            Logger.Info("sender is " + sender.GetType());
            HandleCrash("Application ThreadException", e.Exception ?? new Exception("Unknown"));
        }

        private static void HtmlManager_RequestCrashReportWindow(object sender, RequestCrashReportWindowEventArgs e)
        {
            // Queued Electron dumps are submitted if any exist; otherwise an automatic report is
            // built from the exit code. In both cases the crash window follows, queued through
            // AppHelper.BeginInvoke.
            if (BugReportingHelper.ElectronDumpExceptions.Count > 0)
            {
                BugReportingHelper.SafelySubmitElectronCrashReport();
            }
            else
            {
                BugReportingHelper.SafelySubmitAutoReport(new ElectronException(e.ExitCode), "Electron Exited Unexpectedly, Exit Code: " + e.ExitCode);
            }

            AppHelper.BeginInvoke(()=> HandleCrash( "Electron Exited Unexpectedly, Exit Code: " + e.ExitCode,new ElectronException(e.ExitCode) ));
        }

        [HandleProcessCorruptedStateExceptions]
        private static void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // A thrown object that is not an Exception becomes a generic "Unknown" exception.
            // IsTerminating is passed along as log data.
            HandleCrash("AppDomain UnhandledException", e.ExceptionObject as Exception ?? new Exception("Unknown"), new { e.IsTerminating });
        }

        private static void HandleCrash(string source, Exception ex, object data = null)
        {
            // Only the check-and-set is locked. The crash work runs outside the lock, so a second
            // crash is turned away instead of waiting.
            using (_syncRoot.Enter())
            {
                if (_isHandlingCrash)
                {
                    // bail out.  If are crashing and getting into the crash handler multiple times simultaneously
                    // all we can do is give up.
                    return;
                }

                _isHandlingCrash = true;
            }

            // Immediately write a crash log file to disk.
            WriteCrashLog(source, ex);
            
            // Attempt to log it (this could fail)
            Logger.Fatal(ex, "Crash Detection - " + source, data);

            // Show the crash reporting window.
            ShowUnhandledExceptionDlg(ex);
        }

        private static void WriteCrashLog(string source, Exception ex)
        {
            try
            {
                // One UTC timestamp feeds both the record and the file name, formatted
                // yyyyMMddHHmmss plus .json, so crash files sort by crash time.
                var created = DateTime.UtcNow;
                var crashDetails = new CrashDetails(source, ex.CompleteDetails(), created);
                var logFileName = string.Format("{0:yyyyMMddHHmmss}.json", created);
                var logDirectory = RadiumApp.LogPath + "/Crash/";
                var json = JsonConvert.SerializeObject(crashDetails);

                if (!Directory.Exists(logDirectory))
                {
                    Directory.CreateDirectory(logDirectory);
                }

                // Any failure is logged and swallowed so that the fatal log and the crash window
                // still happen.
                File.WriteAllText(logDirectory + logFileName, json);
            }
            catch (Exception crashEx)
            {
                Logger.Error("Unable to write crash log data to disk.", crashEx);
            }
        }
        
        private static void ShowUnhandledExceptionDlg(Exception fatalException)
        {
            fatalException = fatalException ?? new Exception("Unknown unhandled Exception was occurred!");

            // An ignored exception returns before any report, window, shutdown or exit, so the
            // process keeps running, and the next crash is handled again.
            if (IgnoredExceptionManager.ProcessIgnoredExceptions(fatalException))
            {
                _isHandlingCrash = false;
                return;
            }

            // Submit our crash report. We don't need to log it so doing this early on helps ensure that if these operations fail, we at least don't go unlogged.
            try
            {
                // The automatic report goes first, under StartupSettings.Username, so something is
                // sent even if the window or the shutdown below fails.
                BugReportingHelper.SubmitCrashReport(fatalException, StartupSettings.Username, "Automatic Crash Report");
            }
            catch (Exception exception)
            {
                Logger.Error(exception, "Failed to submit crash report!");
            }

            CrashReportingWindow crashWindow = null;
            try
            {
                crashWindow = new CrashReportingWindow();
                // The handlers copy the text on every change so the typed values are available
                // after the window is gone.
                crashWindow.EmailTextbox.TextChanged += EmailTextbox_TextChanged;
                crashWindow.DescriptionTextbox.TextChanged += DescriptionTextbox_TextChanged;
                crashWindow.ShowDialog();

                // IsChecked is a nullable bool, so RestartApp is only overwritten when it has a
                // value.
                if (crashWindow.RestartCheckbox.IsChecked.HasValue)
                {
                    RestartApp = crashWindow.RestartCheckbox.IsChecked.Value;
                }
            }
            finally
            {
                // Everything in finally runs even if the window throws or cannot be made on this
                // thread, so shutdown and exit are never skipped.
                crashWindow?.HideSafely();

                // Cleanup the UI before we shut down because there are cases, likely related to Electron, that intentionally or unintentionally
                // close the UI and we need to close it cleanly otherwise we can orphan or crash whatever UI is left behind waiting after
                // the application has exited.
                try
                {
                    if (WindowEx.MainWindow != null)
                        WindowEx.MainWindow.HideSafely();
                    // Failures while hiding the main window or in CoreManager.Shutdown are
                    // ignored, so the user report and exit still run.
                    CoreManager.Shutdown();
                }
                catch
                {
                }

                // Finally, send the error report that they typed.
                if (!_description.IsNullOrEmpty())
                {
                    // A user report goes out only when a description was typed. An email address
                    // alone sends nothing.
                    try
                    {
                        BugReportingHelper.SubmitCrashReport(fatalException, _emailAddress, _description);
                    }
                    catch (Exception exception)
                    {
                        Logger.Error(exception, "Failed to submit error report!");
                    }
                }

                // Application.Restart starts a new instance and closes Windows Forms, and
                // InvokeShutdown then stops the WPF dispatcher. Environment.Exit(0) after this
                // block ends the process with code 0 whether or not a restart was requested.
                if (_doRestart)
                {
                    // Tell the other application to restart itself.
                    System.Windows.Forms.Application.Restart();

                    // Cause the entire WPF application to shut down.
                    if (System.Windows.Application.Current != null && System.Windows.Application.Current.Dispatcher != null)
                        System.Windows.Application.Current.Dispatcher.InvokeShutdown();
                }

                // Hard close ourselves. No crash reporter would be complete without this.
                System.Environment.Exit(0);
            }
        }

        private static void DescriptionTextbox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The sender is the crash window's description box, cast to a WPF TextBox.
            _description = ((System.Windows.Controls.TextBox) sender).Text;
        }

        private static void EmailTextbox_TextChanged(object sender, TextChangedEventArgs e)
        {
            _emailAddress = ((System.Windows.Controls.TextBox) sender).Text;
        }
    }
}
