/*
 * Builds the single MessageDispatcher that routes each message type to its handler. Each request
 * type gets a handler that produces a response, and each response type is routed to
 * TransportMessageHandler.SendMessage. A request from the game therefore reaches its handler, and
 * the response it yields is written back over the transport. Input events and overlay messages get
 * one-way handlers instead.
 */
using FuelPump.Handlers;

using Fuel.Messaging;

using Ninject.Activation;

namespace FuelPump.Activation
{
    class DispatcherProvider : Provider<MessageDispatcher>
    {
        /// <summary>
        /// These handlers arrive by property injection when Ninject activates the provider, so they
        /// are set before CreateInstance runs.
        /// </summary>
        [Ninject.Inject]
        public TransportMessageHandler TransportHandler { get; set; }

        [Ninject.Inject]
        public GetProductDataHandler GetProductDataHandler { get; set; }

        [Ninject.Inject]
        public PurchaseHandler PurchaseHandler { get; set; }

        [Ninject.Inject]
        public GetPurchaseUpdatesHandler GetPurchaseUpdatesHandler { get; set; }

        [Ninject.Inject]
        public NotifyFulfillmentHandler NotifyFulfillmentHandler { get; set; }

        [Ninject.Inject]
        public InputHandler InputHandler { get; set; }

        [Ninject.Inject]
        public OverlayMessageHandler OverlayMessageHandler { get; set; }

        [Ninject.Inject]
        public GetSessionHandler GetSessionHandler { get; set; }

        /// <summary>
        /// Runs once, because the dispatcher binding is a singleton. A handler property left null
        /// would make building its delegate throw, and no dispatcher would be created.
        /// </summary>
        protected override MessageDispatcher CreateInstance(IContext context)
        {
            var result = new MessageDispatcher();

            result.RegisterHandler<GetProductDataRequest, GetProductDataResponse>(GetProductDataHandler.GetProductData);
            // Every request registration below is paired with a SendMessage registration for its
            // response type, so the reply has a route back to the game.
            result.RegisterHandler<GetProductDataResponse>(TransportHandler.SendMessage);

            result.RegisterHandler<PurchaseRequest, PurchaseResponse>(PurchaseHandler.Purchase);
            result.RegisterHandler<PurchaseResponse>(TransportHandler.SendMessage);

            result.RegisterHandler<GetPurchaseUpdatesRequest, GetPurchaseUpdatesResponse>(GetPurchaseUpdatesHandler.GetPurchaseUpdates);
            result.RegisterHandler<GetPurchaseUpdatesResponse>(TransportHandler.SendMessage);

            result.RegisterHandler<NotifyFulfillmentRequest, NotifyFulfillmentResponse>(NotifyFulfillmentHandler.NotifyFulfillment);
            result.RegisterHandler<NotifyFulfillmentResponse>(TransportHandler.SendMessage);

            // Input events have no response type, so the dispatcher sends nothing back for them.
            result.RegisterHandler<KeyboardEvent>(InputHandler.KeyboardEvent);
            result.RegisterHandler<MouseEvent>(InputHandler.MouseEvent);
            result.RegisterHandler<MouseMoveEvent>(InputHandler.MouseMoveEvent);
            result.RegisterHandler<MouseWheelEvent>(InputHandler.MouseWheelEvent);
            result.RegisterHandler<CloseOverlayEvent>(InputHandler.CloseOverlayEvent);

            // Show and hide only pass through to the game, while window size changes and overlay
            // failures are handled by OverlayMessageHandler.
            result.RegisterHandler<ShowOverlay>(TransportHandler.SendMessage);
            result.RegisterHandler<HideOverlay>(TransportHandler.SendMessage);
            result.RegisterHandler<SetWindowSize>(OverlayMessageHandler.SetWindowSize);
            result.RegisterHandler<OverlayFailureEvent>(OverlayMessageHandler.OverlayFailureEvent);

            // Session requests follow the same request-then-response pairing as the store calls.
            result.RegisterHandler<GetSessionRequest, GetSessionResponse>(GetSessionHandler.GetSession);
            result.RegisterHandler<GetSessionResponse>(TransportHandler.SendMessage);

            return result;
        }
    }
}
