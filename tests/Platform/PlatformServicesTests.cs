/*
 * Checks that registering a game's uninstaller writes an entry under the OS uninstall key with the
 * game's title, folder and remover command, and that unregistering deletes it and, once the entry
 * is gone, reports false.
 */
using System.IO;
using Amazon.MCP.Common;
using Amazon.MCP.Plugin.PlatformServices_Windows.Models;
using Microsoft.Win32;
using Xunit;

namespace Tests.Platform
{
    public class PlatformServicesTests : PlatformFixture
    {
        [Fact]
        public void UninstallEntryIsRegisteredAndRemoved()
        {
            var info = Install("a", "1.0");
            Assert.True(Registration.RegisterUninstaller(info.ProductId, Entitlements.Get(info.ProductId), info, 4096, "game.exe"));

            using (var key = Registry.LocalMachine.OpenSubKey(WindowsRegisterInstallation.UninstallRegistryLocation + "\\a"))
            {
                Assert.Equal("Game a", key.GetValue("DisplayName"));
                Assert.Equal(info.InstallDirectory, key.GetValue("InstallLocation"));
                var uninstall = (string)key.GetValue("UninstallString");
                // The command names the remover file at the path derived from the game's folder
                // and ends with the mode and quoted product id that the remover reads.
                Assert.Contains(Path.GetFileName(Constants.GetUninstallerExePathFromGamePath(info.InstallDirectory)), uninstall);
                Assert.EndsWith("--mode Game --productid \"a\"", uninstall);
            }

            Assert.True(Registration.UnregisterUninstaller(info.ProductId));
            Assert.Null(Registry.LocalMachine.OpenSubKey(WindowsRegisterInstallation.UninstallRegistryLocation + "\\a"));
            // With the entry already deleted, a second unregister reports false.
            Assert.False(Registration.UnregisterUninstaller(info.ProductId));
        }
    }
}
