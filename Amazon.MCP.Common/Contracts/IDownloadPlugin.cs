using System.Threading;
using System.Threading.Tasks;

namespace Amazon.MCP.Common.Contracts
{
    /// <summary>Downloads a product's files into its install folder.</summary>
    public interface IDownloadPlugin
    {
        bool TryEnsureRootLibraryPathConfigured(string path);

        Task<DownloadProductResult> DownloadProductWithRetryASync(ProductId productId, string entitlementId, string folder, int[] retryWaitSec,
            global::MCP.Common.Contracts.Manifest.Manifest previousManifest = null, CancellationToken? cancellationToken = null);
    }

    public class DownloadProductResult
    {
        public EDownloadJobResult Result { get; set; }
        public ManifestWithVersion ManifestWithVersion { get; set; }

        public override string ToString() => $"Result:'{Result}', Version:'{ManifestWithVersion?.VersionId}'";
    }

    /// <summary>
    /// How a download job ended. The download plug-in and the launcher name some outcomes
    /// differently; each such name is an alias of the one the launcher's switch handles.
    /// </summary>
    public enum EDownloadJobResult
    {
        Success,
        Canceled,
        Error,
        NoManifestFound,
        NoManifestServerUrlFound,
        NoOverwritePermissions,
        DiskIOError,

        Cancelled = Canceled,
        Failed = Error,
        Failure = Error,
        EntitlementDeclined = NoManifestFound,
        InsufficientDiskSpace = DiskIOError,
        FreeMoreSpace = DiskIOError,
    }
}
