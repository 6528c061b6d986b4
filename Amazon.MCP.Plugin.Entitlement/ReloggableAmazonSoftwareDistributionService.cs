/*
 * Wraps the manifest and version requests so that a retryable auth exception triggers one token
 * refresh and one more attempt. Both overrides pass their base call to a shared helper as a
 * delegate. The base reads the access token on every call, so running the delegate again sends the
 * refreshed token.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Amazon.MCP.Common.Contracts;
using Amazon.MCP.Common.Exceptions;
using Serilog;

namespace Amazon.MCP.Plugin.Entitlement.Services
{
    public class ReloggableAmazonSoftwareDistributionService : AmazonSoftwareDistributionService
    {
        public ReloggableAmazonSoftwareDistributionService(ITwitchLoginPlugin twitchTokenProvider)
            : base(twitchTokenProvider)
        { }

        public override async Task<ManifestWithVersion> GetDownloadManifestAsync(string entitlementId, CancellationToken? cancellationToken = null)
        {
            var result = await retryAuthOnceThenFail(async () => 
            {
                // The log line is inside the delegate, so a retried request is logged twice.
                Log.Information($"GetDownloadManifestAsync({entitlementId})");
                var res = await base.GetDownloadManifestAsync(entitlementId, cancellationToken);
                return res;
            });

            return result;
        }

        public override async Task<string> GetVersionInfoAsync(string entitlementId, CancellationToken? cancellationToken = null)
        {
            var result = await retryAuthOnceThenFail(async () =>
            {
                Log.Information($"GetVersionInfoAsync({entitlementId})");
                var res = await base.GetVersionInfoAsync(entitlementId, cancellationToken);
                return res;
            });

            return result;
        }

        /// <summary>
        /// Other exception types pass through unchanged. An auth exception on the second attempt
        /// becomes RefreshTokenInvalidTwitchAuthException, which ends the retries.
        /// </summary>
        private async Task<TRet> retryAuthOnceThenFail<TRet>(Func<Task<TRet>> task)
        {
            try
            {
                return await task();
            }
            catch (RetryableTwitchAuthException e)
            {
                // If the request failed, refresh the token, then retry once
                Log.Error(e, "Auth failed, retrying once after refresh");
                _twitchTokenProvider.HandleAccessTokenFailure(true);
                try
                {
                    // The same delegate runs again and builds the whole request anew with the
                    // refreshed token.
                    return await task();
                }
                catch (RetryableTwitchAuthException e1)
                {
                    // Second failure indicates bad refresh token
                    Log.Error(e1, "Auth failed second time, failing on bad refresh token");
                    throw new RefreshTokenInvalidTwitchAuthException();
                }
            }
        }
    }
}
