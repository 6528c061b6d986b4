/*
 * Tests entitlement sync and manifest lookup over a signed-in fixture. The constructor stores
 * tokens access-1 and refresh-1, then builds an EntitlementsDatabase on file persistence under
 * Root/db and an EntitlementPlugin, both reaching the server through Login. Goods are granted with
 * Server.Own, and manifests are published as files under the server's data folder.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Amazon.MCP.Common.Contracts;
using Amazon.MCP.Plugin.Entitlement;
using Amazon.MCP.Plugin.Entitlement.Messages;
using Amazon.MCP.Plugin.Entitlement.Models;
using Amazon.MCP.Plugin.Entitlement.Services;
using Amazon.MCP.Plugin.Persistence;
using Amazon.MCP.Plugin.Persistence.Models;
using Tests.Download;
using Tests.SignIn;
using TinyMessenger;
using Xunit;

namespace Tests.Entitlement
{
    /// <summary>The entitlement database and plug-in as the containers join them.</summary>
    public class EntitlementTests : SignInFixture
    {
        private readonly EntitlementsDatabase _entitlements;
        private readonly EntitlementPlugin _plugin;

        public EntitlementTests()
        {
            // Fixed tokens let a test refuse access-1 by name to force a renewal.
            Login.SetAuthTokens("access-1", "refresh-1");
            _entitlements = new EntitlementsDatabase(new BaseDatabaseInstance<GameProductInfo>(new TestablePersistence(Path.Combine(Root, "db"))),
                new ReloggableAmazonEntitlementService(Login, Hub, new[] { 0 }, new RecordedMetrics()));
            _plugin = new EntitlementPlugin(new ReloggableAmazonSoftwareDistributionService(Login), Hub, new[] { 0 });
        }

        [Fact]
        public async Task OwnedGamesAreSyncedOnlyWhenPaidFor()
        {
            // SyncGoods is expected to return true only when the stored goods changed: false while
            // nothing is owned, true after the first owned game, false on an identical repeat.
            Assert.False(await _entitlements.SyncGoods(null));
            Assert.Empty(_entitlements.ActiveEntitlements(10));

            Server.Own("ent-1", "prod-1", "Game One");
            Assert.True(await _entitlements.SyncGoods(null));
            Assert.Equal("Game One", _entitlements.Get(new ProductId("prod-1")).ProductTitle);
            Assert.Equal("ent-1", _entitlements.ActiveEntitlements(10).Single().Id);
            Assert.False(await _entitlements.SyncGoods(null));

            _entitlements.RemoveAll();
            Assert.Null(_entitlements.Get(new ProductId("prod-1")));
        }

        [Fact]
        public async Task RefusedTokenIsRenewedOnceAndTheSyncRetried()
        {
            Server.Own("ent-1", "prod-1", "Game One");
            // With access-1 refused, the sync succeeds only if the token was renewed and the call
            // made again, which leaves a different stored access token.
            Server.RefusedTokens.Add("access-1");
            Assert.True(await _entitlements.SyncGoods(null));
            Assert.NotEqual("access-1", UserStorage.User.AccessToken);
        }

        [Fact]
        public void OddGoodDoesNotLoseTheOthers()
        {
            // The first good has no product and is dropped, but parsing still returns the
            // well-formed one.
            var goods = new SyncGoodsParser(new RecordedMetrics()).Parse(
                "{\"goods\":[{\"id\":\"x\"},{\"id\":\"e\",\"product\":{\"id\":\"p\",\"type\":\"Entitlement\",\"productLine\":\"Twitch:FuelGame\"}}]}");
            Assert.Equal("e", goods.Single().Id);
        }

        [Fact]
        public async Task ManifestAndCurrentVersionOfAnOwnedGame()
        {
            Server.Own("ent-1", "prod-1", "Game One");
            // Two versions are published, and each file holds its own version text, so the 1.1
            // file is three bytes.
            foreach (var version in new[] { "1.0", "1.1" })
            {
                var file = Path.Combine(Server.DataFolder, "products", "ent-1", version, "bin", "game.dat");
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.WriteAllText(file, version);
            }
            var messages = new List<ITinyMessage>();
            Hub.Subscribe<MessageDownloadingManifestStarted>(messages.Add);
            Hub.Subscribe<MessageDownloadingManifestFinished>(messages.Add);

            var manifest = await _plugin.DownloadManifestAsync("ent-1");
            Assert.Equal("1.1", manifest.VersionId);
            // Three bytes means the manifest describes version 1.1, the newest one published.
            Assert.Equal(3, manifest.ManifestData.ComputeTotalSizeInBytes());
            Assert.True(manifest.ManifestData.ContainsFile("bin/game.dat"));
            Assert.Equal("1.1", await _plugin.CurrentVersionForGameAsync("ent-1"));
            // Exactly two messages across both calls: one start and one finish.
            Assert.Equal(2, messages.Count);

            // ent-2 was never owned, so both manifest and version lookups are refused.
            await Assert.ThrowsAsync<NotEntitledSdsException>(() => _plugin.DownloadManifestAsync("ent-2"));
            await Assert.ThrowsAsync<NotEntitledSdsException>(() => _plugin.CurrentVersionForGameAsync("ent-2"));
        }
    }
}
