/*
 * Records whether the game fulfilled a receipt. It checks the receipt id, maps the client's
 * fulfillment result to an order-service status, and sends that single update with the request's
 * credentials. A reply whose result is "Error" becomes NonRetryableError or Failed, depending on
 * its refund error. Any other reply returns Success with the result string. Credential errors and
 * other failures from the service call each get their own status, and each request is counted in
 * its own metric scope.
 */
using System;
using System.Threading.Tasks;
using FlatBuffers;
using Fuel.Messaging;
using FuelPump.Metrics;
using FuelPump.Providers.Credentials;
using FuelPump.Services;
using FuelPump.Services.ADG.Order;
using FuelPump.Services.ADG.Order.Model;
using log4net;

namespace FuelPump.Handlers
{
    class NotifyFulfillmentHandler
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(NotifyFulfillmentHandler));
        private MetricEventFactory m_metrics;
        protected AbstractCredentialsProvider CredentialsProvider;
        private FuelPump.Services.Config.ConfigHandler configHandler;

        /// <summary>
        /// Longest receipt id accepted: 1024 characters pass, while 1025 give InvalidArgument.
        /// </summary>
        static readonly int MAX_RECEIPT_ID_LENGTH = 1024;
        /// <summary>
        /// Result value that marks a failed update; any other value counts as success.
        /// </summary>
        private static readonly String ERROR = "Error";

        public NotifyFulfillmentHandler(MetricEventFactory metrics, AbstractCredentialsProvider credentialsProvider, FuelPump.Services.Config.ConfigHandler configHandler)
        {
            m_metrics = metrics;
            CredentialsProvider = credentialsProvider;
            this.configHandler = configHandler;
        }

        public async Task<MessageFactory<NotifyFulfillmentResponse>> NotifyFulfillment(MessageContext context, NotifyFulfillmentRequest message)
        {
            using (var metricScope = m_metrics.Create())
            {
                metricScope.MetricEvent.AddCounter("API_NotifyFulfillment");

                // Null, empty or whitespace-only ids are rejected before any service client is
                // created.
                if (String.IsNullOrWhiteSpace(message.ReceiptId) || message.ReceiptId.Length > MAX_RECEIPT_ID_LENGTH)
                {
                    return new MessageFactory<NotifyFulfillmentResponse>(
                         builder => NotifyFulfillmentResponse.CreateNotifyFulfillmentResponse(builder,
                             default(StringOffset),
                             NotifyFulfillmentResponseStatus.InvalidArgument)
                    );
                }

                var _orderServiceClient = new OrderServiceClient(CredentialsProvider, configHandler);
                var receiptUpdate = new ReceiptUpdate();
                receiptUpdate.receiptId = message.ReceiptId;

                try
                {
                    // The ArgumentOutOfRangeException thrown for an unmapped result is reported
                    // as Failed by the last catch block.
                    receiptUpdate.status = GetFulfillmentStatus(message);

                    // The request must yield one credential. Credential exceptions from here or
                    // from the service call are handled by the catch blocks below.
                    var credentials = HandlerCredentialsHelper.ExtractSingleCredentials(message.Credentials);
                    var receipt = await _orderServiceClient.SetReceiptFulfillmentStatus(metricScope, receiptUpdate, credentials);

                    return new MessageFactory<NotifyFulfillmentResponse>(
                        builder =>
                        {
                            // The reply is checked inside the builder, which runs after this
                            // method returns.
                            if (receipt.requestResult == ERROR)
                            {
                                return CreateRefundErrorResponse(builder, receipt.refundError);
                            }
                            else
                            {
                                // The service's result string is passed back to the caller
                                // unchanged.
                                return NotifyFulfillmentResponse.CreateNotifyFulfillmentResponse(builder,
                                    builder.CreateString(receipt.requestResult),
                                    NotifyFulfillmentResponseStatus.Success);
                            }
                        }
                    );
                }
                catch (UnsupportedCredentialsException x)
                {
                    LOG.Error("UnsupportedCredentials: " + x.Message);
                    return new MessageFactory<NotifyFulfillmentResponse>(
                        builder => NotifyFulfillmentResponse.CreateNotifyFulfillmentResponse(builder,
                            default(StringOffset),
                            NotifyFulfillmentResponseStatus.InvalidCredentials)
                    );
                }
                catch (CredentialsNotFoundException)
                {
                    return new MessageFactory<NotifyFulfillmentResponse>(
                        builder => NotifyFulfillmentResponse.CreateNotifyFulfillmentResponse(builder,
                            default(StringOffset),
                            NotifyFulfillmentResponseStatus.CredentialsRequired)
                    );
                }
                catch (Exception)
                {
                    // Any other error, a timeout included, is reported as Failed.
                    return new MessageFactory<NotifyFulfillmentResponse>(
                        builder => NotifyFulfillmentResponse.CreateNotifyFulfillmentResponse(builder,
                            default(StringOffset),
                            NotifyFulfillmentResponseStatus.Failed)
                    );
                }
            }
        }

        /// <summary>
        /// Only Fulfilled and Unavailable map to service statuses.
        /// </summary>
        private SetReceiptsFulfillmentStatusEnum GetFulfillmentStatus(NotifyFulfillmentRequest message)
        {
            switch (message.FulfillmentResult)
            {
                case FulfillmentResult.Fulfilled:
                    return SetReceiptsFulfillmentStatusEnum.FULFILLED;
                case FulfillmentResult.Unavailable:
                    return SetReceiptsFulfillmentStatusEnum.CANNOT_FULFILL;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Uses exact, case-sensitive string matches. A null error, or any other error including a
        /// differently cased name, yields Failed.
        /// </summary>
        private Offset<NotifyFulfillmentResponse> CreateRefundErrorResponse(FlatBufferBuilder builder, string error)
        {
            // Do not retry when RefundReceipt failed due to user error
            if (error == "NotFoundError" || error == "AlreadyRefundedError")
            {
                return NotifyFulfillmentResponse.CreateNotifyFulfillmentResponse(builder,
                    default(StringOffset),
                    NotifyFulfillmentResponseStatus.NonRetryableError);
            }

            // Otherwise, retry
            return NotifyFulfillmentResponse.CreateNotifyFulfillmentResponse(builder,
                default(StringOffset),
                NotifyFulfillmentResponseStatus.Failed);
        }
    }
}
