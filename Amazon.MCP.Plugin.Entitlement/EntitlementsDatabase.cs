/*
 * Keeps the owned games from the last successful sync in the user's entry store, keyed by
 * entitlement id. A sync replaces the stored set with the service's answer; a failed sync leaves
 * it as it was and raises the failure's exception.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Amazon.MCP.Common.Contracts;
using Amazon.MCP.Common.Exceptions;
using Serilog;

namespace Amazon.MCP.Plugin.Entitlement
{
    public class EntitlementsDatabase : IEntitlementsDatabase
    {
        private const int MAX_ENTITLEMENTS = 10000;
        private readonly IFuelDatabase<GameProductInfo> _db;
        private readonly IEntitlementService _service;

        public EntitlementsDatabase(IFuelDatabase<GameProductInfo> db, IEntitlementService service)
        {
            _db = db;
            _service = service;
        }

        public GameProductInfo Get(ProductId productId)
        {
            return _db.All(MAX_ENTITLEMENTS).FirstOrDefault(g => g.ProductId == productId);
        }

        public List<GameProductInfo> ActiveEntitlements(int maxResults)
        {
            return _db.All(maxResults);
        }

        public async Task<bool> SyncGoods(IRetryPolicy retryPolicy)
        {
            Log.Information("[EDB] SyncGoods()");
            var result = await _service.SyncGoodsWithRetry(retryPolicy);
            if (result.Result != SyncGoodsResult.EResult.Success)
                throw result.CaughtException ?? new RetryableTwitchAuthException();

            var stored = _db.All(MAX_ENTITLEMENTS).Select(g => g.Id).OrderBy(i => i).ToList();
            var synced = result.Goods.Select(g => g.Id).OrderBy(i => i).ToList();
            _db.RemoveAll();
            foreach (var good in result.Goods)
                _db.Add(good);
            return !stored.SequenceEqual(synced);
        }

        public void RemoveAll()
        {
            _db.RemoveAll();
        }
    }
}
