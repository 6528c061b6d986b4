/*
 * Sets up metrics and a crash dumper first, then checks for an already running copy, and only then
 * initializes logging and hands the metrics, dumper, arguments and logger to the application
 * core's Start.
 */
using System;
using MCP.AppCore;
using System.Security.Principal;
using Amazon.MCP.Common.Contracts;
using Amazon.MCP.Plugin.Metrics;
using Dratavo.Logging;
using Amazon.MCP.Plugin.PlatformServices_Windows.Models;

namespace MCP.App.UAC
{
    public class Program
    {
        static void Main(string[] args)
        {
            var metricsPlugin = new MetricsPlugin("ANALYTICS_TRACKING_ID", DateTime.UtcNow);
            var crashDumper = new LoggedCrashDumper(
                args,
                "UAC",
                metricsPlugin,
                true,
                false,
                true,
                "Dumps"
                );

            var launcher = new WindowsProcessLauncher();
            // When this returns true, Main exits before logging is initialized or the core is
            // started.
            if (launcher.FocusOrQuitIfRunning("TwitchLauncherUAC"))
                return;

            Logger.Init(new LoggerConfig(Amazon.MCP.Common.Constants.DratavoLogDirectory, "Fuel"));
            var logger = new LogCategory("FuelUAC");
            MCP.AppCore.AppCore appCore = new DangerousAppCore("UAC");
            // Start reuses the metrics plugin and crash dumper created at the top of Main.
            appCore.Start(crashDumper, metricsPlugin, args, logger);
            return;
        }
    }
}
