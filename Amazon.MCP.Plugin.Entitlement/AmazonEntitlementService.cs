/*
 * Asks the entitlement service for the user's goods with the signed-in user's access token, and
 * turns the answer into game records through SyncGoodsParser. A refused token is reported as
 * AuthFailure, an unreachable service or a bad answer as Failure with the exception caught. The
 * retrying form waits manifestRetrySeconds between attempts while the policy allows, telling the
 * hub of each failure.
 */
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Amazon.MCP.Common.Contracts;
using Amazon.MCP.Common.Exceptions;
using Amazon.MCP.Common.Messages;
using Clients.Amazon.CoralCSharpClientBase;
using Serilog;

namespace Amazon.MCP.Plugin.Entitlement.Services
{
    /// <summary>
    /// Protected so that the relogging subclass can ask the login plugin to refresh the access
    /// token between attempts.
    /// </summary>
    public class AmazonEntitlementService : AbstractCoralClient, IEntitlementService
    {
        protected readonly ITwitchLoginPlugin _TwitchLoginPlugin;
        private readonly IMessengerHub _hub;
        /// <summary>
        /// One delay in seconds per failed attempt; failures past its length reuse the last entry,
        /// and it must hold at least one entry, since an empty array makes the index below -1.
        /// </summary>
        private readonly int[] _retrySeconds;
        private readonly SyncGoodsParser _parser;

        public AmazonEntitlementService(ITwitchLoginPlugin twitchLoginPlugin, IMessengerHub hub, int[] manifestRetrySeconds, IMetricsPlugin metrics)
            : base("https://entitlement.example", "com.amazonaws.gearbox.entitlement.service.model.EntitlementService", "SyncGoods")
        {
            _TwitchLoginPlugin = twitchLoginPlugin;
            _hub = hub;
            _retrySeconds = manifestRetrySeconds;
            _parser = new SyncGoodsParser(metrics);
        }

        public virtual async Task<SyncGoodsResult> SyncGoods(CancellationToken? cancellationToken = null)
        {
            try
            {
                // The token is read anew on each call, so a token refreshed between attempts is
                // the one that gets sent.
                CustomHeaders["x-auth-twitch"] = _TwitchLoginPlugin.GetAccessToken();
                JsonData = new { };
                var response = await RunOperation(cancellationToken);
                CustomHeaders.Clear();
                // A null response means the service could not be reached, so it is reported as
                // offline.
                if (response == null)
                    return new SyncGoodsResult { Result = SyncGoodsResult.EResult.Failure, CaughtException = new NetworkOfflineException(null) };
                // These codes are checked before the general result so that a refused token comes
                // out as AuthFailure, which the relogging subclass answers with a token refresh.
                if (response.StatusCode == HttpStatusCode.Unauthorized || response.StatusCode == HttpStatusCode.Forbidden)
                    return new SyncGoodsResult { Result = SyncGoodsResult.EResult.AuthFailure };
                if (response.Result != OperationResponse.EResult.Success)
                    return new SyncGoodsResult { Result = SyncGoodsResult.EResult.Failure, CaughtException = new BadResponseStatusAuthException(response.StatusCode) };
                return new SyncGoodsResult { Result = SyncGoodsResult.EResult.Success, Goods = _parser.Parse(response.ResponseData) };
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[AES] SyncGoods failed");
                return new SyncGoodsResult { Result = SyncGoodsResult.EResult.Failure, CaughtException = ex };
            }
        }

        public async Task<SyncGoodsResult> SyncGoodsWithRetry(IRetryPolicy retryPolicy, CancellationToken? cancellationToken = null)
        {
            // failures is 1 on the first failed attempt, and that count is what the policy and the
            // delay table are given.
            for (var failures = 1; ; failures++)
            {
                var result = await SyncGoods(cancellationToken);
                if (result.Result == SyncGoodsResult.EResult.Success)
                    return result;

                // With no policy, or once the token is cancelled, the first failure is final.
                var willRetry = retryPolicy != null && retryPolicy.ShouldRetry(failures) && !(cancellationToken?.IsCancellationRequested ?? false);
                // With delays {5, 30, 60}, failure 1 waits 5 s, failure 2 waits 30 s, and failure
                // 3 and later wait 60 s; the delay is worked out even when no retry follows, for
                // the message's next-attempt time.
                var delay = TimeSpan.FromSeconds(_retrySeconds[Math.Min(failures, _retrySeconds.Length) - 1]);
                // Published on every failure, including the last one, which carries willRetry
                // false.
                _hub.Publish(new SyncGoodsFailureMessage(this, willRetry, DateTime.Now + delay));
                if (!willRetry)
                    return result;
                await Task.Delay(delay);
            }
        }
    }
}
