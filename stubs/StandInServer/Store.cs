/*
 * Stand-in for the store's purchase page and catalog. The purchase page answers with the events its
 * script would raise in the overlay: unpaid by default, so none, and no receipt; only after a test
 * has set a SKU paid does the page buy it and raise Receipt with the new receipt's id. The catalog
 * lists what tests have added and nothing else.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;

namespace StandIn
{
    public partial class Server
    {
        private readonly HashSet<string> _paidSkus = new HashSet<string>();
        private readonly List<JObject> _products = new List<JObject>();

        /// <summary>For tests: the next purchase page of sku is paid.</summary>
        public void SetPaid(string sku)
        {
            lock (_paidSkus)
                _paidSkus.Add(sku);
        }

        /// <summary>For tests: vendorId offers sku.</summary>
        public void AddProduct(string vendorId, string sku, string title, string price)
        {
            lock (_products)
                _products.Add(new JObject { ["vendorId"] = vendorId, ["sku"] = sku, ["title"] = title, ["price"] = price, ["productType"] = "Consumable" });
        }

        private void AddStoreRoutes()
        {
            Route("GET", "/fuel/purchase", PurchasePage);
            Route("POST", "/catalog/getProductData", GetProductData);
        }

        private void PurchasePage(HttpListenerContext context)
        {
            var sku = context.Request.QueryString["sku"];
            bool paid;
            lock (_paidSkus)
                paid = _paidSkus.Remove(sku);
            var events = new JArray();
            if (paid)
                events.Add(new JObject { ["name"] = "Receipt", ["data"] = AddGood(sku).ReceiptId });
            Reply(context, 200, new JObject { ["events"] = events });
        }

        private void GetProductData(HttpListenerContext context)
        {
            var request = JsonBody(context);
            var skus = (request["skus"] ?? new JArray()).Select(s => (string)s).ToList();
            lock (_products)
            {
                var products = _products.Where(p => (string)p["vendorId"] == (string)request["vendorId"] && skus.Contains((string)p["sku"]));
                Reply(context, 200, new JObject { ["products"] = new JArray(products) });
            }
        }
    }
}
