/*
 * The logging every core sets up first: Serilog to a daily file in the log folder, named with the
 * run's prefix (e.g. "migration-"), and the diagnostics mode the run was started in. Linking it
 * registers it in the container.
 */
using System.IO;
using Amazon.MCP.Common;
using Amazon.MCP.Common.Contracts;
using Autofac;
using Dratavo.Logging;
using Serilog;

namespace MCP.Configurations.Configuration
{
    /// <summary>How much the run reports of its diagnostics.</summary>
    public enum EDiagnosticsUploadMode
    {
        Normal,
        Verify,
        UploadOk
    }

    public class BaseContextServices
    {
        public BaseContextServices(EDiagnosticsUploadMode mode, IMetricsPlugin metrics, LogCategory dratavoLogger, string logPrefix = "")
        {
            Mode = mode;
            LogFile = Path.Combine(Constants.DratavoLogDirectory, $"{logPrefix}fuel-.log");
            Log.Logger = new LoggerConfiguration()
                .MinimumLevel.Debug()
                .WriteTo.File(LogFile, rollingInterval: RollingInterval.Day, shared: true)
                .CreateLogger();
            dratavoLogger?.Info($"Fuel logs to '{LogFile}' ({mode})");
        }

        public EDiagnosticsUploadMode Mode { get; }

        /// <summary>The log file's name before the day is added to it.</summary>
        public string LogFile { get; }

        public void PerformContainerLinkage(ContainerBuilder builder)
        {
            builder.RegisterInstance(this);
        }
    }
}
