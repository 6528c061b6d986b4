/*
 * Client of the store's order service: tells it how far receipts got on their way into the game.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using FuelPump.Metrics;
using FuelPump.Providers.Credentials;
using FuelPump.Services.ADG.Common;
using FuelPump.Services.ADG.Order.Model;
using FuelPump.Services.Config;

namespace FuelPump.Services.ADG.Order
{
    /// <summary>
    /// Offers setReceiptsFulfillmentStatus in two forms. The batch form sends the updates in one
    /// request. The single form sends a one-element list and unwraps the answer. Both pass the
    /// caller's cancellation token, which defaults to none, down to the HTTP send.
    /// </summary>
    public class OrderServiceClient : AdgServiceClient
    {
        public OrderServiceClient(AbstractCredentialsProvider credentialsProvider, ConfigHandler configHandler)
            : base(credentialsProvider, configHandler) { }

        public async Task<List<Receipt>> SetReceiptsFulfillmentStatus(MetricEventFactory.MetricEventScope metrics, List<ReceiptUpdate> receiptUpdates,
            BearerCredentials identifyingCredentials, CancellationToken cancellationToken = default(CancellationToken))
        {
            var request = new SetReceiptsFulfillmentStatusRequest { receiptUpdates = receiptUpdates };
            var response = await Call<SetReceiptsFulfillmentStatusResponse>(metrics, configHandler.GetConfig().orderApi,
                "setReceiptsFulfillmentStatus", request, identifyingCredentials, cancellationToken);
            // A failed update comes back as a receipt rather than as an exception, so callers must
            // check each receipt's requestResult.
            return response.receipts;
        }

        public async Task<Receipt> SetReceiptFulfillmentStatus(MetricEventFactory.MetricEventScope metrics, ReceiptUpdate receiptUpdate,
            BearerCredentials identifyingCredentials, CancellationToken cancellationToken = default(CancellationToken))
        {
            var receipts = await SetReceiptsFulfillmentStatus(metrics, new List<ReceiptUpdate> { receiptUpdate }, identifyingCredentials, cancellationToken);
            // Single throws InvalidOperationException when the answer holds zero receipts or more
            // than one, and ArgumentNullException when receipts is null.
            return receipts.Single();
        }
    }
}
