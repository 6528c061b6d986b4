/*
 * Runs the built remover executable under mono as a separate process against games recorded in the
 * machine-wide store read through SystemPersistencePlugin. The constructor and Dispose both wipe
 * the app config data, so every test starts and ends with empty stores and no records from an
 * earlier run. Install writes a game folder whose executable is a copy of /bin/sleep, so a test
 * can keep the game running. Remove starts the remover with HOME set to a private folder, waits
 * for it and returns its exit code, which tests compare with EUninstallResult values.
 */
using System;
using System.Diagnostics;
using System.IO;
using Amazon.MCP.Common;
using Amazon.MCP.Common.Contracts;
using Amazon.MCP.Common.Data;
using Amazon.MCP.Common.Implementations;
using Amazon.MCP.Plugin.AppConfig;
using Amazon.MCP.Plugin.Persistence;
using Amazon.MCP.Plugin.PlatformServices_Windows.Models;
using MCP.Plugin.InstalledGames;
using Tests.Platform;
using Xunit;

namespace Tests.Remover
{
    /// <summary>
    /// The data remover run as the client and the OS uninstall entry start it, on a game recorded
    /// in the machine-wide store that the remover reads. It runs as a user of its own (its own
    /// home), so that its wipe of the user's registry stays out of this process's.
    /// </summary>
    public class RemoverTests : IDisposable
    {
        /// <summary>
        /// Random names, not created here: Install makes the library folder, the remover's own run
        /// fills the home folder, and Dispose deletes both if they exist.
        /// </summary>
        private readonly string _library = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly string _home = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly InstalledGamesPlugin _installedGames;

        public RemoverTests()
        {
            // Wiped before the store is built, so it opens empty.
            new AppConfigPlugin().WipeData();
            var entitlements = new TestEntitlements();
            // The store the remover process reads, so records saved here are what the remover
            // sees.
            _installedGames = new InstalledGamesPlugin(new BaseDatabaseInstance<GameInstallInfo>(new SystemPersistencePlugin(new AppConfigPlugin())),
                entitlements, entitlements, new JsonLaunchConfigProvider(), new WindowsProcessLauncher());
        }

        public void Dispose()
        {
            new AppConfigPlugin().WipeData();
            foreach (var folder in new[] { _library, _home })
                if (Directory.Exists(folder))
                    Directory.Delete(folder, true);
        }

        private GameInstallInfo Install(string id)
        {
            var dir = Path.Combine(_library, id);
            Directory.CreateDirectory(Path.Combine(dir, "data"));
            File.WriteAllText(Path.Combine(dir, "fuel.json"), "{\"Main\":{\"Command\":\"game\"}}");
            // A real program copied as "game", so a test can start it with a number of seconds and
            // have a process running from the game's folder; this needs a Unix system.
            File.Copy("/bin/sleep", Path.Combine(dir, "game"));
            File.WriteAllText(Path.Combine(dir, "data", "level.pak"), "level");
            var info = new GameInstallInfo
            {
                Id = id, ProductId = new ProductId(id), ProductTitle = "Game " + id, InstallDirectory = dir, Installed = true, InstallVersion = "1",
                ManifestData = new global::MCP.Common.Contracts.Manifest.Manifest()
            };
            // All three files written above are listed, so a full delete leaves nothing in the
            // folder.
            foreach (var file in new[] { "fuel.json", "game", "data/level.pak" })
                info.ManifestData.Files.Add(new global::MCP.Common.Contracts.Manifest.ManifestFile { Path = file });
            _installedGames.Save(info);
            return info;
        }

        private int Remove(string arguments)
        {
            var exe = Path.Combine(Path.GetDirectoryName(typeof(RemoverTests).Assembly.Location), "TwitchGameRemover.exe");
            // The path is quoted in case it holds spaces; the arguments are appended as given.
            var start = new ProcessStartInfo("mono", $"\"{exe}\" {arguments}") { UseShellExecute = false };
            // Mono keeps the current user's registry under HOME/.mono/registry, so the remover's
            // user data and registry wipe stay in the private home that the last test inspects.
            start.EnvironmentVariables["HOME"] = _home;
            using (var process = Process.Start(start))
            {
                // Waits with no timeout; a remover that never exits holds the test.
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        [Fact]
        public void InstalledGameIsRemovedInEveryModeTheCallersSend()
        {
            var info = Install("a");
            // Success removes the folder, while the record stays in the store, marked not
            // installed.
            Assert.Equal((int)EUninstallResult.Success, Remove($"--mode GameSilent --productid a"));
            Assert.False(Directory.Exists(info.InstallDirectory));
            Assert.False(_installedGames.Get(info.ProductId).Installed);

            // A second run finds it no longer installed.
            Assert.Equal((int)EUninstallResult.Failed, Remove($"--mode GameSilent --productid a"));
        }

        [Fact]
        public void RunningGameIsLeftAndMissingIdFails()
        {
            var info = Install("a");
            // The game sleeps for 30 seconds; the finally block kills it even if the assert fails,
            // so it does not outlive the test.
            using (var game = Process.Start(Path.Combine(info.InstallDirectory, "game"), "30"))
            {
                try
                {
                    Assert.Equal((int)EUninstallResult.Failed_IsRunning, Remove("--mode GameSilent --productid a"));
                }
                finally
                {
                    game.Kill();
                }
            }
            // A refused removal leaves the record marked installed.
            Assert.True(_installedGames.Get(info.ProductId).Installed);
            // Without a product id the run fails, and an unknown argument gives a raw exit code of
            // 1 rather than an EUninstallResult value.
            Assert.Equal((int)EUninstallResult.Failed, Remove("--mode GameSilent"));
            Assert.Equal(1, Remove("--bogus"));
            // None of the three failed runs touched the game folder.
            Assert.True(Directory.Exists(info.InstallDirectory));
        }

        [Fact]
        public void AllRemovesEveryGameAndWipesTheData()
        {
            var a = Install("a");
            var b = Install("b");

            // All mode takes no product id and must remove every recorded game as well as the data
            // folders checked below.
            Assert.Equal((int)EUninstallResult.Success, Remove("--mode All"));

            Assert.False(Directory.Exists(a.InstallDirectory));
            Assert.False(Directory.Exists(b.InstallDirectory));
            Assert.False(Directory.Exists(Constants.SystemDataPathFull));
            // The user data folder under the remover's private home is gone as well.
            Assert.False(Directory.Exists(Path.Combine(_home, ".local", "share", "Twitch", "Fuel")));
            // The remover's secure storage, made when it started, is wiped too.
            Assert.True(Directory.Exists(Path.Combine(_home, ".mono", "registry", "CurrentUser", "software")));
            Assert.False(Directory.Exists(Path.Combine(_home, ".mono", "registry", "CurrentUser", "software", "twitch")));
        }
    }
}
