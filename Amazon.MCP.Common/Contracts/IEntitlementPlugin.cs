using System.Collections.Generic;
using System.Threading.Tasks;

namespace Amazon.MCP.Common.Contracts
{
    /// <summary>Manifests and current versions of owned games.</summary>
    public interface IEntitlementPlugin
    {
        Task<ManifestWithVersion> DownloadManifestAsync(string entitlementId);

        Task<string> CurrentVersionForGameAsync(string entitlementId);
    }

    public class ManifestWithVersion
    {
        public global::MCP.Common.Contracts.Manifest.Manifest ManifestData { get; set; }
        public string VersionId { get; set; }
        public string VersionName { get; set; }
    }

    /// <summary>The owned games, as last synced from the entitlement service.</summary>
    public interface IEntitlementsDatabase
    {
        GameProductInfo Get(ProductId productId);

        List<GameProductInfo> ActiveEntitlements(int maxResults);

        /// <summary>Syncs the owned games from the service; true when they changed.</summary>
        Task<bool> SyncGoods(IRetryPolicy retryPolicy);

        void RemoveAll();
    }
}
