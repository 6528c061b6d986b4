/*
 * Stand-in for a game that uses FuelPump: starts FuelPump.exe as a game does, sends it one request
 * of each kind and prints every message FuelPump sends back. Usage: GameStandIn.exe [clientId]
 */
using System;
using System.Diagnostics;
using System.IO;
using FlatBuffers;
using Fuel.Messaging;

namespace GameStandIn
{
    public static class Program
    {
        private const string VENDOR = "standin-vendor";
        private const string SKU = "standin-sku";

        public static int Main(string[] args)
        {
            var clientId = args.Length > 0 ? args[0] : "standin-game";
            Process pump;
            var game = Game.Start(out pump);
            Console.WriteLine($"Game {Process.GetCurrentProcess().Id} started FuelPump {pump.Id}");

            game.Send(Message.SetWindowSize, b => SetWindowSize.CreateSetWindowSize(b, 1280, 720).Value);
            game.Send(Message.InitializeRequest, b => InitializeRequest.CreateInitializeRequest(b,
                b.CreateString("1.0"), b.CreateString("1.0"), b.CreateString(VENDOR)).Value);
            game.ReadUntil(Message.InitializeResponse, Show);

            game.Send(Message.GetSessionRequest, b => GetSessionRequest.CreateGetSessionRequest(b, b.CreateString(clientId)).Value);
            var session = game.ReadUntil(Message.GetSessionResponse, Show).GetBody(new GetSessionResponse());
            // Without a session the game still sends a bearer token of its own: the stand-ins take any.
            var identifier = session.User?.Tuid ?? clientId;
            var token = session.User?.AccessToken ?? "game-token-" + clientId;

            game.Send(Message.PurchaseRequest, b => PurchaseRequest.CreatePurchaseRequest(b, Game.Credentials(b, identifier, token), b.CreateString(SKU)).Value);
            var shown = game.ReadUntil(Message.ShowOverlay, Show).GetBody(new ShowOverlay()).InstanceId;
            game.Send(Message.MouseMoveEvent, b => MouseMoveEvent.CreateMouseMoveEvent(b, shown, 640, 360).Value);
            game.Send(Message.MouseEvent, b => MouseEvent.CreateMouseEvent(b, shown, 640, 360, MouseButton.Left, false, 1).Value);
            game.Send(Message.MouseWheelEvent, b => MouseWheelEvent.CreateMouseWheelEvent(b, shown, 640, 360, 0, -120).Value);
            game.Send(Message.KeyboardEvent, b => KeyboardEvent.CreateKeyboardEvent(b, shown, KeyEventType.KeyDown, 27).Value);
            Console.WriteLine("  (the player looks at the unpaid store page for two seconds, then closes the overlay)");
            System.Threading.Thread.Sleep(2000);
            game.Send(Message.CloseOverlayEvent, b => CloseOverlayEvent.CreateCloseOverlayEvent(b, shown).Value);
            game.ReadUntil(Message.PurchaseResponse, Show);

            game.Send(Message.GetPurchaseUpdatesRequest, b => GetPurchaseUpdatesRequest.CreateGetPurchaseUpdatesRequest(b, Game.Credentials(b, identifier, token)).Value);
            var updates = game.ReadUntil(Message.GetPurchaseUpdatesResponse, Show).GetBody(new GetPurchaseUpdatesResponse());
            var receiptId = updates.UpdatesLength > 0 ? updates.GetUpdates(0).ReceiptId : "no-such-receipt";

            game.Send(Message.NotifyFulfillmentRequest, b => NotifyFulfillmentRequest.CreateNotifyFulfillmentRequest(b,
                Game.Credentials(b, identifier, token), b.CreateString(receiptId), FulfillmentResult.Fulfilled).Value);
            game.ReadUntil(Message.NotifyFulfillmentResponse, Show);

            game.Send(Message.GetProductDataRequest, b => GetProductDataRequest.CreateGetProductDataRequest(b, Game.Credentials(b, identifier, token),
                GetProductDataRequest.CreateSkusVector(b, new[] { b.CreateString(SKU) })).Value);
            game.ReadUntil(Message.GetProductDataResponse, Show);

            game.Send(Message.OverlayFailureEvent, b => OverlayFailureEvent.CreateOverlayFailureEvent(b, shown).Value);
            Console.WriteLine("Sent OverlayFailureEvent for the closed overlay and a DEPRECATED_RefreshOverlayEvent: neither has a reply");
            game.Send(Message.DEPRECATED_RefreshOverlayEvent, b => DEPRECATED_RefreshOverlayEvent.CreateDEPRECATED_RefreshOverlayEvent(b, shown).Value);

            game.Send(Message.ShutdownRequest, b => { ShutdownRequest.StartShutdownRequest(b); return ShutdownRequest.EndShutdownRequest(b).Value; });
            try
            {
                while (true)
                    Show(game.Read());
            }
            catch (EndOfStreamException)
            {
            }
            pump.WaitForExit();
            Console.WriteLine($"ShutdownRequest: FuelPump closed its pipe and ended with exit code {pump.ExitCode}");
            return pump.ExitCode;
        }

        private static void Show(FuelPump.Message message)
        {
            Console.WriteLine("  " + Describe(message));
        }

        private static string Describe(FuelPump.Message message)
        {
            var header = message.GetHeader();
            var text = $"{header.MessageType} for request {header.RequestId}";
            switch (header.MessageType)
            {
                case Message.GetSessionResponse:
                    var session = message.GetBody(new GetSessionResponse());
                    return text + $": {session.Status}" + (session.User == null ? "" : $", user {session.User.Username}, game token {session.User.AccessToken}, entitlement {session.Entitlement}");
                case Message.PurchaseResponse:
                    var purchase = message.GetBody(new PurchaseResponse());
                    return text + $": {purchase.Status}, receipt {purchase.Receipt?.ReceiptId ?? "none"}";
                case Message.GetPurchaseUpdatesResponse:
                    var updates = message.GetBody(new GetPurchaseUpdatesResponse());
                    return text + $": {updates.Status}, {updates.UpdatesLength} receipts, next sync token {updates.SyncPoint?.SyncToken}";
                case Message.NotifyFulfillmentResponse:
                    var fulfillment = message.GetBody(new NotifyFulfillmentResponse());
                    return text + $": {fulfillment.Status} {fulfillment.Result}";
                case Message.GetProductDataResponse:
                    var products = message.GetBody(new GetProductDataResponse());
                    return text + $": {products.Status}, {products.ProductsLength} products, {products.UnavailableSkusLength} unavailable SKUs";
                case Message.ShowOverlay:
                    var show = message.GetBody(new ShowOverlay());
                    return text + $": overlay {show.InstanceId} at {show.X},{show.Y} size {show.Width}x{show.Height}";
                case Message.HideOverlay:
                    return text + $": overlay {message.GetBody(new HideOverlay()).InstanceId}";
                default:
                    return text;
            }
        }
    }
}
