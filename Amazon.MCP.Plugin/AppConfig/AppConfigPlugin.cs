/*
 * Serves production settings: user data under a fixed app-data path, system data under a fixed
 * system path that is created on demand, Information-level logging, and an SDK subfolder beside
 * the running assembly. WipeData deletes both trees recursively, each inside its own try block.
 */
using Amazon.MCP.Common.Contracts;
using Serilog;
using Serilog.Events;
using System.IO;
using System.Reflection;

namespace Amazon.MCP.Plugin.AppConfig
{
    public class AppConfigPlugin : IAppConfigPlugin
    {
        public string GetUserDataDirectory()
        {
            return Common.Constants.AppDataPathFull;
        }

        /// <summary>
        /// Path.Combine returns subPath unchanged when subPath is a rooted path.
        /// </summary>
        public string GetUserDataDirectory(string subPath)
        {
            return Path.Combine(Common.Constants.AppDataPathFull, subPath);
        }

        public LogEventLevel GetMinLogLevel()
        {
            return LogEventLevel.Information;
        }

        public void WipeData()
        {
            Log.Information("WipeData");
            try
            {
                // Only IOException is caught and logged, so that failure still lets the
                // system-data delete run. Other exceptions, such as UnauthorizedAccessException,
                // propagate and skip it.
                Directory.Delete(GetUserDataDirectory(), true);
            }
            catch (System.IO.IOException ex)
            {
                Log.Information(ex, string.Format("Unable to remove {0}", GetUserDataDirectory()));
            }
            try
            {
                // GetSystemDataDirectory recreates the folder if it is missing, so this delete
                // always finds an existing path.
                Directory.Delete(GetSystemDataDirectory(), true);
            }
            catch (System.IO.IOException ex)
            {
                Log.Information(ex, string.Format("Unable to remove {0}", GetSystemDataDirectory()));
            }
        }

        public string GetSystemDataDirectory()
        {
            string systemDataDirectory = Common.Constants.SystemDataPathFull;
            // Creating the folder on read lets callers write to the returned path at once.
            if (!Directory.Exists(systemDataDirectory))
            {
                Directory.CreateDirectory(systemDataDirectory);
            }
            return systemDataDirectory;
        }

        public string SdkLocation
        {
            get
            {
                Log.Information("SdkLocation()");
                return Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), @"Fuel\Sdk");
            }
        }
    }
}
