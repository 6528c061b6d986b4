/*
 * What the client knows of a game launch it was started for: whether its command line carries a
 * launch link, the game id of that link (taken once), when the launch began, and the launch-status
 * events that the launching-game popup follows.
 */
using System;
using System.Linq;
using Dratavo.Common.Base;
using Dratavo.Radium.Utilities;

namespace Dratavo.Radium.Fuel
{
    public enum FuelLaunchStatus
    {
        None,
        PlatformLaunching,
        Launching,
        CheckingForUpdates,
        LaunchComplete,
        CancelInstall,

        /// <summary>The start-up's name for a launch under way.</summary>
        LaunchingGame = Launching,
    }

    public class FuelLaunchStatusChangedEventArgs : EventArgs
    {
        public FuelLaunchStatusChangedEventArgs(FuelLaunchStatus launchStatus, string gameTitle)
        {
            LaunchStatus = launchStatus;
            GameTitle = gameTitle;
        }

        public FuelLaunchStatus LaunchStatus { get; }
        public string GameTitle { get; }
    }

    public class FuelHelper : BaseSingleton<FuelHelper>
    {
        private bool _launchGameIdTaken;

        public static event EventHandler<FuelLaunchStatusChangedEventArgs> FuelLaunchStatusChanged;

        /// <summary>True until the first launch has been handled.</summary>
        public static bool IsFirstLaunch { get; set; } = true;

        /// <summary>True while the launch being handled is the one the client was started for.</summary>
        public static bool InvokeLaunchedApp => IsFirstLaunch && IsLaunchingGame();

        public DateTime LaunchStartTime { get; set; } = DateTime.UtcNow;

        /// <summary>Milliseconds from the start of the launch to now.</summary>
        public long TimeToLaunch(DateTime now) => (long)(now - LaunchStartTime).TotalMilliseconds;

        public void RaiseFuelLaunchStatusChanged(FuelLaunchStatusChangedEventArgs args)
        {
            FuelLaunchStatusChanged?.Invoke(this, args);
        }

        public static bool IsLaunchingGame() => IsLaunchingGame(Environment.GetCommandLineArgs());

        public static bool IsLaunchingGame(string[] args) => LaunchGameId(args) != null;

        /// <summary>The game id of the launch link the client was started with, the first time it is asked; null after.</summary>
        public string TryPopFuelLaunchGameID()
        {
            lock (this)
            {
                if (_launchGameIdTaken)
                    return null;
                _launchGameIdTaken = true;
            }
            return LaunchGameId(Environment.GetCommandLineArgs());
        }

        private static string LaunchGameId(string[] args)
        {
            foreach (var arg in args)
            {
                if (URICommands.TryParse(arg, out var command, out var argument) && command == URICommands.Launch)
                    return argument;
            }
            return null;
        }
    }
}
