using System.Threading;
using System.Threading.Tasks;
using Amazon.MCP.Common.Contracts;

namespace Amazon.MCP.Plugin.Entitlement.Services.Interfaces
{
    /// <summary>The software distribution service: a game's manifest and current version.</summary>
    public interface ISdsService
    {
        Task<ManifestWithVersion> GetDownloadManifestAsync(string entitlementId, CancellationToken? cancellationToken = null);

        Task<string> GetVersionInfoAsync(string entitlementId, CancellationToken? cancellationToken = null);
    }
}
