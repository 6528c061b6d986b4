/*
 * The catalog service's getProductData operation: what the game's vendor offers under some SKUs.
 * A SKU the catalog does not know is missing from the answer.
 */
using System.Collections.Generic;

namespace FuelPump.Services.ADG.Catalog.Model
{
    public class ProductDataRequest
    {
        public string vendorId { get; set; }
        public List<string> skus { get; set; }
    }

    public class ProductDataResponse
    {
        public List<CatalogProduct> products { get; set; }
    }

    public class CatalogProduct
    {
        public string sku { get; set; }
        public string title { get; set; }
        public string description { get; set; }
        public string price { get; set; }
        public string smallIconUrl { get; set; }
        /// <summary>Consumable, Entitlement or Subscription.</summary>
        public string productType { get; set; }
    }
}
