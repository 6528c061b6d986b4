/*
 * Runs one purchase from request to response. It checks the caller's bearer credentials and the
 * SKU, then creates a browser instance and shows it as an overlay. It injects login cookies and
 * headers, navigates to the purchase page and waits for a "Receipt" event. Purchase drives the
 * whole flow and calls HandleBadCredentials, ToggleOverlay, MarkReceiptDelivered and
 * CreateResponse as helpers. Every exit returns a MessageFactory whose status encodes the outcome;
 * failures after the overlay appears are caught by type and turned into statuses. The finally
 * block always hides the overlay before the instance and the metric scope are disposed.
 */
using FuelPump.Helpers;
using FuelPump.Metrics;
using FuelPump.Overlay;
using FuelPump.Providers.Credentials;
using FuelPump.Services.ADG.Order;
using FuelPump.Services.ADG.Order.Model;
using FuelPump.Services.Config;
using Fuel.Messaging;
using log4net;
using System;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using FlatBuffers;
using FuelPump.MetricHelpers;
using FuelPump.Properties;

namespace FuelPump.Handlers
{
    public class PurchaseHandler : AbstractHandler
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(PurchaseHandler));
        /// <summary>
        /// Name of the page event that means the order was accepted but is not finished yet; if it
        /// fires first, Purchase returns Processing.
        /// </summary>
        public static readonly string PROCESSING_EVENT_NAME = "Processing";
        private AuthenticationHelper authenticationHelper;
        private ValidationHelper validationHelper;
        private MetricEventFactory metricEventFactory;
        private OrderServiceClient orderService;
        private IApplicationContext AppContext;
        private CefInstanceManager cefManager;
        private AppInfo appInfo;
        
        /// <summary>
        /// The configHandler is passed to the base class, which exposes the configHandler field
        /// that later reads page URIs and the redirect limit.
        /// </summary>
        public PurchaseHandler(MetricEventFactory metrics, CefInstanceManager manager, AppInfo appInfo, AuthenticationHelper authHelper, ValidationHelper validationHelper, OrderServiceClient orderServiceClient, 
            IApplicationContext context, ConfigHandler configHandler) : base(configHandler)
        {
            this.metricEventFactory = metrics;
            this.cefManager = manager;
            this.appInfo = appInfo;
            this.authenticationHelper = authHelper;
            this.validationHelper = validationHelper;
            this.orderService = orderServiceClient;
            this.AppContext = context;
        }

        /// <summary>
        /// Returns a factory instead of a built buffer, so the caller supplies the
        /// FlatBufferBuilder. Bad credentials and bad SKUs are rejected before any browser instance
        /// is created, so no overlay ever appears for them.
        /// </summary>
        public async Task<MessageFactory<PurchaseResponse>> Purchase(MessageContext context, PurchaseRequest message)
        {
            // A null result means the credentials did not validate.
            var identifyingCredentials = await this.IsValidTwitchCredentials(message.Credentials);
            MessageFactory<PurchaseResponse> result;
            if (identifyingCredentials == null)
            {
                result = this.CreateResponse(PurchaseResponseStatus.InvalidCredentials);
                return result;
            }

            if (!this.validationHelper.IsSkuValid(message.Sku))
            {
                result = this.CreateResponse(PurchaseResponseStatus.InvalidArgument);
                return result;
            }

            try
            {
                // If creating the instance throws InstanceCreationFailedException, the outer catch
                // maps it to Failed.
                using (CefInstance i = cefManager.CreateInstance())
                {
                    using (var metrics = metricEventFactory.Create())
                    {
                        metrics.MetricEvent.AddCounter("API_Purchase");

                        // Declared outside the try so the AmazonAuthenticationFailedException
                        // handler can pass the last fetched credentials on. It stays null if the
                        // failure happened before the first fetch.
                        AmazonCredentials amazonCredentials = null;

                        try
                        {
                            CefInstance instance = i;
                            OverlayEvents evs = instance.RegisterOverlayEvents();
                            // Overlay events are registered first, so loads in this instance,
                            // including the loading page, report through evs.
                            await instance.ShowLoadingPage();

                            ToggleOverlay(context, true, instance);
                            instance.AddDataToHeader("twitch_token", identifyingCredentials.Token);

                            // The receipt wait is set up before any navigation, so it catches the
                            // event whichever later page load raises it. The loop below runs until
                            // pageLoadTask, its wrapped form, completes.
                            var cefTask = instance.WaitForAllEvents(new string[] { "Receipt" });
                            var pageLoadTask = CefInstance.WrapPageLoad(cefTask, evs);

                            int redirectCount = 0;
                            // Each pass is one attempt to reach the purchase page. A blacklisted
                            // URL for which HandleBadCredentials returns false (a logout) leads to
                            // another pass. With urlPathBlacklistMaxRedirects = 2, passes run for
                            // redirectCount 0, 1 and 2, so there are at most three navigations.
                            while (redirectCount <= configHandler.GetConfig().urlPathBlacklistMaxRedirects && !pageLoadTask.IsCompleted)
                            {
                                int tries = 0;
                                // At most two tries to get and inject cookies. When injection
                                // fails, the cached credentials are cleared so the second
                                // GetAmazonCredentials call cannot reuse them. If both tries fail,
                                // execution still moves on to navigation.
                                while (tries < 2)
                                {
                                    // Wrapped in WrapPageLoad because GetAmazonCredentials is
                                    // given the instance and works through it.
                                    amazonCredentials = await CefInstance.WrapPageLoad(authenticationHelper.GetAmazonCredentials(instance, identifyingCredentials), evs);
                                    try
                                    {
                                        await authenticationHelper.InjectAmazonCookies(instance, amazonCredentials);
                                        break;
                                    }
                                    catch (AuthenticationHelper.AmazonAuthenticationFailedException)
                                    {
                                        LOG.Info("Failed to get Amazon cookies. Begin CBL");
                                        authenticationHelper.ClearCredentialsCache(identifyingCredentials);
                                    }
                                    tries += 1;
                                }

                                instance.AddDataToHeader("vendor_id", AppContext.VendorId);

                                // Started on each pass before Navigate, so a blacklisted URL
                                // reached by this navigation is caught.
                                var blacklisted = instance.WaitForBlacklistedUrl();

                                // Currently, for errors, we just timeout
                                var processingTask = instance.WaitForAllEvents(new string[] { PROCESSING_EVENT_NAME });
                                // Reduces the one-event array to its single CefResult so it can
                                // race in WhenAny; task.Result rethrows if the wait faulted.
                                var processingResult = processingTask.ContinueWith((Task<CefResult[]> task) =>
                                {
                                    return task.Result[0];
                                });

                                instance.Navigate(configHandler.GetConfig().purchasePage.getUri("sku=" + HttpUtility.UrlEncode(message.Sku)));
                                // Races the receipt, a blacklisted URL and the processing event.
                                // If pageLoadTask wins, neither branch below matches,
                                // redirectCount goes up and the loop condition ends the loop.
                                var completedTask = await Task.WhenAny(pageLoadTask, blacklisted, processingResult);

                                if (completedTask == blacklisted)
                                {
                                    string url = blacklisted.Result;
                                    LOG.InfoFormat("A blacklisted URL was requested. Request URL: {0}", url);
                                    // True means give up with InvalidCredentials. False means a
                                    // logout URL: the cache was cleared and the next pass fetches
                                    // fresh credentials.
                                    if (await HandleBadCredentials(instance, identifyingCredentials, amazonCredentials, url))
                                    {
                                        result = this.CreateResponse(PurchaseResponseStatus.InvalidCredentials);
                                        return result;
                                    }
                                }
                                else if (completedTask == processingResult)
                                {
                                    return this.CreateResponse(PurchaseResponseStatus.Processing);
                                }

                                redirectCount += 1;
                            }

                            // The receipt wait can still be unfinished here only after every
                            // redirect pass is used up.
                            if (!pageLoadTask.IsCompleted)
                            {
                                LOG.Error("Purchase failed due to bad URLs");
                                result = this.CreateResponse(PurchaseResponseStatus.Failed);
                                return result;
                            }

                            // Awaited so that any page-load exception is rethrown into the catch
                            // blocks below.
                            await pageLoadTask;

                            // Wait for receipt
                            await cefTask;

                            // Once the receipt exists, both injected headers are removed and the
                            // overlay is hidden. The finally block sends a second HideOverlay
                            // message later.
                            instance.RemoveDataFromHeader("twitch_token");
                            instance.RemoveDataFromHeader("vendor_id");
                            ToggleOverlay(context, false, instance);

                            var results = cefTask.Result;

                            // The first result belongs to the single "Receipt" event waited on,
                            // and its EventData holds the receipt id.
                            var receiptId = results[0].EventData;

                            // A failed delivery update is only logged; the response is still
                            // Success with the receipt.
                            try
                            {
                                await MarkReceiptDelivered(metrics, receiptId, identifyingCredentials);
                            }
                            catch (Exception)
                            {
                                LOG.ErrorFormat("Failed to mark receipt '{0}' as delivered", receiptId);
                            }

                            // The receipt is built with an empty second string offset and the
                            // product type Consumable.
                            return new MessageFactory<PurchaseResponse>((builder) =>
                            {
                                var receiptIdOffset = builder.CreateString(receiptId);
                                var receipt = Fuel.Messaging.Receipt.CreateReceipt(builder, receiptIdOffset, default(StringOffset), ProductType.Consumable);
                                return PurchaseResponse.CreatePurchaseResponse(builder, receipt, PurchaseResponseStatus.Success);
                            });
                        }
                        catch (AuthenticationHelper.TwitchAuthenticationFailedException)
                        {
                            LOG.Error("Purchase failed due to TwitchAuthenticationFailedException");
                            result = this.CreateResponse(PurchaseResponseStatus.InvalidCredentials);
                            return result;
                        }
                        catch (AuthenticationHelper.AmazonAuthenticationFailedException e)
                        {
                            LOG.Error("Purchase failed due to AmazonAuthenticationFailedException");
                            if (amazonCredentials != null)
                            {
                                // Runs only if credentials were fetched. An empty url skips the
                                // logout branch, so this may show the expired-credentials page.
                                // Its boolean result is ignored because InvalidCredentials is
                                // returned anyway.
                                await HandleBadCredentials(i, identifyingCredentials, amazonCredentials, "");
                            }

                            result = this.CreateResponse(PurchaseResponseStatus.InvalidCredentials);
                            return result;
                        }
                        catch (AuthenticationHelper.UnlinkedAccountsException e)
                        {
                            LOG.Error("Purchase failed due to UnlinkedAccountsException");
                            authenticationHelper.ClearCredentialsCache(identifyingCredentials);
                            // A fresh registration for the unlinked-accounts page. The handler
                            // waits until the user closes the page, ignores cancellation, logs
                            // other errors and reports Failed in every case.
                            OverlayEvents evs = i.RegisterOverlayEvents();
                            i.Navigate(configHandler.GetConfig().unlinkedAccountsPage.getUri(null));
                            try
                            {
                                await CefInstance.WrapPageLoad(evs.CloseButtonClicked, evs);
                            }
                            catch (OperationCanceledException)
                            {
                                // Don't need to complain about cancellation
                            }
                            catch (Exception e2)
                            {
                                LOG.Error("The unlinked accounts page also failed", e2);
                            }

                            result = this.CreateResponse(PurchaseResponseStatus.Failed);
                            return result;
                        }
                        catch (Exception e) when (e is AuthenticationHelper.CblCancelledException || e is OperationCanceledException)
                        {
                            // A cancelled CBL flow and a cancelled operation both map to
                            // Cancelled, and no page is shown.
                            result = this.CreateResponse(PurchaseResponseStatus.Cancelled);
                            return result;
                        }
                        catch (CefInstance.PageLoadException e)
                        {
                            LOG.Error("Purchase failed due to PageLoadException, showing error page");
                            OverlayEvents evs = i.RegisterOverlayEvents();
                            // The error page shows the resource message with the failing page's
                            // error code appended in parentheses.
                            await i.ShowErrorPage(Properties.Resources.ErrorMessage + " (" + e.Error.ErrorCode + ").");
                            try
                            {
                                await CefInstance.WrapPageLoad(evs.CloseButtonClicked, evs);
                            }
                            catch (OperationCanceledException)
                            {
                                // Don't need to complain about cancellation
                            }
                            catch (Exception e2)
                            {
                                LOG.Error("The error page also failed", e2);
                            }

                            result = this.CreateResponse(PurchaseResponseStatus.Failed);
                            return result;
                        }
                        catch (CefInstance.PageLoadTimeoutException e)
                        {
                            LOG.Error("Page load timeout, showing error page");
                            OverlayEvents evs = i.RegisterOverlayEvents();
                            // Same flow as the page-load error, but with the network-timeout
                            // message and no error code.
                            await i.ShowErrorPage(Properties.Resources.NetworkTimeoutErrorMessage);
                            try
                            {
                                await CefInstance.WrapPageLoad(evs.CloseButtonClicked, evs);
                            }
                            catch (OperationCanceledException)
                            {
                                // Don't need to complain about cancellation
                            }
                            catch (Exception e2)
                            {
                                LOG.Error("The error page also failed", e2);
                            }

                            result = this.CreateResponse(PurchaseResponseStatus.Failed);
                            return result;
                        }
                        catch (CefInstance.OverlayFailureException)
                        {
                            // No error page is tried here, since the overlay itself failed.
                            LOG.Error("Purchase failed due to an internal overlay failure");
                            result = this.CreateResponse(PurchaseResponseStatus.Failed);
                            return result;
                        }
                        finally
                        {
                            // Runs on every exit from the inner try, returns included, so the
                            // overlay is hidden before the instance is disposed.
                            ToggleOverlay(context, false, i);
                        }
                    }
                }
            }
            catch (CefInstanceManager.InstanceCreationFailedException)
            {
                // Creation failed before any overlay was shown, so there is nothing to hide.
                result = this.CreateResponse(PurchaseResponseStatus.Failed);
                return result;
            }

        }

        /// <summary>
        /// Returns true when the caller should stop with InvalidCredentials. It returns false only
        /// for a URL ending in "/logout", after clearing the cache. Otherwise it asks
        /// ClearCredentialsCacheIfCredentialsAreBad, and when that returns false it shows the
        /// expired-credentials page and waits for it to close.
        /// </summary>
        private async Task<bool> HandleBadCredentials(CefInstance instance, BearerCredentials identifyingCredentials, AmazonCredentials amazonCredentials, string url)
        {
            if (url.EndsWith("/logout"))
            {
                authenticationHelper.ClearCredentialsCache(identifyingCredentials);
                return false;
            }

            var result = await authenticationHelper.ClearCredentialsCacheIfCredentialsAreBad(identifyingCredentials, amazonCredentials);

            // Registered before Navigate so the close button of the expired-credentials page is
            // observed.
            OverlayEvents evs = instance.RegisterOverlayEvents();
            if (!result)
            {
                instance.Navigate(configHandler.GetConfig().expiredCredentialsPage.getUri(null));
                try
                {
                    await CefInstance.WrapPageLoad(evs.CloseButtonClicked, evs);
                }
                catch (OperationCanceledException)
                {
                    // Don't need to complain about cancellation
                }
                catch (Exception e2)
                {
                    LOG.Error("The token expired page also failed", e2);
                }
            }
            return true;
        }

        /// <summary>
        /// Sends a show or hide overlay message through the context, tagged with the request id.
        /// Header and body are built as two separate FlatBuffers. Show carries the instance id and
        /// its rectangle; hide carries only the id.
        /// </summary>
        private void ToggleOverlay(MessageContext context, bool showOverlay, CefInstance instance)
        {
            // An initial size of 1 is enough, since FlatBufferBuilder grows its buffer as needed.
            var headerBuilder = new FlatBufferBuilder(1);
            var requestId = context.RequestId;

            var headerFlatbuffer = MessageHeader.CreateMessageHeader(headerBuilder, headerBuilder.CreateString(requestId), 0, showOverlay ? Fuel.Messaging.Message.ShowOverlay : Fuel.Messaging.Message.HideOverlay);
            headerBuilder.Finish(headerFlatbuffer.Value);

            var messageBuilder = new FlatBufferBuilder(1);
            if (showOverlay)
            {
                Rectangle rect = instance.GetRect();
                Offset<ShowOverlay> showOverlayFlatbuffer = ShowOverlay.CreateShowOverlay(messageBuilder, instance.GetInstanceId(), rect.X, rect.Y, rect.Width, rect.Height);
                Offset<MessageRoot> rootFlatbuffer = MessageRoot.CreateMessageRoot(messageBuilder, FuelResponseType.Success, Fuel.Messaging.Message.ShowOverlay, showOverlayFlatbuffer.Value);
                messageBuilder.Finish(rootFlatbuffer.Value);
            }
            else
            {
                Offset<HideOverlay> hideOverlayFlatbuffer = HideOverlay.CreateHideOverlay(messageBuilder, instance.GetInstanceId());
                Offset<MessageRoot> rootFlatbuffer = MessageRoot.CreateMessageRoot(messageBuilder, FuelResponseType.Success, Fuel.Messaging.Message.HideOverlay, hideOverlayFlatbuffer.Value);
                messageBuilder.Finish(rootFlatbuffer.Value);
            }

            // SizedByteArray takes only the bytes each builder actually wrote.
            var message = new Message(headerBuilder.SizedByteArray(), messageBuilder.SizedByteArray());

            context.ProcessMessage(message);
        }

        /// <summary>
        /// Passes CancellationToken.None, so nothing here can cancel the update. Exceptions reach
        /// Purchase, which logs them.
        /// </summary>
        private async Task<Services.ADG.Order.Model.Receipt> MarkReceiptDelivered(MetricEventFactory.MetricEventScope metrics, string receiptId, BearerCredentials identifyingCredentials)
        {
            var update = new ReceiptUpdate()
            {
                receiptId = receiptId,
                status = SetReceiptsFulfillmentStatusEnum.DELIVERED
            };

            return await this.orderService.SetReceiptFulfillmentStatus(metrics, update, identifyingCredentials, CancellationToken.None);
        }

        /// <summary>
        /// Builds a response with a default, empty receipt offset. It is used for every status
        /// except Success.
        /// </summary>
        private MessageFactory<PurchaseResponse> CreateResponse(PurchaseResponseStatus status)
        {
            return new MessageFactory<PurchaseResponse>((builder) =>
            {
                return PurchaseResponse.CreatePurchaseResponse(builder, default(Offset<Fuel.Messaging.Receipt>), status);
            });
        }
    }
}
