/*
 * Detects whether the older launcher product is installed and, if so, runs the bundled installer
 * at LauncherPath in migration mode, waiting up to MigrationTimeoutSec seconds. The installer's
 * exit code is mapped to a migration result. Every path reports exactly one outcome through
 * RaiseMigrationComplete, including a timeout, a refused elevation prompt and any other start
 * failure. Exit-code failures carry the exit result's text; success and the other paths pass null.
 */
using Amazon.MCP.Common;
using Amazon.MCP.Common.CommandLineParser;
using Amazon.MCP.Common.Contracts;
using Amazon.MCP.Common.Utilities;
using Dratavo.Common;
using Dratavo.Logging;
using Dratavo.Radium.Fuel.Desktop;
using System;
using System.ComponentModel;
using System.Diagnostics;

namespace Dratavo.Radium.Fuel.Utilities
{
    public static class MigrationUtility
    {
        private static readonly LogCategory Logger = FuelUtility.Logger;

        public const string LauncherPath = @"Fuel\TwitchGameInstaller.exe";
        public const int MigrationTimeoutSec = 10;

        /// <summary>
        /// True when the installed-product lookup finds a location; it does not check that the
        /// installer at LauncherPath exists.
        /// </summary>
        public static bool WantsMigration()
        {
            return WindowsAppUtilities.TryFindInstalledLocationForProduct("Twitch Launcher 1.0.0") != null;
        }

        public static void DoMigration()
        {
            try
            {
                var args = new LauncherAppArgs();
                args.Mode = Amazon.MCP.Common.CommandLineParser.LauncherAppArgs.Modes.FuelMigration;
                var proc = ProcessEx.Start(new ProcessStartInfo(LauncherPath, args.ArgsString));
                // A TimeSpan of 0 hours, 0 minutes and 10 seconds gives 10000 milliseconds.
                // WaitForExit returns after that even if the installer is still running, and the
                // process is not stopped here.
                proc.WaitForExit((int)new TimeSpan(0, 0, MigrationTimeoutSec).TotalMilliseconds);

                if (proc.HasExited)
                {
                    // Only the three named failure results below get failure statuses; any other
                    // result, including ones not listed, is reported as success.
                    var exitresult = ExitResult.TryDeduceFromExitCodeInt(proc.ExitCode);
                    // This result is reported as Failed_ClosedBetaLauncher and logged as an error,
                    // even though the enum name contains Succeeded.
                    if (exitresult.MigrationResult == EMigrationResult.SucceededBetaClosedBetaUser)
                    {
                        Laguna.Fuel.RaiseMigrationComplete(Dratavo.Radium.Desktop.Models.Settings.Laguna.FuelMigrationStatus.Failed_ClosedBetaLauncher,
                            exitresult?.ToString());
                        Logger.Error($"Migration failed {exitresult}");
                    }
                    else if (exitresult.MigrationResult == EMigrationResult.Failed)
                    {
                        Laguna.Fuel.RaiseMigrationComplete(Dratavo.Radium.Desktop.Models.Settings.Laguna.FuelMigrationStatus.Failed_Generic,
                            exitresult?.ToString());
                        Logger.Error($"Migration failed {exitresult}");
                    }
                    else if (exitresult.MigrationResult == EMigrationResult.StopTimeout)
                    {
                        Laguna.Fuel.RaiseMigrationComplete(Dratavo.Radium.Desktop.Models.Settings.Laguna.FuelMigrationStatus.Failed_StopTimeout,
                            exitresult?.ToString());
                        Logger.Error($"Migration failed {exitresult}");
                    }
                    else
                    {
                        Laguna.Fuel.RaiseMigrationComplete(Dratavo.Radium.Desktop.Models.Settings.Laguna.FuelMigrationStatus.Succeeded, null);
                        Logger.Info($"Migration success {exitresult}");
                    }
                }
                else
                {
                    Laguna.Fuel.RaiseMigrationComplete(Dratavo.Radium.Desktop.Models.Settings.Laguna.FuelMigrationStatus.Failed_Timeout, null);
                    Logger.Error("Migration timeout.");
                }
                proc.Dispose();
            }
            catch (Exception ex) when (IsUACDenial(ex))
            {
                Laguna.Fuel.RaiseMigrationComplete(Dratavo.Radium.Desktop.Models.Settings.Laguna.FuelMigrationStatus.Failed_DeniedLauncherElevation, null);
                Logger.Info("UAC denied during fuel installer elevated launch");
            }
            catch (Exception ex)
            {
                Laguna.Fuel.RaiseMigrationComplete(Dratavo.Radium.Desktop.Models.Settings.Laguna.FuelMigrationStatus.Failed_Unknown, null);
                Logger.Error(ex, "Unknown error launching fuel installer during UAC elevated launch");
            }
        }

        /// <summary>
        /// Only a Win32Exception whose native code equals UAC_DENIED_ERROR_CODE counts; any other
        /// exception type or code returns false.
        /// </summary>
        private static bool IsUACDenial(Exception ex)
        {
            const int UAC_DENIED_ERROR_CODE = 1223;
            var w32ex = ex as Win32Exception;
            return w32ex != null && w32ex.NativeErrorCode == UAC_DENIED_ERROR_CODE;
        }
    }
}
