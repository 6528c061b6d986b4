/*
 * Points every data directory at one randomly named temporary folder that is created on first use
 * and then reused, reports Debug as the minimum log level, and leaves wiping as a no-op. The SDK
 * location is the running assembly's own directory.
 */
using Amazon.MCP.Common;
using Amazon.MCP.Common.Contracts;
using Serilog.Events;
using System.IO;
using System.Reflection;

namespace Amazon.MCP.Plugin.SecureStorage
{
    public class TestableAppConfig : IAppConfigPlugin
    {
        /// <summary>
        /// Null until the first GetUserDataDirectory call. After that it holds the created folder,
        /// so user and system data share one path for this instance's lifetime.
        /// </summary>
        private string tmpFolderPath = null;

        public string GetUserDataDirectory()
        {
            if(tmpFolderPath != null)
            {
                return tmpFolderPath;
            }
            // GetRandomFileName gives a random name, so each instance gets its own folder under
            // the system temp path.
            tmpFolderPath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(tmpFolderPath);
            return tmpFolderPath;
        }

        public LogEventLevel GetMinLogLevel()
        {
            return LogEventLevel.Debug;
        }

        public string GetUserDataDirectory(string subPath)
        {
            return Path.Combine(GetUserDataDirectory(), subPath);
        }

        public void WipeData()
        {
        }

        public string GetSystemDataDirectory()
        {
            return GetUserDataDirectory();
        }

        /// <summary>
        /// No subfolder is appended here, unlike the production SDK path.
        /// </summary>
        public string SdkLocation => Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

        public string FuelClientId => "clientid";

        public int[] ManifestRetrySeconds { get; }
    }
}
