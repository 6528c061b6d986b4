/*
 * Runs the download plug-in end to end against a local StandIn.Server, through a real
 * EntitlementPlugin whose login always supplies a fixed token. Each test instance gets a random
 * temp root that holds the server's data folder and a game folder. Files are published there as
 * version 1.0 of ent-1, and DownloadProductWithRetryASync is driven against them. Hub messages,
 * RecordedMetrics counters and the server's request log show what was fetched, from which source
 * and how often. Dispose stops the server, clears the immutable flag, drops the hash cache and
 * deletes the root.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Amazon.MCP.Common.Contracts;
using Amazon.MCP.Common.Implementations;
using Amazon.MCP.Plugin.Download;
using Amazon.MCP.Plugin.Download.Messages;
using Amazon.MCP.Plugin.Download.Models;
using Amazon.MCP.Plugin.Download.Models.Enums;
using Amazon.MCP.Plugin.Entitlement;
using Amazon.MCP.Plugin.Entitlement.Models;
using Amazon.MCP.Plugin.Entitlement.Services;
using Amazon.MCP.Plugin.SecureStorage;
using Tests.Platform;
using Xunit;
using Manifest = MCP.Common.Contracts.Manifest.Manifest;
using ManifestFile = MCP.Common.Contracts.Manifest.ManifestFile;

namespace Tests.Download
{
    /// <summary>A signed-in user whose token the stand-in server accepts.</summary>
    public class FixedTokenLogin : ITwitchLoginPlugin
    {
        /// <summary>
        /// Every call gets the same token and the login always reports itself valid and unexpired,
        /// so no refresh is needed; the setters do nothing.
        /// </summary>
        public string GetAccessToken() => "test-token";
        public void HandleAccessTokenFailure(bool setExtendedKrakenData = true) { }
        public bool IsLoggedIn() => true;
        public bool IsAccessTokenExpired() => false;
        public void SetAuthTokens(string accessToken, string refreshToken, bool allowSetExtendedKrakenData = true) { }
        public void InvalidateLogin() { }
        public string GetDisplayName() => "tester";
        public string GetGameToken(string clientid, IEnumerable<string> scopes) => null;
    }

    public class RecordedMetrics : IMetricsPlugin
    {
        public List<string> Counters { get; } = new List<string>();
        /// <summary>
        /// Only the metric name is kept. The lock serializes adds from callers on different
        /// threads, and CrashTests also uses this list.
        /// </summary>
        public void AddCounter(string source, string metric, string pivot = null, string pivotValue = null) { lock (Counters) Counters.Add(metric); }
        public void AddValue(string source, string metric, double value, string pivot = null, string pivotValue = null) { }
        public void FlushQueue() { }
    }

    /// <summary>The download plug-in over the real entitlement plug-in and the stand-in server.</summary>
    public class DownloadTests : IDisposable
    {
        private const string Manifests = "POST /coral/SoftwareDistributionService/GetDownloadManifest";
        private readonly string _root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly StandIn.Server _server;
        private readonly MessengerHub _hub = new MessengerHub();
        private readonly RecordedMetrics _metrics = new RecordedMetrics();
        private readonly DownloadPlugin _plugin;
        private readonly string _folder;

        public DownloadTests()
        {
            _server = new StandIn.Server(Path.Combine(_root, "server")).Start();
            _folder = Path.Combine(_root, "Games Library", "game");
            var entitlements = new EntitlementPlugin(new ReloggableAmazonSoftwareDistributionService(new FixedTokenLogin()), _hub, new int[0]);
            _plugin = new DownloadPlugin(_hub, new RegistryStorage(), _metrics, new TestOSDriver(_root), entitlements);
        }

        private string Publish(string relative, string content)
        {
            // Files land under products/ent-1/1.0, which the tests expect to be served as version
            // 1.0 of ent-1, as the VersionId assertion checks.
            var path = Path.Combine(_server.DataFolder, "products", "ent-1", "1.0", relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, content);
            return path;
        }

        private void Place(string relative, string content)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(_folder, relative)));
            File.WriteAllText(Path.Combine(_folder, relative), content);
        }

        /// <summary>
        /// Makes a file that File.Delete refuses: its folder is read-only, and for root, who may
        /// delete there anyway, the file is immutable.
        /// </summary>
        private static void Undeletable(string file, bool on)
        {
            // Dispose calls this whether or not the test made the file, so a missing file is
            // skipped.
            if (!File.Exists(file))
                return;
            // Waiting for chattr makes the flag take effect before the folder attribute changes
            // and the test continues; chattr's errors, as when not running as root, are kept out
            // of the output.
            Process.Start(new ProcessStartInfo("chattr", $"{(on ? "+i" : "-i")} \"{file}\"") { UseShellExecute = false, RedirectStandardError = true }).WaitForExit();
            File.SetAttributes(Path.GetDirectoryName(file), on ? FileAttributes.Directory | FileAttributes.ReadOnly : FileAttributes.Directory);
        }

        private int Requests(string request) => _server.Requests.Count(r => r == request);

        [Fact]
        public async Task DownloadsMissingAndCorruptFilesAndRemovesStaleOnes()
        {
            _server.Own("ent-1", "prod-1", "Game");
            var sources = new[] { "game.exe", Path.Combine("data", "present.pak"), Path.Combine("data", "corrupt.pak"), Path.Combine("data", "big.pak") }
                .ToDictionary(f => f, f => Publish(f, f + new string('x', f.Length * 5000)));
            // present.pak matches its source and should be verified in place, corrupt.pak differs
            // and must be fetched again, and big.pak and game.exe are absent locally.
            Place(Path.Combine("data", "present.pak"), File.ReadAllText(sources[Path.Combine("data", "present.pak")]));
            Place(Path.Combine("data", "corrupt.pak"), "corrupt");
            // old.dll and locked/old.pak are in the previous manifest but not published now, so
            // they are stale; saves/slot1 is in neither manifest and must survive.
            Place("old.dll", "stale");
            Place(Path.Combine("saves", "slot1"), "kept");
            Place(Path.Combine("locked", "old.pak"), "stale");
            Undeletable(Path.Combine(_folder, "locked", "old.pak"), true);
            var previous = new Manifest();
            previous.Files.Add(new ManifestFile { Path = "old.dll" });
            previous.Files.Add(new ManifestFile { Path = Path.Combine("locked", "old.pak") });
            long totalNeeded = 0;
            var finished = new List<string>();
            _hub.Subscribe<MessageTotalBytesNeededForDownload>(m => totalNeeded = m.Bytes);
            _hub.Subscribe<MessageDownloadFileFinished>(m => { lock (finished) finished.Add(m.File); });

            var result = await _plugin.DownloadProductWithRetryASync(new ProductId("prod-1"), "ent-1", _folder, new[] { 0 }, previous);

            Assert.Equal(EDownloadJobResult.Success, result.Result);
            Assert.Equal("1.0", result.ManifestWithVersion.VersionId);
            foreach (var source in sources)
                Assert.Equal(File.ReadAllBytes(source.Value), File.ReadAllBytes(Path.Combine(_folder, source.Key)));
            // Three files are expected: game.exe, corrupt.pak and big.pak, but not the already
            // valid present.pak.
            Assert.Equal(3, finished.Count);
            // With Linux separators the needed total is 40008 + 80016 + 60012 = 160036 bytes,
            // leaving out present.pak's 80016.
            Assert.Equal(sources.Where(s => !s.Key.Contains("present")).Sum(s => new FileInfo(s.Value).Length), totalNeeded);
            Assert.Equal(0, Requests("GET /files/ent-1/1.0/data/present.pak"));
            Assert.False(File.Exists(Path.Combine(_folder, "old.dll")));
            Assert.True(File.Exists(Path.Combine(_folder, "saves", "slot1")));
            // A stale file that cannot be deleted is left, and the others are still removed.
            Assert.True(File.Exists(Path.Combine(_folder, "locked", "old.pak")));
            // Every job starts on the primary links.
            Assert.Contains(Amazon.MCP.Common.Resources.MetricStrings.METRIC_DownloadSourcePrimary, _metrics.Counters);
        }

        [Fact]
        public async Task RefusedEntitlementIsNotRetriedAndReachesTheCaller()
        {
            Publish("game.exe", "game");

            // Nothing is owned on the server here, so the manifest request is refused, and even
            // with three entries in the array no second request is expected.
            await Assert.ThrowsAsync<NotEntitledSdsException>(() =>
                _plugin.DownloadProductWithRetryASync(new ProductId("prod-1"), "ent-1", _folder, new[] { 0, 0, 0 }));

            Assert.Equal(1, Requests(Manifests));
        }

        [Fact]
        public async Task ExpiredLinksAreRetriedWithAFreshManifestFromTheOtherSource()
        {
            _server.Own("ent-1", "prod-1", "Game");
            Publish("game.exe", "game");
            // A negative lifetime makes the first manifest's links expired on arrival; the expiry
            // message restores a one-hour lifetime, so the next manifest's links work.
            _server.LinkLifetime = TimeSpan.FromMinutes(-1);
            _hub.Subscribe<MessageDownloadFileExpired>(m => _server.LinkLifetime = TimeSpan.FromHours(1));

            var result = await _plugin.DownloadProductWithRetryASync(new ProductId("prod-1"), "ent-1", _folder, new[] { 0 });

            Assert.Equal(EDownloadJobResult.Success, result.Result);
            // Two manifest requests and the secondary-source counter show that the retry fetched a
            // new manifest from the other source.
            Assert.Equal(2, Requests(Manifests));
            Assert.Contains(Amazon.MCP.Common.Resources.MetricStrings.METRIC_DownloadSourceSecondary, _metrics.Counters);
        }

        [Fact]
        public void DiskFailuresAreCountedAsTheDiskErrorsTheJobReports()
        {
            // The manager and job get nulls since only the result bookkeeping is exercised, with
            // no server or files involved.
            var manager = new DownloadJobManager(null, _hub, null, _metrics);
            var job = new DownloadJob(manager, new ProductId("prod-1"), "ent-1", _folder, EDownloadSource.FromEntitlementService, null, null);
            var result = new DownloadJobResult();

            result.AddResult(job, null, new DownloadFileResult { Result = EDownloadResult.FileWriteError });
            result.UpdateResult();
            Assert.Equal(EDownloadJobResult.DiskIOError, result.Result);
            var full = new DownloadJobResult();
            full.AddResult(job, null, new DownloadFileResult { Result = EDownloadResult.OutOfSpace });
            full.UpdateResult();
            Assert.Equal(EDownloadJobResult.DiskIOError, full.Result);
            // Both disk failures fold into DiskIOError; RanOutOfDiskSpace is what tells a full
            // disk apart from a write error.
            Assert.True(full.RanOutOfDiskSpace());
        }

        public void Dispose()
        {
            _server.Dispose();
            // The immutable flag and the read-only folder must be cleared first, or the recursive
            // delete below fails.
            Undeletable(Path.Combine(_folder, "locked", "old.pak"), false);
            // The hash cache lives in the registry, outside the temp root, so it is removed to
            // keep later tests from seeing this test's hashes.
            new RegistryStorage().Remove("MCP.Common.Utilities.HashCache");
            if (Directory.Exists(_root))
                Directory.Delete(_root, true);
        }
    }
}
