/*
 * The entitlement service's syncGoods operation: the goods (purchases) of the signed-in customer
 * that changed since a sync point, and the sync point to continue from next time.
 */
using System;
using System.Collections.Generic;

using FuelPump.Services.ADG.Common.Model;

namespace FuelPump.Services.ADG.Entitlement.Model
{
    public class ClientInfo
    {
        public string clientId { get; set; }
    }

    /// <summary>An empty sync point asks for every good.</summary>
    public class SyncPointData
    {
        public string syncToken { get; set; }
        public ulong syncPoint { get; set; }
    }

    public class SyncGoodsRequest
    {
        public ClientInfo client { get; set; }
        public SyncPointData startSync { get; set; }
    }

    public class SyncGoodsResponse
    {
        public List<DigitalGood> goods { get; set; }
        public SyncPointData nextSync { get; set; }
    }

    public class DigitalGood
    {
        public string receiptId { get; set; }
        public TransactionTypeEnum transactionState { get; set; }
        public DigitalGoodOrigin origin { get; set; }
        public List<DigitalGoodTransaction> transactions { get; set; }
        public DigitalGoodProduct product { get; set; }
    }

    public class DigitalGoodOrigin
    {
        /// <summary>Milliseconds since 1970.</summary>
        public long? originTimestamp { get; set; }
    }

    public class DigitalGoodTransaction
    {
        public TransactionTypeEnum txType { get; set; }
        public DateTime txTimestamp { get; set; }
    }

    public class DigitalGoodProduct
    {
        public string sku { get; set; }
        public string type { get; set; }
    }
}
