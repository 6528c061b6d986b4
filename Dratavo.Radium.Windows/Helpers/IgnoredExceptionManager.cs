/*
 * Turns known crashes into plain advice. A fixed, ordered table pairs exception types, optionally
 * narrowed by stack-trace fragments, with a message and an optional link. GetIgnoredException
 * returns the first entry whose IsMatch accepts the exception, so the order of registration
 * decides which advice wins when several entries fit. ProcessIgnoredExceptions shows that advice
 * at most once, adds any incompatible running applications, logs the error and ends the process.
 * ShowIgnoredException only shows the advice and returns. The table is filled once in the static
 * constructor and is not changed afterwards.
 */
using Dratavo.Logging;
using Dratavo.Common.Extensions;
using Dratavo.Radium.Enumerations;
using Dratavo.Radium.Networking;
using Dratavo.Radium.Utilities;
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Dratavo.Radium.Windows.Helpers
{
    /// <summary>
    /// One rule of the table: the exception type to look for, optional stack-trace fragments that
    /// narrow it, the advice text, and an optional link. A null Url means the advice is shown
    /// without an offer to open a page.
    /// </summary>
    public class IgnoredException
    {
        public Type Type { get; set; }
        public string[] StackTraceHints { get; set; }
        public string Message { get; set; }
        public string Url { get; set; }

        /// <summary>
        /// Type must appear in the collection from GetAllTypes. Contains compares Type objects, so
        /// only that exact Type counts. With no hints that is enough; otherwise at least one hint
        /// must occur in the stack trace text.
        /// </summary>
        public bool IsMatch(Exception ex)
        {
            var types = ex.GetAllTypes();
            if (!types.Contains(Type))
                return false;
            // A null array means the type alone decides; an empty array, by contrast, never
            // matches, because the loop below finds nothing to compare.
            if (StackTraceHints == null)
                return true;
            string stackTrace = null;
            // The traces from GetAllStackTraces are joined with newlines into one string, so every
            // hint is searched across all of them in a single Contains call.
            if (types.Count > 0)
                stackTrace = string.Join(Environment.NewLine, ex.GetAllStackTraces());
            else
                stackTrace = ex.StackTrace ?? string.Empty;

            // Hints are alternatives, and any one is enough. For example, the first Xceed entry
            // matches if either RestoreEditionState or InitializeGenerator occurs. Contains is an
            // ordinal, case-sensitive substring test.
            foreach (var stackTraceHint in StackTraceHints)
            {
                if (stackTrace.Contains(stackTraceHint))
                    return true;
            }

            return false;
        }
    }

    /// <summary>
    /// Holds the crash table and the once-per-process flag. The only entry points are the three
    /// public static methods below.
    /// </summary>
    public static class IgnoredExceptionManager
    {
        /// <summary>
        /// An ordered list, scanned front to back. An entry without hints matches every exception
        /// whose types include its Type, so it wins over any later entry that the same exception
        /// would also satisfy.
        /// </summary>
        private static List<IgnoredException> _ignoredExceptions = new List<IgnoredException>();
        /// <summary>
        /// Latches to true on the first handled crash, after which ProcessIgnoredExceptions returns
        /// false at once instead of stacking a second dialog. ShowIgnoredException neither reads
        /// nor sets it.
        /// </summary>
        private static bool _hasShownMessage = false;

        /// <summary>
        /// Builds the table once, and entries are checked in exactly the order they are added here.
        /// Moving an entry can change which advice a given crash gets.
        /// </summary>
        static IgnoredExceptionManager()
        {
            // Having no StackTraceHints, this entry matches any exception carrying this type,
            // wherever it was thrown.
            _ignoredExceptions.Add(new IgnoredException
            {
                Type = typeof(System.DllNotFoundException),
                Message = "An unrecoverable error has occurred while attempting to load a Microsoft .Net DLL. " +
                    "This is often an indication of a corrupted .Net installation.\r\n\r\n" +
                    "We recommend visiting the Microsoft Download Center to repair your " +
                    ".Net installation. Would you like to go there now?",
                Url = "http://www.microsoft.com/download/details.aspx?id=24872",
            });

            _ignoredExceptions.Add(new IgnoredException
            {
                Type = typeof(System.BadImageFormatException),
                Message = "An unrecoverable error has occurred while attempting to load a DLL. " +
                    "This can often be an indication of a corrupted Dratavo Client or Microsoft .Net installation.\r\n\r\n" +
                    "We recommend reinstalling the Dratavo Client. If you continue to receive this error, please visit " +
                    "the Microsoft Download Center to repair your .Net installation. Would you like to go there now?",
                Url = "http://www.microsoft.com/download/details.aspx?id=24872",
            });

            _ignoredExceptions.Add(new IgnoredException
            {
                Type = typeof(System.IO.FileFormatException),
                Message = "An unrecoverable file format exception has occurred. " +
                    "This can often be an indication of a corrupted Windows installation.\r\n\r\n" +
                    "Would you like to visit the Dratavo Support Center?",
                Url = "https://support.vendor.example",
            });

            _ignoredExceptions.Add(new IgnoredException
            {
                Type = typeof(System.MissingMethodException),
                Message = "An unrecoverable exception has occurred while accessing a Dratavo module. " +
                    "This can often be an indication of a corrupted Dratavo installation, or a malfunction in the operating system.\r\n\r\n" +
                    "Would you like to visit the Dratavo Support Center?",
                Url = "https://support.vendor.example",
            });

            _ignoredExceptions.Add(new IgnoredException
            {
                Type = typeof(System.MissingFieldException),
                Message = "An unrecoverable exception has occurred while accessing a Dratavo module. " +
                    "This can often be an indication of a corrupted Dratavo installation.\r\n\r\n" +
                    "Would you like to visit the download page?",
                Url = "https://www.vendor.example/download",
            });

            // With no hints, this entry claims every XamlParseException, whatever the underlying
            // cause, and always gives the .Net repair advice with its link.
            _ignoredExceptions.Add(new IgnoredException
            {
                Type = typeof(System.Windows.Markup.XamlParseException),
                Message = "An error has occurred while attempting to load a standard Microsoft .Net library, within the Dratavo Client Xaml (UI). " +
                    "This is often an indication of a corrupted .Net installation.\r\n\r\n" +
                    "We recommend visiting the Microsoft Download Center to repair your " +
                    ".Net installation. Would you like to go there now?",
                Url = "http://www.microsoft.com/download/details.aspx?id=24872",
            });

            // NullReferenceException has eight entries, told apart only by their hints. Any stack
            // trace that contains none of their fragments falls through them all and returns null.
            _ignoredExceptions.Add(new IgnoredException
            {
                Type = typeof(System.NullReferenceException),
                StackTraceHints = new string[] { "Xceed.Wpf.DataGrid.Row.RestoreEditionState", "Xceed.Wpf.DataGrid.DataGridItemsHost.InitializeGenerator" },
                Message = "An unrecoverable error has occurred in Dratavo Client datagrid component," +
                    " and must be restarted.",
            });

            _ignoredExceptions.Add(new IgnoredException
            {
                Type = typeof(System.NullReferenceException),
                StackTraceHints = new string[] { "System.Windows.Controls.Primitives.Popup.PopupSecurityHelper", "System.Windows.Controls.Primitives.Popup.OnWindowResize" },
                Message = "An unrecoverable error has occurred in Dratavo Client's WPF rendering pipeline," +
                    " and must be restarted.",
            });

            // A NullReferenceException whose trace contains "System.Windows.Media.Typeface"
            // matches here and gets the font cache advice. The same exception from anywhere else
            // does not.
            _ignoredExceptions.Add(new IgnoredException
            {
                Type = typeof(System.NullReferenceException),
                StackTraceHints = new string[] { "System.Windows.Media.Typeface" },
                Message = "An error has occurred while attempting to access the Windows font cache. " +
                    "This is often an indication of a corrupted Windows installation.\r\n\r\n" +
                    "If you continue to receive this error, please repair your Windows installation.",
            });

            _ignoredExceptions.Add(new IgnoredException
            {
                Type = typeof(System.InvalidOperationException),
                StackTraceHints = new string[] { "System.Windows.Media.MediaContext.NotifyPartitionIsZombie" },
                Message = "An unrecoverable error has occurred in Dratavo Client's WPF rendering pipeline, " +
                    "and must be restarted. This is often an indication of out-of-date or corrupt video card drivers.",
            });

            // ArgumentException has three entries, each keyed to a different hinted frame, so
            // which advice appears depends solely on where in the trace the exception passed.
            _ignoredExceptions.Add(new IgnoredException
            {
                Type = typeof(System.ArgumentException),
                StackTraceHints = new string[] { "Xceed.Wpf.DataGrid.Views.TableflowViewUIElementCollection.Add" },
                Message = "An unrecoverable error has occurred in Dratavo Client's third-party datagrid control, " +
                    "and must be restarted. If you continue to receive this error, please use the integrated bug reporting tool.",
            });

            _ignoredExceptions.Add(new IgnoredException
            {
                Type = typeof(System.InvalidCastException),
                StackTraceHints = new string[] { "System.Windows.Forms.UnsafeNativeMethods.CoCreateInstance" },
                Message = "An unrecoverable error has occurred while attempting to load web content." +
                    " This error can occur if you are running a firewall or security application that forcefully blocks Dratavo Client from displaying web content.",
            });

            // This Url is computed by ServiceConstants.GetStaticUrl while the static constructor
            // runs. If that call throws, the type initializer fails, and every later use of this
            // class throws TypeInitializationException.
            _ignoredExceptions.Add(new IgnoredException
            {
                Type = typeof(System.IO.FileNotFoundException),
                Message = "Dratavo Client was unable to load a file which is required for it to run properly. " +
                    "This is often an indication of a corrupted Dratavo Client installation." +
                    "\r\n\r\nWe recommend re-installing Dratavo Client. Would you like to download the Dratavo Client installer?",
                Url = ServiceConstants.GetStaticUrl("DratavoClientSetup.exe"),
            });

            _ignoredExceptions.Add(new IgnoredException()
            {
                Type = typeof(System.IO.IOException),
                StackTraceHints = new string[] { "System.IO.__Error.WinIOError" },
                Message = "An unrecoverable error has occurred, due to lack of disk space. Please free up disk space, before relaunching Dratavo Client.",
            });

            _ignoredExceptions.Add(new IgnoredException
            {
                Type = typeof(System.Windows.Media.Animation.AnimationException),
                Message = "An unrecoverable error has occurred while processing a Window animation. Please relaunch Dratavo Client.",
            });

            _ignoredExceptions.Add(new IgnoredException
            {
                Type = typeof(System.ArgumentException),
                StackTraceHints = new string[] { "System.Windows.Documents.TextPointer.InitializeOffset" },
                Message = "An unrecoverable error has occurred in the Windows Presentation Foundation (WPF) text manager." +
                    " If you continue to receive this error, please use the integrated bug reporting tool.",
            });

            _ignoredExceptions.Add(new IgnoredException
            {
                Type = typeof(System.ArgumentOutOfRangeException),
                StackTraceHints = new string[] { "System.DateTime.FromFileTimeUtc" },
                Message = "An unrecoverable error has occurred in a Dratavo Client timer operation, and must be restarted." +
                    " If you continue to receive this error, please use the integrated bug reporting tool.",
            });

            _ignoredExceptions.Add(new IgnoredException
            {
                Type = typeof(System.InvalidOperationException),
                StackTraceHints = new string[] { "System.Threading.SynchronizationContextSwitcher.Undo" },
                Message = "An unrecoverable error has occurred in Dratavo Client's thread manager, and must be restarted.",
            });

            _ignoredExceptions.Add(new IgnoredException
            {
                Type = typeof(System.NullReferenceException),
                StackTraceHints = new string[] { "System.Windows.Window.WmClose" },
                Message = "An unrecoverable error has occurred while exiting Dratavo Client." +
                    " If you continue to receive this error, please use the integrated bug reporting tool.",
            });

            _ignoredExceptions.Add(new IgnoredException
            {
                Type = typeof(System.ArgumentException),
                StackTraceHints = new string[] { "System.TimeSpan.Interval" },
                Message = "An unrecoverable error has occurred in a Dratavo Client timer operation, and must be restarted." +
                    " If you continue to receive this error, please use the integrated bug reporting tool.",
            });

            _ignoredExceptions.Add(new IgnoredException
            {
                Type = typeof(System.TypeLoadException),
                StackTraceHints = new string[] { "MS.Internal.AppModel.ResourceContainer" },
                Message = "An error has occurred while attempting to load a standard Microsoft .Net library. " +
                    "This is often an indication of a corrupted .Net installation.\r\n\r\n" +
                    "We recommend visiting the Microsoft Download Center to repair your " +
                    ".Net installation. Would you like to go there now?",
                Url = "http://www.microsoft.com/download/details.aspx?id=24872",
            });

            _ignoredExceptions.Add(new IgnoredException
            {
                Type = typeof(System.TypeInitializationException),
                StackTraceHints = new string[] { "System.Windows.Media.FontFamily" },
                Message = "An unrecoverable error has occurred while attempting to access the Windows font cache. " +
                    "This is often an indication of a corrupted Windows installation.\r\n\r\n" +
                    "If you continue to receive this error, please repair your Windows installation.",
            });

            // This and the later SystemException entry share the same advice and differ only in
            // the hinted translation method, so either of the two translation methods found in the
            // trace leads to that advice.
            _ignoredExceptions.Add(new IgnoredException
            {
                Type = typeof(System.SystemException),
                StackTraceHints = new string[] { "System.Security.Principal.NTAccount.TranslateToSids" },
                Message = "An unrecoverable error has occurred while attempting to make a Windows security related remote procedure call. " +
                    "This is often an indication of a corrupted Windows installation.\r\n\r\n" +
                    "If you continue to receive this error, please repair your Windows installation.",
            });

            _ignoredExceptions.Add(new IgnoredException
            {
                Type = typeof(System.UnauthorizedAccessException),
                StackTraceHints = new string[] { "System.Threading.EventWaitHandle" },
                Message = "An unrecoverable security error has occurred while attempting to initialize the Windows event system. " +
                    "This is often an indication of a corrupted Windows installation, or insufficient permissions.\r\n\r\n" +
                    "If you continue to receive this error, please reboot and/or repair your Windows installation.",
            });

            _ignoredExceptions.Add(new IgnoredException
            {
                Type = typeof(System.ComponentModel.Win32Exception),
                StackTraceHints = new string[] { "MS.Win32.UnsafeNativeMethods.UnregisterClass" },
                Message = "An unrecoverable Win32 exception has occurred while attempting to unregister a window. " +
                    "This is often an indication of a corrupted Windows installation.\r\n\r\n" +
                    "If you continue to receive this error, please repair your Windows installation.",
            });

            // The hint is a class name rather than a method, so a frame from any method of
            // PenThread matches.
            _ignoredExceptions.Add(new IgnoredException
            {
                Type = typeof(System.NullReferenceException),
                StackTraceHints = new string[] { "System.Windows.Input.PenThread" },
                Message = "An unrecoverable exception has occurred in the Windows pen input manager thread. " +
                    "This is often an indication of a corrupted Windows installation, or a bad pen driver.\r\n\r\n" +
                    "If you continue to receive this error, please repair your Windows installation or update your pen drivers.",
            });

            _ignoredExceptions.Add(new IgnoredException
            {
                Type = typeof(System.Configuration.SettingsPropertyNotFoundException),
                Message = "Dratavo Client was unable to properly start, due a problem loading its settings. " +
                    "If you continue to receive this message, please re-install the application, " +
                    "and report the issue to Dratavo.",
            });

            _ignoredExceptions.Add(new IgnoredException
            {
                Type = typeof(System.NullReferenceException),
                StackTraceHints = new string[] { "System.Windows.DeferredAppResourceReference.GetValue" },
                Message = "An error has occurred while attempting to load a standard .Net library. " +
                    "This is often an indication of a corrupted .Net installation.\r\n\r\n" +
                    "We recommend visiting the Microsoft Download Center to repair your " +
                    ".Net installation. Would you like to go there now?",
                Url = "http://www.microsoft.com/download/details.aspx?id=24872",
            });

            // The hint is a namespace prefix, so a DivideByZeroException thrown from any frame in
            // that namespace matches, not just one method.
            _ignoredExceptions.Add(new IgnoredException
            {
                Type = typeof(System.DivideByZeroException),
                Message = "An unrecoverable error has occurred while processing a Window animation. Please relaunch Dratavo Client.",
                StackTraceHints = new string[] { "System.Windows.Media.Animation" },
            });

            // As with the animation entry above, this hint covers every member of InputManager,
            // because it is a plain substring test.
            _ignoredExceptions.Add(new IgnoredException
            {
                Type = typeof(System.NullReferenceException),
                Message = "An unrecoverable exception has occurred in the Windows input manager." +
                    " If you continue to receive this error, please repair your Windows installation or update your mouse / keyboard drivers.",
                StackTraceHints = new string[] { "System.Windows.Input.InputManager" },
            });

            _ignoredExceptions.Add(new IgnoredException
            {
                Type = typeof(System.Security.Principal.IdentityNotMappedException),
                Message = "An unrecoverable exception has occurred in the Windows security system," +
                    " while attempting to map a security identity. " +
                    "If you continue to receive this error, please check for Windows updates, or repair your Windows installation.",
            });

            _ignoredExceptions.Add(new IgnoredException
            {
                Type = typeof(System.SystemException),
                StackTraceHints = new string[] { "System.Security.Principal.SecurityIdentifier.TranslateToNTAccounts" },
                Message = "An unrecoverable error has occurred while attempting to make a Windows security related remote procedure call. " +
                    "This is often an indication of a corrupted Windows installation.\r\n\r\n" +
                    "If you continue to receive this error, please repair your Windows installation.",
            });

            _ignoredExceptions.Add(new IgnoredException
            {
                Type = typeof(System.NullReferenceException),
                StackTraceHints = new string[] { "System.Windows.Markup.BamlRecordReader" },
                Message = "An unrecoverable error has occurred while loading Dratavo Client's theme resources." +
                    " This can be due to a corrupt Microsoft .Net or Dratavo Client installation." +
                    " If this continues to occur, please report this issue to us.",
            });
        }

        /// <summary>
        /// Scans the table in registration order and returns the first entry that matches, or null
        /// when none fits. For a NullReferenceException whose trace contains
        /// "System.Windows.Window.WmClose", the three earlier NullReferenceException entries fail
        /// on their hints, and the WmClose entry is returned.
        /// </summary>
        public static IgnoredException GetIgnoredException(Exception ex)
        {
            foreach (var item in _ignoredExceptions)
            {
                if (item.IsMatch(ex))
                    return item;
            }
            return null;
        }

        /// <summary>
        /// Returns false with no side effects when a message was already shown or when nothing
        /// matches, leaving the caller to handle the exception its usual way. On a match it shows
        /// the dialog and then ends the process.
        /// </summary>
        public static bool ProcessIgnoredExceptions(Exception ex)
        {
            if (_hasShownMessage)
                return false;

            var ignoredException = GetIgnoredException(ex);
            if (ignoredException == null)
                return false;

            // If the lookup below throws, problemApplications stays null, and the check further
            // down leaves the message unchanged.
            string problemApplications = null;
            try
            {
                problemApplications = RunningProcessHelper.GetIncompatiblityMessage(EWarningFrequency.Always, ECompatibilityLevel.Incompatible);
            }
            catch { /* This can fail too, so try/catch and continue. */ }

            var message = ignoredException.Message;
            // With a non-empty list, the final text is the entry's advice, a blank line, the
            // detection sentence, a blank line, and then the list.
            if (!string.IsNullOrEmpty(problemApplications))
                message += Environment.NewLine + Environment.NewLine +
                    "In addition, Dratavo Client has detected running application(s) which may have caused this issue: " +
                    Environment.NewLine + Environment.NewLine + problemApplications;

            // The flag is set before logging and before the dialog, so an exception raised by
            // either that comes back into this method gets false instead of another dialog.
            _hasShownMessage = true;
            Logger.Error(ex);

            // Without a Url, an OK-only box with a Stop icon is shown; with one, a Yes/No box is
            // shown, and Yes opens the link through LinkUtility.LaunchWebsite.
            if (ignoredException.Url == null)
            {
                System.Windows.Forms.MessageBox.Show(message,
                    RadiumApp.ApplicationTitle,
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Stop);
            }
            else
            {
                if (System.Windows.Forms.MessageBox.Show(message,
                    RadiumApp.ApplicationTitle,
                    System.Windows.Forms.MessageBoxButtons.YesNo,
                    System.Windows.Forms.MessageBoxIcon.Asterisk) ==
                    DialogResult.Yes)
                {
                    LinkUtility.LaunchWebsite(ignoredException.Url);
                }
            }
            // Ends the process with exit code 0 once the dialog is dismissed, whichever button the
            // user chose.
            Environment.Exit(0);
            return true;
        }

        /// <summary>
        /// Displays a message box for a known exception type.
        /// </summary>
        /// <param name="ex">An exception to search for known issues.</param>
        /// <returns>If the exception was known and a message box was displayed.</returns>
        public static bool ShowIgnoredException(Exception ex)
        {
            // Unlike ProcessIgnoredExceptions, this neither checks nor sets _hasShownMessage, does
            // not log or list running applications, and leaves the process running, so it can be
            // called any number of times.
            var ignoredException = GetIgnoredException(ex);
            if (ignoredException == null)
                return false;

            // This picks between the two dialog styles by Url exactly as ProcessIgnoredExceptions
            // does, but shows the entry's message unchanged.
            if (ignoredException.Url == null)
            {
                System.Windows.Forms.MessageBox.Show(ignoredException.Message,
                    RadiumApp.ApplicationTitle,
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Stop);
            }
            else
            {
                if (System.Windows.Forms.MessageBox.Show(ignoredException.Message,
                    RadiumApp.ApplicationTitle,
                    System.Windows.Forms.MessageBoxButtons.YesNo,
                    System.Windows.Forms.MessageBoxIcon.Asterisk) ==
                    DialogResult.Yes)
                {
                    LinkUtility.LaunchWebsite(ignoredException.Url);
                }
            }
            // Returns true whether the user chose Yes, No or OK; the result only says that an
            // entry matched and a dialog was shown.
            return true;
        }
    }
}
