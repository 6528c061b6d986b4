/*
 * The desktop client as an application: its name, version and folders, how it was launched, and
 * its start-up and shutdown steps that do not need the UI. Initialize starts logging and asks the
 * self-updater for a newer build before anything else (an update being installed ends this start);
 * ProcessStartup reads the launch mode and runs the link commands the client was started with.
 * Shutdown asks the host (through ShutdownRequested) to stop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Dratavo.Common;
using Dratavo.Common.Base;
using Dratavo.Logging;
using Dratavo.Radium.Addons.Migration;
using Dratavo.Radium.Desktop;
using Dratavo.Radium.Enumerations;
using Dratavo.Radium.Friends;
using Dratavo.Radium.Settings;
using Dratavo.Radium.Utilities;
using Dratavo.UpdaterCore;

namespace Dratavo.Radium
{
    public enum RadiumAppInitializationResult
    {
        Success,
        FailedLoggingInitialization,
        /// <summary>This start ends here: an update is being installed.</summary>
        Exit
    }

    public static class RadiumApp
    {
        public const string ApplicationTitle = "Twitch";

        public static LogCategory Logger { get; } = new LogCategory("RadiumApp");

        /// <summary>The update check is shown, with its status (null: the default text).</summary>
        public static event EventHandler<CEventArgs<string>> ShowUpdateCheck;

        public static event EventHandler CloseUpdateCheck;

        /// <summary>Something in the client asks the application to shut down.</summary>
        public static event EventHandler ShutdownRequested;

        public static bool IsStarted { get; set; }

        public static ELaunchMode LaunchMode { get; set; }

        /// <summary>The client did not shut down in order the last time it ran.</summary>
        public static bool UnexpectedExit { get; private set; }

        /// <summary>Windows runs the client in a compatibility mode.</summary>
        public static bool IsCompatibilityMode { get; private set; }

        /// <summary>Started by the version 5 client to move over to this one.</summary>
        public static bool V5MigrationLaunch { get; set; }

        public static string V5MigrationCommand { get; set; }

        public static bool V5Exists { get; set; }

        public static Version ApplicationVersion => (Assembly.GetEntryAssembly() ?? typeof(RadiumApp).Assembly).GetName().Version;

        public static string ApplicationPath => AppDomain.CurrentDomain.BaseDirectory;

        public static string DataPath => StartupSettings.DataDirectory;

        public static string LogPath => Path.Combine(DataPath, "Logs");

        public static RadiumAppInitializationResult Initialize(string[] args)
        {
            try
            {
                Dratavo.Logging.Logger.Init(new LoggerConfig(LogPath, "Client"));
            }
            catch (Exception)
            {
                return RadiumAppInitializationResult.FailedLoggingInitialization;
            }

            Logger.Info("Starting", new { Version = ApplicationVersion, Arguments = string.Join(" ", args) });
            UnexpectedExit = StartupSettings.UnexpectedExit;
            StartupSettings.UnexpectedExit = true;
            StartupSettings.Save();

            if (!args.Contains("/updated") && BaseSingleton<ClientUpdater>.Instance.CheckForUpdates())
            {
                return RadiumAppInitializationResult.Exit;
            }

            return RadiumAppInitializationResult.Success;
        }

        /// <summary>Started with /alpha: the client follows the alpha branch from its next update on.</summary>
        public static void CheckForSwitchToAlpha(string[] args)
        {
            if (args.Contains("/alpha") && BaseSettings<GlobalSettings>.Instance.ReleaseType != ReleaseTypes.Alpha)
            {
                BaseSettings<GlobalSettings>.Instance.ReleaseType = ReleaseTypes.Alpha;
                BaseSettings<GlobalSettings>.Instance.Save();
            }
        }

        /// <summary>
        /// Started by Windows (/startup) or to launch a game, the client stays in the tray. The link
        /// commands it was started with, and those of a start that handed over to it, run as their
        /// handlers register.
        /// </summary>
        public static void ProcessStartup(string[] args)
        {
            var commands = args.Union(StartupSettings.PreviousStartupArgs ?? new string[0]).ToList();
            StartupSettings.PreviousStartupArgs = null;

            LaunchMode = args.Contains("/startup") || commands.Any(IsGameLaunch) ? ELaunchMode.Minimized : ELaunchMode.Normal;

            foreach (var command in commands.Where(c => !c.StartsWith("/")))
            {
                CommandProcessor.ProcessCommand(command);
            }
        }

        private static bool IsGameLaunch(string arg)
        {
            return URICommands.TryParse(arg, out var command, out _) && command == URICommands.Launch;
        }

        public static void CheckCompatibilityMode()
        {
            IsCompatibilityMode = !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("__COMPAT_LAYER"));
        }

        /// <summary>Takes over the user name the version 5 client was signed in with, when this client has none.</summary>
        public static void MigrateLogin()
        {
            var v5Settings = SettingsFinder.FindV5SettingsPath();
            if (v5Settings == null || !string.IsNullOrEmpty(StartupSettings.Username))
            {
                return;
            }

            var username = XDocument.Load(v5Settings).Descendants("Username").FirstOrDefault()?.Value;
            if (!string.IsNullOrEmpty(username))
            {
                Logger.Info("Sign-in name taken over from the version 5 client.");
                StartupSettings.Username = username;
            }
        }

        public static void InitializeFriends()
        {
            BaseSingleton<FriendsManager>.Instance.Initialize();
        }

        public static void SaveExitState()
        {
            StartupSettings.Save();
        }

        public static void Shutdown()
        {
            ShutdownRequested?.Invoke(null, EventArgs.Empty);
        }

        internal static void RaiseShowUpdateCheck(string status)
        {
            ShowUpdateCheck?.Invoke(null, new CEventArgs<string>(status));
        }

        internal static void RaiseCloseUpdateCheck()
        {
            CloseUpdateCheck?.Invoke(null, EventArgs.Empty);
        }
    }
}
