/*
 * Answers a game's question what its SKUs are on sale as. It checks the request's Twitch
 * credentials and every SKU, then asks the catalog service for the game vendor's products under
 * those SKUs. The reply lists the products found and, separately, the SKUs the catalog did not know.
 * Credential errors and other failures each get their own status, under one metric scope per
 * request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using FlatBuffers;

using Fuel.Messaging;

using FuelPump.Helpers;
using FuelPump.Metrics;
using FuelPump.Providers.Credentials;
using FuelPump.Services.ADG.Catalog;
using FuelPump.Services.ADG.Catalog.Model;
using FuelPump.Services.Config;

using log4net;

namespace FuelPump.Handlers
{
    public class GetProductDataHandler : AbstractHandler
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(GetProductDataHandler));
        private readonly MetricEventFactory m_metrics;
        private readonly ValidationHelper m_validationHelper;
        private readonly CatalogServiceClient m_catalog;
        /// <summary>
        /// VendorId is read at each request rather than at construction, so a value set after this
        /// handler is made is still used.
        /// </summary>
        private readonly IApplicationContext m_appContext;

        public GetProductDataHandler(MetricEventFactory metrics, ValidationHelper validationHelper, CatalogServiceClient catalog,
            IApplicationContext appContext, ConfigHandler configHandler) : base(configHandler)
        {
            m_metrics = metrics;
            m_validationHelper = validationHelper;
            m_catalog = catalog;
            m_appContext = appContext;
        }

        public async Task<MessageFactory<GetProductDataResponse>> GetProductData(MessageContext context, GetProductDataRequest message)
        {
            // Checked before the metric scope opens, so a request with refused credentials adds no
            // API_GetProductData count.
            var identifyingCredentials = await IsValidTwitchCredentials(message.Credentials);
            if (identifyingCredentials == null)
                return CreateResponse(GetProductDataResponseStatus.InvalidCredentials);

            // GetSkus takes an index, so Range(0, SkusLength) reads each SKU once, e.g. length 3
            // reads 0, 1 and 2; the list is reused by the check, the catalog request and the
            // unavailable list. With no SKUs, All is true and the catalog is still asked.
            var skus = Enumerable.Range(0, message.SkusLength).Select(message.GetSkus).ToList();
            if (!skus.All(m_validationHelper.IsSkuValid))
                return CreateResponse(GetProductDataResponseStatus.InvalidArgument);

            // Dispose runs on every exit from this block, including the returns in the catch
            // clauses.
            using (var metricScope = m_metrics.Create())
            {
                metricScope.MetricEvent.AddCounter("API_GetProductData");
                try
                {
                    var request = new ProductDataRequest { vendorId = m_appContext.VendorId, skus = skus };
                    // Catalog errors become statuses in the catch clauses below, which are checked
                    // from the most specific to the general Exception.
                    var response = await m_catalog.GetProductData(metricScope, request, identifyingCredentials);
                    // A null list counts as no products found, so every requested SKU is then
                    // reported unavailable.
                    var products = response.products ?? new List<CatalogProduct>();
                    // An exact, case-sensitive match on sku; e.g. asking for [A, B] and getting
                    // back only A gives [B].
                    var unavailable = skus.Where(sku => !products.Any(p => p.sku == sku)).ToList();

                    return new MessageFactory<GetProductDataResponse>(builder =>
                    {
                        // C# evaluates all the CreateString arguments before CreateProduct opens
                        // the product's table, which the builder needs, since strings cannot be
                        // made inside an open table; ToArray finishes every product before a
                        // vector starts.
                        var productOffsets = products.Select(p => Product.CreateProduct(builder,
                            builder.CreateString(p.sku),
                            builder.CreateString(p.description),
                            builder.CreateString(p.price),
                            builder.CreateString(p.smallIconUrl),
                            builder.CreateString(p.title),
                            ToProductType(p.productType))).ToArray();
                        // ToArray writes the SKU strings now, before CreateUnavailableSkusVector
                        // starts its vector.
                        var unavailableOffsets = unavailable.Select(builder.CreateString).ToArray();

                        // Both vectors are built as arguments, so they are complete before the
                        // response table is opened.
                        return GetProductDataResponse.CreateGetProductDataResponse(builder,
                            GetProductDataResponse.CreateUnavailableSkusVector(builder, unavailableOffsets),
                            GetProductDataResponse.CreateProductsVector(builder, productOffsets),
                            GetProductDataResponseStatus.Success);
                    });
                }
                catch (UnsupportedCredentialsException e)
                {
                    LOG.Error("UnsupportedCredentials", e);
                    return CreateResponse(GetProductDataResponseStatus.InvalidCredentials);
                }
                catch (CredentialsNotFoundException e)
                {
                    LOG.Error("Missing credentials. Credentials not found", e);
                    return CreateResponse(GetProductDataResponseStatus.CredentialsRequired);
                }
                catch (Exception e)
                {
                    LOG.Error("Encountered exception. Request failed", e);
                    return CreateResponse(GetProductDataResponseStatus.Failed);
                }
            }
        }

        /// <summary>An unknown or missing type reads as Unknown.</summary>
        private static ProductType ToProductType(string type)
        {
            ProductType result;
            // Matching ignores case, so "consumable" gives Consumable; null or empty gives
            // Unknown, and a numeric string such as "3" gives the enum value with that number.
            return Enum.TryParse(type, true, out result) ? result : ProductType.Unknown;
        }

        private static MessageFactory<GetProductDataResponse> CreateResponse(GetProductDataResponseStatus status)
        {
            // Error replies carry only the status; both lists are passed as default(VectorOffset),
            // meaning none was built.
            return new MessageFactory<GetProductDataResponse>(builder =>
                GetProductDataResponse.CreateGetProductDataResponse(builder, default(VectorOffset), default(VectorOffset), status));
        }
    }
}
