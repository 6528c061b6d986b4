/*
 * Empty implementations of the entitlement service and plugin interfaces, registered in the
 * remover's container so both interfaces resolve without any entitlement syncing or manifest
 * download. Every method throws NotImplementedException when called.
 */
using Amazon.MCP.Common.Contracts;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace MCP.App.ApplicationDataRemover
{
    public class NoOpEntitlementService : IEntitlementService
    {
        /// <summary>
        /// Both sync methods throw at once, whatever retry policy or cancellation token is passed.
        /// </summary>
        public Task<Amazon.MCP.Common.Contracts.SyncGoodsResult> SyncGoods(CancellationToken? cancellationToken = default(CancellationToken?))
        {
            throw new NotImplementedException();
        }

        public Task<Amazon.MCP.Common.Contracts.SyncGoodsResult> SyncGoodsWithRetry(IRetryPolicy retryPolicy, CancellationToken? cancellationToken = default(CancellationToken?))
        {
            throw new NotImplementedException();
        }
    }

    public class NoOpEntitlementPlugin : IEntitlementPlugin
    {
        public Task<ManifestWithVersion> DownloadManifestAsync(string entitlementId)
        {
            throw new NotImplementedException();
        }
        public Task<string> CurrentVersionForGameAsync(string entitlementId)
        {
            throw new NotImplementedException();
        }
    }
}
