/*
 * Tests of the game manager's Diablo III and League behaviors against real processes and files.
 * The shared fixture initializes the manager once and gives a temporary folder. Each test writes
 * install files (logs, settings, registry key), starts a renamed copy of /bin/sleep as the game's
 * program so the process manager detects it, then polls the behavior's properties as it appends or
 * writes files. The game is killed in finally, and Stop waits long enough for the manager to see
 * the exit before the next test.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Dratavo.Friends.Enums;
using Dratavo.Radium.GameAPI;
using Dratavo.Radium.Games.Manager;
using Dratavo.Radium.Overlay;
using Microsoft.Win32;
using Xunit;

namespace Tests.Companion
{
    /// <summary>
    /// One CompanionFixture, so one GameManager initialization, serves every test in the
    /// collection.
    /// </summary>
    [CollectionDefinition("Companion")]
    public class CompanionCollection : ICollectionFixture<CompanionFixture>
    {
    }

    /// <summary>The game manager as the client's start-up initializes it, and a folder for game installs.</summary>
    public class CompanionFixture : IDisposable
    {
        public string Root { get; } = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public CompanionFixture()
        {
            Directory.CreateDirectory(Root);
            // Initialized once as at client start-up; the behaviors the tests read come from here.
            GameManager.Instance.Initialize();
        }

        public void Dispose()
        {
            // J46 creates this key; false keeps the delete from throwing when a run never created
            // it.
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\diablo3", false);
            Directory.Delete(Root, true);
        }
    }

    /// <summary>
    /// Diablo III and League: a game installed in a folder the test makes starts (its program is a copy of
    /// sleep), the process manager sees it, and the game manager drives the game's behavior.
    /// </summary>
    [Collection("Companion")]
    public class CompanionTests
    {
        private readonly CompanionFixture _fixture;

        public CompanionTests(CompanionFixture fixture)
        {
            _fixture = fixture;
        }

        /// <summary>
        /// Single fails the test when no behavior, or more than one, has the id.
        /// </summary>
        private static IGameBehavior Behavior(int gameId) => GameManager.Instance.Behaviors.Single(b => b.GameID == gameId);

        /// <summary>
        /// The copy carries the game's program name, so the process manager matches it as that
        /// game. The argument 120 keeps it alive 120 s, and overwriting lets the same folder be
        /// used again.
        /// </summary>
        private static Process StartGame(string folder, string program)
        {
            var path = Path.Combine(folder, program);
            File.Copy("/bin/sleep", path, true);
            return Process.Start(new ProcessStartInfo(path, "120") { UseShellExecute = false });
        }

        private static void Stop(Process game)
        {
            game.Kill();
            // The exit is complete before the wait below starts counting.
            game.WaitForExit();
            // The process manager looks every 2 s; the game manager then tells the behavior.
            Thread.Sleep(2500);
        }

        private static void Wait(Func<bool> condition, string what)
        {
            // Waits up to 15 s; the text tells which state never came.
            Assert.True(SpinWait.SpinUntil(condition, 15000), what);
        }

        [Fact]
        public void J46_DiabloIdentityFromRegistryAndLogTail()
        {
            var install = Path.Combine(_fixture.Root, "Diablo III");
            Directory.CreateDirectory(install);
            using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\diablo3"))
                key.SetValue("URL Protocol", "EU");
            var log = Path.Combine(install, "Diablo III.log");
            // The battle tag line ends in a space, and the name read from it is trimmed:
            // Player#1234.
            File.WriteAllText(log, "12:00:01 Client started\n12:00:05 Account BattleTag: Player#1234 \n");
            var diablo = Behavior(414);
            // Before the game runs, the avatar is the preferred one passed in.
            Assert.Equal("preferred.png", diablo.GetAvatarUrl("preferred.png"));
            int changes = 0;
            // Changed may be raised on a file-watching thread, so the count is updated atomically.
            diablo.Changed += (s, e) => Interlocked.Increment(ref changes);

            var game = StartGame(install, "Diablo III.exe");
            try
            {
                Wait(() => diablo.InGameName == "Player#1234", "battle tag from the log");
                Assert.Equal("EU", diablo.InGameRegion);
                // Without the ladder tag the avatar stays the preferred one.
                Assert.Equal("preferred.png", diablo.GetAvatarUrl("preferred.png"));
                var client = new DiabloClient("EU");
                // Passing US changes nothing: the page equals an EU client's page for the same
                // tag.
                Assert.Equal(client.GetCharacterPage("Player#1234"), diablo.GetCharacterPage("Player#1234", "US"));

                // The first login line holds an unformatted placeholder and must be skipped. The
                // second gives the ladder tag Ladder#5678, and the third repeats the known tag.
                File.AppendAllText(log, "12:01:00 Starting another login for [{0}] <pending>\n" +
                                        "12:01:01 Starting another login for Ladder#5678 <ok>\n12:01:02 Account BattleTag: Player#1234\n");
                Wait(() => diablo.GetAvatarUrl("preferred.png") != "preferred.png", "avatar once the ladder tag is known");
                // The avatar is built from both the battle tag and the ladder tag.
                Assert.Equal(client.GetAvatar("Player#1234", "Ladder#5678"), diablo.GetAvatarUrl("preferred.png"));

                File.AppendAllText(log, "12:30:00 Account BattleTag: Second#42\n");
                Wait(() => diablo.InGameName == "Second#42", "a later battle tag");
                // One change each for the name, the ladder tag and the later name, raised once a
                // batch of lines is read: the unformatted and the repeated tags change nothing.
                Wait(() => changes == 3, "a change for each new tag");
                // The pause lets a late, unwanted change arrive before the count is checked again.
                Thread.Sleep(500);
                Assert.Equal(3, changes);
            }
            finally
            {
                Stop(game);
            }
        }

        [Fact]
        public void J47_LeagueIdentitiesFromLogsAndSettings()
        {
            var install = Path.Combine(_fixture.Root, "League of Legends");
            var logs = Path.Combine(install, "Logs");
            Directory.CreateDirectory(logs);
            var now = DateTime.UtcNow;
            // The settings file holds two region entries differing in case, read by the behavior
            // once the game runs.
            File.WriteAllText(Path.Combine(install, "lcu.identities.settings"), "version: 2\nRegion:euw\nregion:na\n");
            // Each log gets a set write time, so the order by time is fixed whatever the order of
            // writing.
            void Log(string name, DateTime written)
            {
                File.WriteAllText(Path.Combine(logs, name), "log\n");
                File.SetLastWriteTimeUtc(Path.Combine(logs, name), written);
            }
            // Two days old and older than lol.cfg, this log is not among the identities asserted
            // below.
            Log("Before%20Change.log", now.AddDays(-2));
            File.WriteAllText(Path.Combine(install, "lol.cfg"), "LastRegion=EUW\n");
            File.SetLastWriteTimeUtc(Path.Combine(install, "lol.cfg"), now.AddDays(-1));
            Log("Second.log", now.AddHours(-2));
            Log("Some%20Name.log", now.AddHours(-1));
            // These launcher logs and the text file are the newest, yet the current account stays
            // Some Name, so none of them counts as an account.
            Log("lol_launcher_0001.log", now);
            Log("reg_oa_live_0001.log", now);
            Log("notes.txt", now);
            var league = Behavior(341);
            // Before the game runs, the region is OCE, not one from the files above.
            Assert.Equal("OCE", league.InGameRegion);

            var game = StartGame(install, "lol.launcher.exe");
            try
            {
                // The account name is the log name with %20 read as a space.
                Wait(() => league.InGameName == "Some Name", "newest account log");
                Assert.Equal("EUW", league.InGameRegion);
                // Of the log files, only the two accounts written after lol.cfg are listed.
                Assert.Equal(new[] { "Second", "Some Name" }, league.Identities.Select(i => i.Id).OrderBy(i => i));
                var some = league.Identities.Single(i => i.Id == "Some Name");
                // A listed account that is not current reports IsCurrent as null. Its LastSeen is
                // its log's write time, and its avatar URL keeps the %20 and a lower-case region.
                Assert.Equal(new object[] { "Some Name", 341, FriendPlatform.None, "EUW", "http://avatar.lolking.net/euw/Some%20Name.png", null, File.GetLastWriteTimeUtc(Path.Combine(logs, "Some%20Name.log")) },
                             new object[] { some.Name, some.GameId, some.Platform, some.Region, some.AvatarUrl, some.IsCurrent, some.LastSeen });
                Assert.Equal("http://avatar.lolking.net/euw/Some%20Name.png", league.GetAccountAvatarUrl("preferred.png"));
                // The character page uses the region in upper case.
                Assert.Equal("http://www.lolking.net/summoner/EUW/Some%20Name", league.GetCharacterPage("Some Name", "EUW"));

                // A log the game writes now makes its account the current one.
                File.WriteAllText(Path.Combine(logs, "New%20One.log"), "log\n");
                Wait(() => league.InGameName == "New One", "account of the new log");
                // Each watcher event for the file rescans, listing the account before marking it
                // current, so the mark is awaited.
                Wait(() => league.Identities.Single(i => i.Id == "New One").IsCurrent == true, "new account marked current");
                // A launcher log written later leaves the current account as it was.
                File.WriteAllText(Path.Combine(logs, "lol_launcher_0002.log"), "log\n");
                // Gives the watcher time to react before the name is checked.
                Thread.Sleep(1000);
                Assert.Equal("New One", league.InGameName);

                // With the settings file unreadable the region is unknown, and the accounts are
                // still reported.
                using (new FileStream(Path.Combine(install, "lcu.identities.settings"), FileMode.Open, FileAccess.Read, FileShare.None))
                {
                    File.WriteAllText(Path.Combine(logs, "Locked%20Out.log"), "log\n");
                    Wait(() => league.InGameName == "Locked Out", "account logged while the settings are locked");
                }
                // Checked after the lock ends: the null region read while the file was locked is
                // still reported.
                Assert.Null(league.InGameRegion);
            }
            finally
            {
                // Killed in finally so that a failing assertion does not leave the game for the
                // next test.
                Stop(game);
            }
        }
    }
}
