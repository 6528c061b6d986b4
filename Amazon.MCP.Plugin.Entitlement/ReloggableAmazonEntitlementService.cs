/*
 * Runs a goods sync and retries it once after refreshing the login token. The retry happens when
 * the first sync reports an auth failure or caught a retryable auth exception.
 */
using System.Threading;
using System.Threading.Tasks;
using Amazon.MCP.Common.Contracts;
using Amazon.MCP.Common.Exceptions;
using Serilog;

namespace Amazon.MCP.Plugin.Entitlement.Services
{
    public class ReloggableAmazonEntitlementService : AmazonEntitlementService
    {
        public ReloggableAmazonEntitlementService(ITwitchLoginPlugin twitchLoginPlugin, IMessengerHub hub,
            int[] manifestRetrySeconds, IMetricsPlugin metrics): 
                base(twitchLoginPlugin, hub, manifestRetrySeconds, metrics)
        {
        }

        public override async Task<SyncGoodsResult> SyncGoods(CancellationToken? cancellationToken = null)
        {
            var res = await base.SyncGoods(cancellationToken);
            if (res.Result == SyncGoodsResult.EResult.AuthFailure ||
                res.CaughtException is RetryableTwitchAuthException)
            {
                Log.Error(res.CaughtException, "SyncGoods Auth failure, refreshing token for retry");
                _TwitchLoginPlugin.HandleAccessTokenFailure(true);
                // The second attempt's result is returned unchanged, so two auth failures in a row
                // reach the caller with no further refresh.
                return await base.SyncGoods(cancellationToken);
            }
            return res;
        }
    }
}
