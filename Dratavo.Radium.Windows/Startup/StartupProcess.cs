/*
 * Runs the client's startup checks and, once they pass, opens the main window. Start either
 * launches the window directly, when the startup manager was already initialized, or calls
 * CStartupManager.Start. The Started event then either opens the window or, on failure, starts a
 * one-second polling timer whose wait grows with each retry. Connect and go-offline requests from
 * Laguna.Session restart the check at any time. The retry count and start time are shared by the
 * timer handler and the countdown properties. After the window is created the instance disposes
 * itself, so events that arrive later do nothing.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using System.Timers;
using Dratavo.Common.Base;
using Dratavo.Radium.Core;
using Dratavo.Radium.Enumerations;
using Dratavo.Radium.Games.Manager;
using Dratavo.Logging;
using Dratavo.Radium.Networking;
using Dratavo.Radium.Windows.Toasts;
using Dratavo.Common.Extensions;
using Dratavo.Radium.BugReporting;
using Dratavo.Radium.Html;
using Dratavo.Common;
using System.Security.Permissions;
using Dratavo.Radium.Desktop;
using System.IO.Compression;
using Dratavo.Wpf.Controls;
using Dratavo.Wpf.Themes;
using Dratavo.Radium.Utilities;
using Dratavo.Radium.Windows.Controls.NotifyIcon;
using Dratavo.Radium.Windows.Controls;
using Dratavo.Radium.Windows.Helpers;
using Dratavo.Radium.Desktop.Models.Help;

namespace Dratavo.Radium.Windows.Startup
{
    #region Initialization Steps

    /// <summary>
    /// Represents the process the client performs while starting up.
    /// </summary>
    public class StartupProcess : BaseClass, IDisposable
    {
        #region Fields

        /// <summary>
        /// Logging category named after the class, shared by every instance.
        /// </summary>
        private static readonly LogCategory Logger = new LogCategory(typeof (StartupProcess).Name);

        private readonly ELaunchMode _launchMode;
        private readonly bool        _lastExitUnexpected;
        /// <summary>
        /// Ticks every second while a retry is pending; each tick only compares elapsed time to
        /// RetryTimerInterval, so a retry fires within about a second of the wait running out.
        /// </summary>
        private readonly Timer       _timer;

        private const int MaxRetries = 100;
        private const int MaxRetryDelaySeconds = 300;
        /// <summary>
        /// Number of countdowns started so far; it sets both the next wait and the count passed to
        /// CStartupManager.Start.
        /// </summary>
        private int       _autoRetryCount;
        /// <summary>
        /// Reset each time a countdown begins; RetryTimerElapsed measures from it.
        /// </summary>
        private DateTime  _autoRetryStartDate = DateTime.UtcNow;


        #endregion

        #region Properties

        public bool IsDisposed
        {
            get;
            private set;
        }

        public StartupTask FileIntegrityTask
        {
            get;
            private set;
        }

        public StartupTask ConnectionTask
        {
            get;
            private set;
        }

        public StartupTask GameDatabaseTask
        {
            get;
            private set;
        }

        public StartupTask PluginsTask
        {
            get;
            private set;
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Subscribes to startup and Laguna session events; Dispose removes exactly these handlers
        /// again.
        /// </summary>
        public StartupProcess( ELaunchMode launchMode, bool lastExitUnexpected )
        {
            _launchMode         = launchMode;
            _lastExitUnexpected = lastExitUnexpected;

            _timer = new Timer( 1000 )
            {
                Enabled = false
            };

            _timer.Elapsed += RetryTimer_Elapsed;

            CStartupManager.Started                     += OnStartupManagerStarted;
            Laguna.Session.LagunaRequestedConnect       += OnLagunaRequestedConnect;
            Laguna.Session.LagunaRequestedGoOffline     += OnLagunaRequestedGoOffline;
        }

        #endregion 

        #region Public Methods

        /// <summary>
        /// Wait in seconds before the next automatic retry: 15 per retry so far, capped at 300. For
        /// example, a count of 3 gives 45, 20 gives exactly 300, and 25 would give 375 but is cut
        /// to 300; a count of 0 gives 0.
        /// </summary>
        public int RetryTimerInterval
        {
            get
            {
                int interval = _autoRetryCount * 15;
                if( interval > MaxRetryDelaySeconds )
                {
                    interval = MaxRetryDelaySeconds;
                }

                return interval;
            }
        }

        /// <summary>
        /// Remaining seconds shown to the user, such as "(35)" for a 45 second wait with 10 seconds
        /// gone. It is empty before the first failure or while no countdown is running. Change
        /// notification is raised only when a countdown is started or refused.
        /// </summary>
        public string RetryTimerCountdown
        {
            get
            {
                if( RetryTimerInterval == 0 ||
                    _timer == null || 
                    _timer.Enabled == false )
                {
                    return string.Empty;
                }

                return string.Concat( "(", RetryTimerInterval - RetryTimerElapsed, ")" );
            }
        }

        public int RetryTimerElapsed
        {
            get
            {
                return (int)DateTime.UtcNow.Subtract( _autoRetryStartDate ).TotalSeconds;
            }
        }

        /// <summary>
        /// All public actions return early once disposed, which happens as soon as the main window
        /// has been launched.
        /// </summary>
        public void Close()
        {
            if( IsDisposed )
                return;

            Log( "Close" );
            App.ShutdownSafely();
        }

        public void ShowBugReportWindow()
        {
            if( IsDisposed )
                return;

            try
            {
                Log( "ShowBugReportWindow" );
            }
            catch( Exception ex )
            {
                Logger.Error( ex );
            }
        }

        /// <summary>
        /// Starts over without waiting; the retry count is kept, so the next failure still waits
        /// longer.
        /// </summary>
        public void RetryImmediately()
        {
            if( IsDisposed )
                return;

            Log( "RetryImmediately" );

            Startup( _autoRetryCount );
        }

        /// <summary>
        /// Sets the network status before restarting the check with the same retry count.
        /// </summary>
        public void GoOffline()
        {
            if( IsDisposed )
                return;

            Log( "GoOffline" );

            NetworkManager.Instance.NetworkStatus = NetworkStatusType.ClientStarting;

            Startup( _autoRetryCount );
        }

        /// <summary>
        /// When Initialize reports that the manager was already initialized, the checks are skipped
        /// and the window is opened directly.
        /// </summary>
        public void Start()
        {
            if( IsDisposed )
                return;

            Log( "Start" );

            var isClientInitialized = Initialize( _launchMode, _lastExitUnexpected );
            if( isClientInitialized == false )
            {
                AppHelper.BeginInvoke( DispatcherPriority.Background, () => LaunchClientWindow( _launchMode ) );
                return;
            }

            Startup( _autoRetryCount );
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Returns false when CStartupManager is already initialized; in that case the four task
        /// properties are not set and stay null.
        /// </summary>
        private bool Initialize( ELaunchMode launchMode, bool lastExitUnexpected )
        {
            // If the last client exit was unexpected, check the process incompatibility list again too see if there are any processes that might
            // have caused this client shutdown. If there are, show the user a dialog IMMEDIATELY
            if( launchMode == ELaunchMode.Normal && lastExitUnexpected )
            {
                Log( "Initialize - Showing ProcessIncompatibilityMessage" );

                ShowProcessIncompatibilityMessage( RadiumApp.ApplicationTitle + " has detected running application(s) which may prevent it from running properly: ", EWarningFrequency.AfterCrash, ECompatibilityLevel.Crash );
            }

            if( CStartupManager.IsInitialized == true )
            {
                Log( "Initialize - CStartupManager Already Initialized" );
                return false;
            }

            // The task objects are read before Initialize is called, so they are available as soon
            // as the manager starts running them.
            FileIntegrityTask   = CStartupManager.GetTask( EStartupTask.Files );
            ConnectionTask      = CStartupManager.GetTask( EStartupTask.Connection );
            GameDatabaseTask    = CStartupManager.GetTask( EStartupTask.Databases );
            PluginsTask         = CStartupManager.GetTask( EStartupTask.Plugins );
        
            Log( "Initialize - Initializing CStartupManager" );

            CStartupManager.Initialize();

            return true;
        }

        /// <summary>
        /// The retry count is passed through so the manager knows which attempt this is; the first
        /// call uses 0. A running countdown is stopped, so it cannot start a second run.
        /// </summary>
        private void Startup( int retryCount )
        {
            Log( string.Concat( "Startup - retryCount: ", retryCount ) );

            _timer.Enabled = false;

            CStartupManager.Start( retryCount );
        }

        /// <summary>
        /// Raised when the manager finishes a run. On failure, a shown incompatibility notice
        /// replaces the automatic retry; without one, a countdown starts. On success, the window is
        /// opened at background priority.
        /// </summary>
        private void OnStartupManagerStarted( object sender, EventArgs e )
        {
            if( IsDisposed )
                return;

            Log( "StartupManager - Started" );

            if( CStartupManager.Passed == false )
            {
                AppHelper.Invoke( () =>
                {
                    if( ShowProcessIncompatibilityMessage( RadiumApp.ApplicationTitle + " has detected running application(s) which may prevent it from starting: ", EWarningFrequency.Immediate ) == false )
                    {
                        StartRetryTimerCountdown();
                    }
                } );
            }
            else
            {
                AppHelper.BeginInvoke( DispatcherPriority.Background, () => LaunchClientWindow( _launchMode ) );
            }
        }

        /// <summary>
        /// Exceptions are logged and not rethrown, so a failed retry does not reach the event
        /// source.
        /// </summary>
        private void OnLagunaRequestedConnect( object sender, EventArgs e )
        {
                try
                {
                    RetryImmediately();
                }
                catch( Exception ex )
                {
                    Logger.Error( ex );
                }

        }

        private void OnLagunaRequestedGoOffline( object sender, EventArgs e )
        {
            try
            {
                GoOffline();
            }
            catch( Exception ex )
            {
                Logger.Error( ex );
            }
        }

        /// <summary>
        /// Increments the count before checking it, so the first failure waits 15 seconds and the
        /// 101st failure gets no countdown. The countdown property is refreshed in both cases; when
        /// refused, the timer stays off and the countdown shows empty.
        /// </summary>
        private bool StartRetryTimerCountdown()
        {
            Log( "StartRetryTimerCountdown" );

            _autoRetryCount++;

            bool canRetry = _autoRetryCount <= MaxRetries;

            if( canRetry )
            {
                _autoRetryStartDate = DateTime.UtcNow;
                _timer.Enabled = true;

                Log( "Starting retry countdown." );
            }
            else
            {
                Log( "Exceeded max retries.  No countdown." );
            }

            OnPropertyChanged( "RetryTimerCountdown" );

            return canRetry;
        }

        /// <summary>
        /// Disabling the timer before calling Startup stops further ticks from starting a second
        /// run while this one is pending.
        /// </summary>
        private void RetryTimer_Elapsed( object sender, ElapsedEventArgs e )
        {
            if( IsDisposed )
                return;

            bool retry = RetryTimerElapsed >= RetryTimerInterval;
            if( retry )
            {
                Log( "RetryTimer - Complete" );

                _timer.Enabled = false;
                
                AppHelper.Invoke( () => Startup( _autoRetryCount ) );
            }
        }

        /// <summary>
        /// Theme loading failures are only logged; the window is launched either way.
        /// </summary>
        private void LaunchClientWindow( ELaunchMode launchMode )
        {
            //If the main window was created already, we got here too fast.  Just do nothing.  We will have to deal
            //with this second call when that other callback gets called.
            if( System.Windows.Application.Current.MainWindow is BasicMainWindow )
            {
                Log( "Client window created already, skipping." );
                return;
            }

            // Initialize the Theme Manager
            try
            {
                Logger.Info( "Loading Themes" );

                ThemeManager.Initialize( "Dratavo.Wpf.Themes" );
                ThemeManager.ApplyDefaultTheme( "Dark" );
            }
            catch( Exception ex )
            {
                Logger.Error( ex );
            }

            Log( "Launching client window" );

            LaunchMainWindowBasics( launchMode );
        }

        private void LaunchMainWindowBasics( ELaunchMode launchMode )
        {
            Log( "Launching Main Window Basics" );

            // Minimized launch puts the client in the Started state, and a failure there is only
            // logged. Any other mode sets Running with no catch.
            if( launchMode == ELaunchMode.Minimized )
            {
                // they don't want the window right away, so shove us back out of the way
                try
                {
                    CoreManager.ChangeState( EClientState.Started );
                }
                catch( Exception ex )
                {
                    Logger.Error( ex, "Unable to set trayed state!" );
                }
            }
            else
            {
                CoreManager.ChangeState( EClientState.Running );
            }

            BasicMainWindow initialWindow = null;

            // The launch mode is stored on RadiumApp before the window is built.
            try
            {
                RadiumApp.LaunchMode = launchMode;

                initialWindow = new BasicMainWindow();
            }
            catch( TypeInitializationException ex )
            {
                Logger.Error( ex, "Error launching main window" );
                BugReportingHelper.SafelySubmitAutoCrashReport( ex, "Error launching main window" );
                MessageBox.Show( "An unrecoverable error has occurred while launching " + RadiumApp.ApplicationTitle + ". If this error continues to occur, please re-install " + RadiumApp.ApplicationTitle + " to repair any files that may be corrupt.", RadiumApp.ApplicationTitle, System.Windows.MessageBoxButton.OK );
                System.Environment.Exit( 0 );
            }

            // Laguna and the HTML layer are told that initialization is complete, and then this
            // process disposes itself, which detaches all of its handlers.
            TaskEx.TryRun( () =>
               {
                    HtmlManager.Instance.RadiumInitialized();

                    Laguna.RadiumInitialized();

                    Dispose();
               });
        }
        #endregion

        #region Helper Methods

        /// <summary>
        /// Returns true only when a non-empty list of conflicting processes was found and raised as
        /// an app error. The caller's text and that list are separated by a blank line.
        /// </summary>
        private static bool ShowProcessIncompatibilityMessage( string message, EWarningFrequency warningFrequency = EWarningFrequency.Immediate, ECompatibilityLevel compatibilityLevel = ECompatibilityLevel.Startup )
        {
            string compatibilityMessage = RunningProcessHelper.GetIncompatiblityMessage( warningFrequency, compatibilityLevel );

            if( !string.IsNullOrEmpty( compatibilityMessage ) )
            {
                string text = message + Environment.NewLine + Environment.NewLine + compatibilityMessage;

                Laguna.Help.RaiseNotifyAppError( AppErrorType.RadiumIncompatibleSoftware, "Incompatible Software", text );

                return true;
            }

            return false;
        }

        /// <summary>
        /// Suggests an unexpected-startup reason while the last startup run has not passed, and a
        /// manual-start reason otherwise.
        /// </summary>
        public EBugReason DefaultBugReason
        {
            get
            {
                return CStartupManager.Passed == false
                           ? EBugReason.ClientStartupUnexpected
                           : EBugReason.ClientManualStart;
            }
        }

        private static void Log( string message )
        {
            Logger.Info( message );
        }

        #endregion

        #region IDisposable

        /// <summary>
        /// Safe to call more than once. It stops and frees the timer and removes every handler added
        /// in the constructor, so this instance is no longer called back.
        /// </summary>
        public void Dispose()
        {
            if( IsDisposed )
                return;

            IsDisposed = true;

            _timer.Enabled = false;
            _timer.Elapsed -= RetryTimer_Elapsed;
            _timer.Dispose();

            CStartupManager.Started                     -= OnStartupManagerStarted;
            Laguna.Session.LagunaRequestedConnect       -= OnLagunaRequestedConnect;
            Laguna.Session.LagunaRequestedGoOffline     -= OnLagunaRequestedGoOffline;
        }

        #endregion
    }

    #endregion
}
