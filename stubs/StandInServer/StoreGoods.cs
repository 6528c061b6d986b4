/*
 * Stand-in for the store's entitlement service (syncGoods) and order service
 * (setReceiptsFulfillmentStatus), over one list of goods, the customer's purchases. Unpaid by
 * default: the list is empty, and only tests add to it (AddGood, or a paid purchase page). Each
 * change of a good gets the next change number; a sync token is the last change number its caller
 * has seen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;

namespace StandIn
{
    public partial class Server
    {
        public class Good
        {
            public string ReceiptId { get; set; }
            public string Sku { get; set; }
            public string ProductType { get; set; } = "Consumable";
            /// <summary>A transaction state name: PENDING_DELIVERY when bought.</summary>
            public string State { get; set; } = "PENDING_DELIVERY";
            public DateTime Purchased { get; set; } = DateTime.UtcNow;
            public DateTime? Cancelled { get; set; }
            public long Change { get; set; }
        }

        private readonly List<Good> _goods = new List<Good>();
        private long _lastChange;

        /// <summary>For tests: the customer has bought sku; the purchase waits to be delivered.</summary>
        public Good AddGood(string sku)
        {
            var good = new Good { ReceiptId = "receipt-" + Guid.NewGuid().ToString("N"), Sku = sku };
            lock (_goods)
            {
                good.Change = ++_lastChange;
                _goods.Add(good);
            }
            return good;
        }

        public Good FindGood(string receiptId)
        {
            lock (_goods)
                return _goods.FirstOrDefault(g => g.ReceiptId == receiptId);
        }

        private void AddStoreGoodsRoutes()
        {
            Route("POST", "/entitlement/syncGoods", SyncGoods);
            Route("POST", "/order/setReceiptsFulfillmentStatus", SetReceiptsFulfillmentStatus);
        }

        private void SyncGoods(HttpListenerContext context)
        {
            long.TryParse((string)JsonBody(context)["startSync"]?["syncToken"], out var since);
            lock (_goods)
            {
                var goods = _goods.Where(g => g.Change > since).Select(g => new JObject
                {
                    ["receiptId"] = g.ReceiptId,
                    ["transactionState"] = g.State,
                    ["origin"] = new JObject { ["originTimestamp"] = new DateTimeOffset(g.Purchased).ToUnixTimeMilliseconds() },
                    ["transactions"] = g.Cancelled == null ? new JArray()
                        : new JArray(new JObject { ["txType"] = "CANCELLED", ["txTimestamp"] = g.Cancelled.Value }),
                    ["product"] = new JObject { ["sku"] = g.Sku, ["type"] = g.ProductType }
                });
                Reply(context, 200, new JObject
                {
                    ["goods"] = new JArray(goods),
                    ["nextSync"] = new JObject
                    {
                        ["syncToken"] = _lastChange.ToString(),
                        ["syncPoint"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
                    }
                });
            }
        }

        /// <summary>CANNOT_FULFILL refunds the receipt; the other states are recorded as they come.</summary>
        private void SetReceiptsFulfillmentStatus(HttpListenerContext context)
        {
            var receipts = new JArray();
            lock (_goods)
            {
                foreach (var update in JsonBody(context)["receiptUpdates"] ?? new JArray())
                {
                    var receiptId = (string)update["receiptId"];
                    var status = (string)update["status"];
                    var good = _goods.FirstOrDefault(g => g.ReceiptId == receiptId);
                    string error = null;
                    if (good == null)
                        error = "NotFoundError";
                    else if (status == "CANNOT_FULFILL" && good.Cancelled != null)
                        error = "AlreadyRefundedError";
                    else if (status == "CANNOT_FULFILL")
                    {
                        good.Cancelled = DateTime.UtcNow;
                        good.State = "CANCELLED";
                    }
                    else
                        good.State = status;
                    if (good != null && error == null)
                        good.Change = ++_lastChange;
                    receipts.Add(new JObject
                    {
                        ["receiptId"] = receiptId,
                        ["requestResult"] = error == null ? "Success" : "Error",
                        ["refundError"] = error
                    });
                }
            }
            Reply(context, 200, new JObject { ["receipts"] = receipts });
        }
    }
}
