/*
 * Drives the FuelPump process as a game would: each PumpTest sends FlatBuffers requests through
 * Game and reads the pump's replies. Meanwhile the server records the pump's HTTP calls and holds
 * goods, products and purchase states. Session tests first write a stored user and game credential
 * set into the registry that the pump reads, and purchase tests follow the overlay messages the
 * pump sends the game. FuelPumpReportTests starts its own server and pump to check that rolled
 * logs are uploaded and metrics sent.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Amazon.MCP.Common.Contracts;
using Amazon.MCP.Plugin.SecureStorage;
using Amazon.MCP.Plugin.TwitchUserStorage;
using FlatBuffers;
using Fuel.Messaging;
using GameStandIn;
using Microsoft.Win32;
using StandIn;
using Xunit;

namespace Tests.Pump
{
    public class FuelPumpTests : PumpTest
    {
        /// <summary>
        /// The client id under which sessions are stored and requested.
        /// </summary>
        private const string CLIENT = "test-client";

        [Fact]
        public void UnknownMessagesAreReportedAndShutdownEndsThePump()
        {
            // A fresh GUID as the request id lets the log check match only this test's line.
            var unknown = Guid.NewGuid().ToString();
            Game.Send(Message.DEPRECATED_RefreshOverlayEvent, b => DEPRECATED_RefreshOverlayEvent.CreateDEPRECATED_RefreshOverlayEvent(b, 1).Value, unknown);
            Game.Send(Message.ShutdownRequest, b => { ShutdownRequest.StartShutdownRequest(b); return ShutdownRequest.EndShutdownRequest(b).Value; });

            // Reading after the shutdown request hits end of stream, since the pump has closed its
            // side.
            Assert.Throws<EndOfStreamException>(() => Game.Read());
            Assert.True(Pump.WaitForExit(20000));
            Assert.Equal(0, Pump.ExitCode);
            Assert.Contains("No handler for message DEPRECATED_RefreshOverlayEvent of request " + unknown,
                File.ReadAllText(Path.Combine(global::FuelPump.Constants.LOG_PATH, "FuelPump.log")));
        }

        [Fact]
        public void SessionOfTheGamesProcessGetsAGameTokenRenewedAfter230Minutes()
        {
            // Stored 231 minutes ago, one minute past the renewal age, with this test's own pid as
            // the requesting process.
            var storage = StoreSession(Process.GetCurrentProcess().Id, DateTime.Now.AddMinutes(-231));
            try
            {
                var session = Ask(Message.GetSessionRequest, b => GetSessionRequest.CreateGetSessionRequest(b, b.CreateString(CLIENT)).Value,
                    Message.GetSessionResponse, new GetSessionResponse());

                Assert.Equal(GetSessionResponseStatus.Success, session.Status);
                Assert.Equal("player", session.User.Username);
                Assert.Equal("entitled", session.Entitlement);
                // The game- prefix shows that a new game token was issued in place of
                // old-game-token.
                Assert.StartsWith("game-", session.User.AccessToken);
            }
            finally
            {
                // Removing the stored session keeps registry state from reaching other tests.
                storage.Remove();
            }
        }

        [Fact]
        public void SessionStoredForAnotherProcessIsDenied()
        {
            // A pid one above the test's own belongs to a different process, so the session is
            // refused and no user is returned.
            var storage = StoreSession(Process.GetCurrentProcess().Id + 1, DateTime.Now);
            try
            {
                var session = Ask(Message.GetSessionRequest, b => GetSessionRequest.CreateGetSessionRequest(b, b.CreateString(CLIENT)).Value,
                    Message.GetSessionResponse, new GetSessionResponse());

                Assert.Equal(GetSessionResponseStatus.AccessDenied, session.Status);
                Assert.Null(session.User);
            }
            finally
            {
                storage.Remove();
            }
        }

        /// <summary>As the launcher leaves it for a game it starts.</summary>
        private static TwitchUserStoragePlugin StoreSession(int pid, DateTime created)
        {
            var storage = new TwitchUserStoragePlugin(new RegistryStorage());
            storage.User = new LocalTwitchUser { AccessToken = "user-access", RefreshToken = "user-refresh", Tuid = "42", Username = "player" };
            // Pid and Created are what the session tests vary: which process may take the session
            // and how old its game token is.
            storage.SetTwitchCredentialSet(CLIENT, new TwitchCredentialSet
            {
                AccessToken = "old-game-token", Pid = pid, Created = created, Entitlement = "entitled", Scopes = new[] { "scope" }
            });
            // Mono's registry reaches the disk, where FuelPump reads it, only when flushed.
            using (var key = new RegistryStorage().ROOT_KEY.OpenSubKey(TwitchUserStoragePlugin.STORAGE_CONTEXT))
                key.Flush();
            return storage;
        }

        [Fact]
        public void PurchaseStaysUnpaidUntilThePlayerClosesTheStorePage()
        {
            Game.Send(Message.PurchaseRequest, b => PurchaseRequest.CreatePurchaseRequest(b, Credentials(b), b.CreateString("sku-1")).Value);
            var shown = Game.ReadUntil(Message.ShowOverlay).GetBody(new ShowOverlay());
            // Waiting up to 20 seconds for the purchase status request means the pump has seen the
            // purchase unpaid before the overlay is closed.
            Assert.True(SpinWait.SpinUntil(() => Server.Requests.Contains("GET /fuel/purchase"), 20000));

            // Closing the overlay instance the pump opened, named by its InstanceId, ends the
            // purchase as cancelled.
            Game.Send(Message.CloseOverlayEvent, b => CloseOverlayEvent.CreateCloseOverlayEvent(b, shown.InstanceId).Value);
            var response = Game.ReadUntil(Message.PurchaseResponse).GetBody(new PurchaseResponse());

            Assert.Equal(PurchaseResponseStatus.Cancelled, response.Status);
            Assert.Null(response.Receipt);
        }

        [Fact]
        public void PaidPurchaseAnswersItsReceiptMarkedDelivered()
        {
            Server.SetPaid("sku-2");
            var response = Ask(Message.PurchaseRequest, b => PurchaseRequest.CreatePurchaseRequest(b, Credentials(b), b.CreateString("sku-2")).Value,
                Message.PurchaseResponse, new PurchaseResponse());

            Assert.Equal(PurchaseResponseStatus.Success, response.Status);
            // The receipt's good on the server is expected to be marked delivered once the
            // response arrives.
            Assert.Equal("DELIVERED", Server.FindGood(response.Receipt.ReceiptId).State);
        }

        [Fact]
        public void OverlayTakesTheWindowSizeAndItsFailureFailsThePurchase()
        {
            // The window size is sent first so that the overlay shown for the purchase carries
            // 1024 by 768.
            Game.Send(Message.SetWindowSize, b => SetWindowSize.CreateSetWindowSize(b, 1024, 768).Value);
            Game.Send(Message.PurchaseRequest, b => PurchaseRequest.CreatePurchaseRequest(b, Credentials(b), b.CreateString("sku-3")).Value);
            var shown = Game.ReadUntil(Message.ShowOverlay).GetBody(new ShowOverlay());
            Assert.Equal(new[] { 1024, 768 }, new[] { shown.Width, shown.Height });

            Game.Send(Message.OverlayFailureEvent, b => OverlayFailureEvent.CreateOverlayFailureEvent(b, shown.InstanceId).Value);
            var hidden = false;
            // ReadUntil passes each message before the response to the callback, and |= keeps
            // hidden true once any HideOverlay has gone by.
            var response = Game.ReadUntil(Message.PurchaseResponse, m => hidden |= m.GetHeader().MessageType == Message.HideOverlay);

            Assert.Equal(PurchaseResponseStatus.Failed, response.GetBody(new PurchaseResponse()).Status);
            Assert.True(hidden);
        }

        [Fact]
        public void PurchaseUpdatesWithoutASyncPointListAllGoodsAndDeliverPendingOnes()
        {
            SignInToStore();
            var good = Server.AddGood("sku-4");

            // No sync point is passed, so every good is listed and a sync token is returned for
            // later calls.
            var updates = Ask(Message.GetPurchaseUpdatesRequest, b => GetPurchaseUpdatesRequest.CreateGetPurchaseUpdatesRequest(b, Credentials(b)).Value,
                Message.GetPurchaseUpdatesResponse, new GetPurchaseUpdatesResponse());

            Assert.Equal(GetPurchaseUpdatesResponseStatus.Success, updates.Status);
            Assert.Equal(new[] { good.ReceiptId }, Enumerable.Range(0, updates.UpdatesLength).Select(i => updates.GetUpdates(i).ReceiptId));
            Assert.Equal("sku-4", updates.GetUpdates(0).Sku);
            Assert.NotNull(updates.SyncPoint.SyncToken);
            // The good's state on the server moves to DELIVERED as the update lists it.
            Assert.Equal("DELIVERED", good.State);
        }

        [Fact]
        public void FulfillmentIsRecordedAndAnUnknownReceiptIsNotRetried()
        {
            SignInToStore();
            var good = Server.AddGood("sku-5");

            Assert.Equal(NotifyFulfillmentResponseStatus.Success, NotifyFulfillment(good.ReceiptId).Status);
            Assert.Equal("FULFILLED", good.State);
            // An unknown receipt is answered as not worth retrying, rather than as a transient
            // failure.
            Assert.Equal(NotifyFulfillmentResponseStatus.NonRetryableError, NotifyFulfillment("no-such-receipt").Status);
        }

        private NotifyFulfillmentResponse NotifyFulfillment(string receiptId)
        {
            return Ask(Message.NotifyFulfillmentRequest, b => NotifyFulfillmentRequest.CreateNotifyFulfillmentRequest(b,
                Credentials(b), b.CreateString(receiptId), FulfillmentResult.Fulfilled).Value,
                Message.NotifyFulfillmentResponse, new NotifyFulfillmentResponse());
        }

        [Fact]
        public void ProductDataListsTheVendorsProductsAndTheUnknownSkus()
        {
            SignInToStore();
            Server.AddProduct(VENDOR, "sku-6", "Gold", "1.99");

            // sku-6 belongs to VENDOR and sku-7 to nobody, so one product and one unavailable SKU
            // are expected.
            var data = Ask(Message.GetProductDataRequest, b => GetProductDataRequest.CreateGetProductDataRequest(b, Credentials(b),
                GetProductDataRequest.CreateSkusVector(b, new[] { b.CreateString("sku-6"), b.CreateString("sku-7") })).Value,
                Message.GetProductDataResponse, new GetProductDataResponse());

            Assert.Equal(GetProductDataResponseStatus.Success, data.Status);
            Assert.Equal(1, data.ProductsLength);
            Assert.Equal("Gold", data.GetProducts(0).Title);
            Assert.Equal(1, data.UnavailableSkusLength);
            Assert.Equal("sku-7", data.GetUnavailableSkus(0));
        }
    }

    public class FuelPumpReportTests
    {
        [Fact]
        public void RolledLogsAreUploadedAndMetricsSent()
        {
            // A fresh data folder and a GUID in the rolled log's name keep this run's files apart
            // from others in the shared log folder.
            var data = Path.Combine(Path.GetTempPath(), "standin-" + Guid.NewGuid().ToString("N"));
            var rolled = "FuelPump.log_zz-" + Guid.NewGuid().ToString("N") + ".log";
            Directory.CreateDirectory(global::FuelPump.Constants.LOG_PATH);
            File.WriteAllText(Path.Combine(global::FuelPump.Constants.LOG_PATH, rolled), "a rolled log");
            using (new Server(data).Start())
            {
                Process pump;
                var game = GameStandIn.Game.Start(out pump);
                // Up to 30 seconds are allowed for the pump to upload the rolled log into the
                // server's logs folder.
                Assert.True(SpinWait.SpinUntil(() => File.Exists(Path.Combine(data, "logs", rolled)), 30000));
                game.Send(Message.ShutdownRequest, b => { ShutdownRequest.StartShutdownRequest(b); return ShutdownRequest.EndShutdownRequest(b).Value; });
                Assert.True(pump.WaitForExit(20000));
            }

            // The server's data folder outlives the server, so the uploaded files are checked
            // after it is disposed; EndsWith allows content ahead of the log's text.
            Assert.EndsWith("a rolled log", File.ReadAllText(Path.Combine(data, "logs", rolled)));
            // Once uploaded, the local copy is gone.
            Assert.False(File.Exists(Path.Combine(global::FuelPump.Constants.LOG_PATH, rolled)));
            Assert.Contains("\"source\":\"FuelPump\"", File.ReadAllText(Directory.GetFiles(Path.Combine(data, "metrics")).Single()));
        }
    }
}
