/*
 * Converts an entitlement service's JSON payload into a list of game product records and records
 * metrics along the way. Parse reads the top-level goods array and keeps only entries of type
 * Entitlement whose product line is the game line. It builds a record for each, using
 * GetProductDetails for icon data. Each stage posts a 0 or 1 for the empty, invalid and missing-id
 * metrics, so checked items are counted as well as failures.
 */
using Amazon.MCP.Common;
using Amazon.MCP.Common.Contracts;
using Amazon.MCP.Common.Resources;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;
using System;
using System.Collections.Generic;

namespace Amazon.MCP.Plugin.Entitlement.Services
{
    public class SyncGoodsParser
    {
        /// <summary>
        /// Compared by case-sensitive ordinal equality with each product's productLine; entries on
        /// other lines are dropped without a log or a metric.
        /// </summary>
        private const string GAME_PRODUCT_LINE = "Twitch:FuelGame";
        /// <summary>
        /// An item whose channel id equals this string exactly gets IsDeveloper set, and it is
        /// still kept.
        /// </summary>
        public const string DEV_CHANNEL = "38202913-4105-448D-B903-9777F8E4A940";
        private readonly IMetricsPlugin _metrics;

        public SyncGoodsParser(IMetricsPlugin metrics)
        {
            _metrics = metrics;
        }

        /// <summary>
        /// Returns an empty list, never null, for null input, a JSON null, or a missing or empty
        /// goods array; only the last case is logged and counted as empty.
        /// </summary>
        public List<GameProductInfo> Parse(string data)
        {
            var goods = new List<GameProductInfo>();
            if (data == null)
            {
                return goods;
            }

            dynamic results = JsonConvert.DeserializeObject(data);

            if (results == null)
            {
                return goods;
            }

            // The as-cast gives null when goods is absent or is not an array, so both cases fall
            // into the empty branch below.
            var jarray = results.goods as JArray;

            if (jarray == null || jarray.Count == 0)
            {
                Log.Error("[AES] No entitlements found");
                _metrics.AddValue(MetricStrings.SOURCE_Entitlements, MetricStrings.METRIC_Empty, 1);
                return goods;
            }

            _metrics.AddValue(MetricStrings.SOURCE_Entitlements, MetricStrings.METRIC_Empty, 0);

            foreach (dynamic product in jarray)
            {
                var type = (string)product.product?.type;
                // The type check ignores case, so "entitlement" also passes.
                var isEntitlementDeal = "Entitlement".Equals(type, StringComparison.InvariantCultureIgnoreCase);
                var channelId = product.channel?.id;
                // A missing channel id becomes null here and leaves the flag false.
                var isDeveloper = String.Equals(DEV_CHANNEL, channelId?.ToString());

                if (isEntitlementDeal && product.product != null && GAME_PRODUCT_LINE.Equals((string)product.product.productLine))
                {
                    var productId = new ProductId((string)product.product.id);
                    GameProductInfo info = null;

                    try
                    {
                        // Title falls back to the product id, then to a fixed text; publisher
                        // tries the detail attributes, then the vendor id. Any cast or lookup that
                        // throws skips the whole item.
                        info = new GameProductInfo
                        {
                            Id = (string)product.id,
                            ProductId = productId,
                            ProductTitle = (string) (product.product.productTitle ?? productId.Id ?? "unknown product"),
                            ProductAsin = (string) product.product.asin,
                            ProductAsinVersion = (string) product.product.asinVersion,
                            ProductDetails = GetProductDetails(product.product),
                            ProductDescription = (string) product.product.productDescription,
                            ProductDomain = (string) (product.product.productDomain?.id ?? "{00000000-0000-0000-0000-000000000000}"),
                            ProductLine = (string) product.product.productLine,
                            ProductSku = (string) product.product.sku,
                            ProductPublisher = (string) (product.product.productDetails?.details?.attributes?.publisher ?? product.product.vendor?.id ?? "Unknown Publisher"),
                            State = (string) product.state,
                            IsDeveloper = isDeveloper
                        };
                        _metrics.AddValue(MetricStrings.SOURCE_Entitlements, MetricStrings.METRIC_Invalid, 0);
                    }
                    catch (Exception)
                    {
                        // If the initializer threw, info is still null here, so the title prints
                        // empty.
                        Log.Error(String.Format("[AES] Parsing error encountered in ADS good, ignoring title:'{0}' productid:'{1}',sku:'{2}", info?.ProductTitle, product.product?.id, product.product?.sku));
                        _metrics.AddValue(MetricStrings.SOURCE_Entitlements, MetricStrings.METRIC_Invalid, 1);
                        continue;
                    }
                    

                    // For example, an entitlement with product data but no top-level id is logged
                    // and counted, not returned.
                    if (string.IsNullOrEmpty(info.Id))
                    {
                        Log.Error(String.Format("[AES] Null id encountered in ADS good, ignoring title:'{0}' productid:'{1}',sku:'{2}", info?.ProductTitle, info?.ProductId, info?.ProductSku));
                        _metrics.AddValue(MetricStrings.SOURCE_Entitlements, MetricStrings.METRIC_MissingId, 1);
                    }
                    else
                    {
                        _metrics.AddValue(MetricStrings.SOURCE_Entitlements, MetricStrings.METRIC_MissingId, 0);
                        goods.Add(info);
                    }
                }
            }
            // Reached only after a non-empty array, even if every item was skipped.
            _metrics.AddCounter(MetricStrings.SOURCE_Entitlements, MetricStrings.METRIC_ParseSuccess);
            return goods;
        }

        /// <summary>
        /// Always returns a details object, copying only the icon URL; a missing icon is logged but
        /// not treated as a failure.
        /// </summary>
        private ProductDetails GetProductDetails(dynamic product)
        {
            var details = new ProductDetails
            {
            };
            if (product != null && product.productDetails != null)
            {
                dynamic productDetails = product.productDetails;
                if (productDetails.productIconUrl != null)
                {
                    details.ProductIconUrl = (string)productDetails.productIconUrl;
                }
            }

            if (details.ProductIconUrl == null)
            {
                Log.Error(String.Format("[AES] No product icon for entitlement title:'{0}' productid:'{1}',sku:'{2}", product?.productTitle, product?.id, product?.sku));
            }

            return details;

        }
    }
}
