/*
 * Tests the installed-games plug-in over the platform fixture: what it keeps about an installed
 * game, how up-to-date depends on the entitlement and the server's current version, when a record
 * is dropped, and how a running game is detected. The last test checks that the user log records
 * the current user when started. Install("a", "1.0") gives the record the tests work on; the
 * assertions show its title is "Game a" and its entitlement "ent-a".
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using Amazon.MCP.Common.Contracts;
using Amazon.MCP.Common.Data;
using Amazon.MCP.Common.Implementations;
using Amazon.MCP.Plugin.Persistence;
using Amazon.MCP.Plugin.Persistence.Models;
using Amazon.MCP.Plugin.PlatformServices_Windows.Models;
using MCP.Plugin.InstalledGames;
using Xunit;

namespace Tests.Platform
{
    public class InstalledGamesTests : PlatformFixture
    {
        [Fact]
        public void RecordsAreKeptAndStatesFollowThem()
        {
            var pid = Install("a", "1.0").ProductId;

            Assert.Equal("Game a", InstalledGames.Get(pid).ProductTitle);
            Assert.Equal(new[] { "a" }, InstalledGames.All(10).Select(g => g.Id));
            Assert.True(InstalledGames.IsInstalled(pid));
            Assert.True(InstalledGames.IsUpToDate(pid).Result);
            Assert.False(InstalledGames.IsRunning(pid));

            // A newer version on the server makes it out of date, and so does a cleared version.
            Entitlements.CurrentVersions["ent-a"] = "1.1";
            Assert.False(InstalledGames.IsUpToDate(pid).Result);
            Entitlements.CurrentVersions["ent-a"] = "1.0";
            InstalledGames.ClearInstalledVersion(pid);
            // Clearing the installed version leaves an empty string, and the game then counts as
            // out of date even though the server's version is back to 1.0.
            Assert.Equal("", InstalledGames.Get(pid).InstallVersion);
            Assert.False(InstalledGames.IsUpToDate(pid).Result);
        }

        [Fact]
        public void RecordWhoseFolderIsGoneIsDropped()
        {
            var info = Install("a", "1.0");
            // Once the install folder is deleted, the record is dropped: not installed and Get
            // returns null.
            Directory.Delete(info.InstallDirectory, true);
            Assert.False(InstalledGames.IsInstalled(info.ProductId));
            Assert.Null(InstalledGames.Get(info.ProductId));
        }

        [Fact]
        public void UpToDateNeedsAnEntitlementAndAServerVersion()
        {
            var pid = Install("a", "1.0").ProductId;
            Entitlements.CurrentVersions.Clear();
            // Owned but with no server version, the check throws DbEntitlementInvalidException;
            // GetAwaiter().GetResult() lets it surface as itself rather than wrapped in an
            // AggregateException as Result would.
            Assert.Throws<DbEntitlementInvalidException>(() => InstalledGames.IsUpToDate(pid).GetAwaiter().GetResult());
            Entitlements.Owned.Clear();
            // Without any entitlement, or for an unknown product, the answer is false, not an
            // exception.
            Assert.False(InstalledGames.IsUpToDate(pid).Result);
            Assert.False(InstalledGames.IsUpToDate(new ProductId("none")).Result);
        }

        [Fact]
        public void RunningGameIsSeenByItsExecutable()
        {
            var info = Install("a", "1.0");
            var exe = Path.Combine(info.InstallDirectory, "game");
            // A system sleep program copied under the name "game" into the install folder gives a
            // process whose executable lies there.
            File.Copy("/bin/sleep", exe);
            // The process sleeps 30 seconds and is killed in the finally block even if the
            // assertion fails.
            using (var game = Process.Start(exe, "30"))
            {
                try
                {
                    Assert.True(InstalledGames.IsRunning(info.ProductId));
                }
                finally
                {
                    game.Kill();
                }
            }
        }

        [Fact]
        public void UserLogRecordsTheUserAtStart()
        {
            // The user log gets its own store under Root/db and the real Windows services driver
            // for the current user.
            var users = new UserLogDatabase(new BaseDatabaseInstance<UserLog>(new TestablePersistence(Path.Combine(Root, "db"))),
                new WindowsServicesDriver(), new Clock());
            // Starting the log after the container is built records the current user, and it must
            // be the only user listed.
            users.StartPostContainerBuild();
            Assert.Equal(new[] { new WindowsServicesDriver().CurrentUser }, users.AllUsers());
        }
    }
}
