/*
 * Declares the app's configuration: user and system data folders, the minimum log level, a data
 * wipe and the SDK location.
 */
using Serilog.Events;

namespace Amazon.MCP.Common.Contracts
{
    public interface IAppConfigPlugin
    {
        string GetUserDataDirectory();
        string GetUserDataDirectory(string subPath);
        string GetSystemDataDirectory();
        LogEventLevel GetMinLogLevel();
        void WipeData();
        string SdkLocation { get; }
    }
}
