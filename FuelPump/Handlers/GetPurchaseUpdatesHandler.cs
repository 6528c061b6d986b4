/*
 * Returns the caller's purchased goods since its last sync point. It checks the request's Twitch
 * credentials, asks the entitlement service to sync goods from the given token, and turns each
 * good into a FlatBuffer receipt. Goods still pending delivery are first marked DELIVERED in one
 * batch through the order service. A failure there is only logged, so the goods still reach the
 * caller. The response carries the service's next sync point for the following call. Credential
 * errors, timeouts and other errors each become their own response status, all under one metric
 * scope per request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using FuelPump.Metrics;
using FuelPump.Providers.Credentials;
using FuelPump.Services;
using FuelPump.Services.ADG.Common.Model;
using FuelPump.Services.ADG.Entitlement;
using FuelPump.Services.ADG.Entitlement.Model;
using FuelPump.Services.ADG.Order;
using Fuel.Messaging;
using FlatBuffers;
using log4net;
using FuelPump.Services.ADG.Order.Model;
using SyncPointData = Fuel.Messaging.SyncPointData;
using Receipt = Fuel.Messaging.Receipt;

namespace FuelPump.Handlers
{
    internal class GetPurchaseUpdatesHandler : AbstractHandler
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(GetPurchaseUpdatesHandler));
        protected AbstractCredentialsProvider CredentialsProvider;
        protected MetricEventFactory Metrics;
        /// <summary>
        /// The same credentials provider backs this order client and the entitlement client created
        /// for each request.
        /// </summary>
        private OrderServiceClient OrderService;

        public GetPurchaseUpdatesHandler(MetricEventFactory metrics, AbstractCredentialsProvider credentialsProvider, Services.Config.ConfigHandler configHandler) : base(configHandler)
        {
            this.Metrics = metrics;
            CredentialsProvider = credentialsProvider;
            OrderService = new OrderServiceClient(credentialsProvider, configHandler);
        }

        public async Task<MessageFactory<GetPurchaseUpdatesResponse>> GetPurchaseUpdates(MessageContext context, GetPurchaseUpdatesRequest message)
        {
            // A null result means the credentials did not validate, and the request ends before
            // any metric or service call.
            var identifyingCredentials = await IsValidTwitchCredentials(message.Credentials);

            if (identifyingCredentials == null)
            {
                return new MessageFactory<GetPurchaseUpdatesResponse>(
                    builder => GetPurchaseUpdatesResponse.CreateGetPurchaseUpdatesResponse(builder,
                            default(Offset<SyncPointData>),
                            default(VectorOffset),
                            GetPurchaseUpdatesResponseStatus.InvalidCredentials)
                );
            }

            // The scope wraps every service call below and is disposed however the request ends.
            using (var metricScope = Metrics.Create())
            {
                metricScope.MetricEvent.AddCounter("API_GetPurchaseUpdates");
                var _entitlementServiceClient = new EntitlementServiceClient(CredentialsProvider, configHandler);

                var syncGoodsRequest = new SyncGoodsRequest();
                syncGoodsRequest.client = new ClientInfo();
                syncGoodsRequest.client.clientId = "Fuel";
                var receivedSyncPoint = message.SyncPoint;

                // The start point stays empty unless the caller sent a sync point with a non-empty
                // sync token. The timestamp is copied only together with that token, so a
                // timestamp without a token is dropped.
                syncGoodsRequest.startSync = new Services.ADG.Entitlement.Model.SyncPointData();
                if (receivedSyncPoint?.SyncToken != null && receivedSyncPoint.SyncToken.Length > 0)
                {
                    syncGoodsRequest.startSync.syncToken = receivedSyncPoint.SyncToken;
                    syncGoodsRequest.startSync.syncPoint = receivedSyncPoint.Timestamp;
                }

                try
                {
                    // Errors thrown by this call and the code up to the return fall to the catch
                    // blocks below. The builder lambda that is returned runs later, outside this
                    // try.
                    var response = await _entitlementServiceClient.SyncGoods(metricScope, syncGoodsRequest, identifyingCredentials);

                    var receiptUpdates = new List<ReceiptUpdate>();
                    // A null goods list is treated as empty.
                    foreach (var item in response.goods ?? Enumerable.Empty<DigitalGood>())
                    {
                        if (item.transactionState.IsPendingDelivery())
                        {
                            receiptUpdates.Add(new ReceiptUpdate
                            {
                                receiptId = item.receiptId,
                                status = SetReceiptsFulfillmentStatusEnum.DELIVERED
                            });
                        }
                    }

                    // The order service is called only when at least one good is pending delivery.
                    // For example, 3 goods with 1 pending produce a single update, and all 3 goods
                    // are still returned to the caller.
                    if (receiptUpdates.Count > 0)
                    {
                        try
                        {
                            await OrderService.SetReceiptsFulfillmentStatus(metricScope, receiptUpdates, identifyingCredentials);
                        }
                        catch (Exception)
                        {
                            // The error is logged and not rethrown, so a failed delivery mark
                            // still leads to a Success response with the goods.
                            LOG.ErrorFormat("Failed to mark {0} receipts as delivered", receiptUpdates.Count);
                        }
                    }
                    return new MessageFactory<GetPurchaseUpdatesResponse>(
                         builder =>
                         {
                             // Starting from an empty array keeps the updates vector present even
                             // when the service sent no goods.
                             var goods = new Offset<Receipt>[0];
                             if (response.goods != null)
                                 goods = (from good in response.goods select ToReceipt(builder, good)).ToArray();
                             var updatesOffset = GetPurchaseUpdatesResponse.CreateUpdatesVector(builder, goods);

                             var updatedSyncOffset = default(Offset<SyncPointData>);
                             // A missing nextSync still produces sync data, with no token and
                             // timestamp 0, rather than an absent table.
                             if (response.nextSync != null)
                                 updatedSyncOffset = SyncPointData.CreateSyncPointData(builder,
                                             builder.CreateString(response.nextSync.syncToken),
                                             (ulong)response.nextSync.syncPoint);
                             else
                                 updatedSyncOffset = SyncPointData.CreateSyncPointData(builder, default(StringOffset), 0);

                             return GetPurchaseUpdatesResponse.CreateGetPurchaseUpdatesResponse(builder,
                                 updatedSyncOffset,
                                 updatesOffset,
                                 GetPurchaseUpdatesResponseStatus.Success);
                         }
                    );
                }
                catch (UnsupportedCredentialsException e)
                {
                    // The catches map errors to statuses: unsupported credentials give
                    // InvalidCredentials, missing credentials give CredentialsRequired, timeouts
                    // give TimedOut, and anything else gives Failed.
                    LOG.Error("UnsupportedCredentials", e);
                    return new MessageFactory<GetPurchaseUpdatesResponse>(
                        builder => GetPurchaseUpdatesResponse.CreateGetPurchaseUpdatesResponse(builder,
                            default(Offset<SyncPointData>),
                            default(VectorOffset),
                            GetPurchaseUpdatesResponseStatus.InvalidCredentials)
                    );
                }
                catch (CredentialsNotFoundException ex)
                {
                    LOG.Error($"Missing credentials. Credentials not found", ex);
                    return new MessageFactory<GetPurchaseUpdatesResponse>(
                        builder => GetPurchaseUpdatesResponse.CreateGetPurchaseUpdatesResponse(builder,
                            default(Offset<SyncPointData>),
                            default(VectorOffset),
                            GetPurchaseUpdatesResponseStatus.CredentialsRequired)
                    );
                }
                catch (TimeoutException e)
                {
                    LOG.Error($"timed out", e);
                    return new MessageFactory<GetPurchaseUpdatesResponse>(
                        builder => GetPurchaseUpdatesResponse.CreateGetPurchaseUpdatesResponse(builder,
                            default(Offset<SyncPointData>),
                            default(VectorOffset),
                            GetPurchaseUpdatesResponseStatus.TimedOut)
                    );
                }
                catch (Exception ex)
                {
                    LOG.Error("Encountered exception. Request failed", ex);
                    return new MessageFactory<GetPurchaseUpdatesResponse>(
                        builder => GetPurchaseUpdatesResponse.CreateGetPurchaseUpdatesResponse(builder,
                            default(Offset<SyncPointData>),
                            default(VectorOffset),
                            GetPurchaseUpdatesResponseStatus.Failed)
                    );
                }
            }
        }

        /// <summary>
        /// Builds one receipt table from a good. A missing origin timestamp or cancellation is
        /// written as 0, and a missing receipt id as an empty string.
        /// </summary>
        private Offset<Receipt> ToReceipt(FlatBufferBuilder builder, DigitalGood good)
        {
            ulong originTimestamp = 0;
            if (good.origin != null)
            {
                if (good.origin.originTimestamp.HasValue)
                    originTimestamp = (ulong)good.origin.originTimestamp.Value;
            }

            ulong cancelTimestamp = 0;
            if (good.transactions != null)
            {
                // Only the first non-null cancelled transaction sets the cancel time; any later
                // ones are ignored.
                foreach (var tx in good.transactions)
                {
                    if (tx != null && tx.txType.IsCancelled())
                    {
                        cancelTimestamp = ToEpochTime(tx.txTimestamp);
                        break;
                    }
                }
            }

            var productType = ProductType.Unknown;
            var productSku = default(StringOffset);
            if (good.product != null)
            {
                // Parsing ignores case. A null or unknown type fails and is set back to Unknown,
                // because a failed TryParse leaves the enum's zero value.
                if (!Enum.TryParse(good.product.type, true, out productType))
                    productType = ProductType.Unknown;
                // Without a sku the default offset is passed, which leaves the field out of the
                // receipt.
                if (good.product.sku != null)
                    productSku = builder.CreateString(good.product.sku);
            }

            var receiptId = good.receiptId == null ? "" : good.receiptId;
            return Receipt.CreateReceipt(builder,
                builder.CreateString(receiptId),
                productSku,
                productType,
                originTimestamp,
                cancelTimestamp);
        }
    }
}
