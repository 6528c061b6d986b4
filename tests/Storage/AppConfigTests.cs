/*
 * Checks AppConfigPlugin against the machine's real folders: paths taken from Constants, the
 * default log level and SDK location, the system folder being made on read, and a wipe that
 * removes both folders and can be repeated. TestableAppConfig gives each instance its own
 * temporary folder, used for both user and system data.
 */
using System.IO;
using Amazon.MCP.Common;
using Amazon.MCP.Plugin.AppConfig;
using Amazon.MCP.Plugin.SecureStorage;
using Serilog.Events;
using Xunit;

namespace Tests.Storage
{
    public class AppConfigTests
    {
        [Fact]
        public void FoldersLogLevelSdkAndWipe()
        {
            var config = new AppConfigPlugin();
            Assert.Equal(Constants.AppDataPathFull, config.GetUserDataDirectory());
            // A subfolder name is joined under the user data folder.
            Assert.Equal(Path.Combine(Constants.AppDataPathFull, "db"), config.GetUserDataDirectory("db"));
            Assert.Equal(LogEventLevel.Information, config.GetMinLogLevel());
            // A verbatim string, so the suffix is matched with a backslash.
            Assert.EndsWith(@"Fuel\Sdk", config.SdkLocation);

            // The system folder is made on first read.
            Directory.CreateDirectory(config.GetUserDataDirectory());
            Assert.True(Directory.Exists(config.GetSystemDataDirectory()));

            // Removes both the user and the system data folders.
            config.WipeData();
            Assert.False(Directory.Exists(Constants.AppDataPathFull));
            Assert.False(Directory.Exists(Constants.SystemDataPathFull));
            // A second wipe finds nothing and does not fail.
            config.WipeData();
        }

        [Fact]
        public void TestableConfigKeepsOneTemporaryFolder()
        {
            var config = new TestableAppConfig();
            var folder = config.GetUserDataDirectory();
            Assert.True(Directory.Exists(folder));
            // One folder serves as both user and system data, and a subfolder name is joined under
            // it.
            Assert.Equal(folder, config.GetSystemDataDirectory());
            Assert.Equal(Path.Combine(folder, "x"), config.GetUserDataDirectory("x"));
            // Each new instance makes a different folder.
            Assert.NotEqual(folder, new TestableAppConfig().GetUserDataDirectory());
        }
    }
}
