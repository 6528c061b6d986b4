/*
 * Offers downloading as a plugin. It owns one DownloadJobManager built from the constructor's
 * services and prepares the library root folder. It also runs product downloads: create a job,
 * hand it to the manager's retry loop, then report the outcome. Every download call adds a start
 * counter and, through reportMetric, exactly one outcome counter keyed by product id, including
 * early cancellation and caught exceptions. A refused entitlement's NotEntitledSdsException is not
 * caught: it reaches the caller, which reports the product as not entitled.
 */
#pragma warning disable 1570

using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Amazon.MCP.Common;
using Amazon.MCP.Common.Contracts;
using Amazon.MCP.Common.Resources;
using Amazon.MCP.Plugin.Download.Models;
using Amazon.MCP.Plugin.Entitlement.Models;
using Serilog;
using Manifest = MCP.Common.Contracts.Manifest.Manifest;

namespace Amazon.MCP.Plugin.Download
{
    /// <summary>
    /// Provides CFT ability to install/download multi-file products.
    /// </summary>
    public class DownloadPlugin : IDownloadPlugin
    {
        private readonly DownloadJobManager _jobManager;
        private readonly IMetricsPlugin _metrics;
        private readonly IOSDriver _osDriver;


        public DownloadPlugin(IMessengerHub msg, ISecureStoragePlugin storage, IMetricsPlugin metrics, IOSDriver osDriver, IEntitlementPlugin entitlements)
        {
            _metrics = metrics;
            _osDriver = osDriver;
            _jobManager = new DownloadJobManager(entitlements, msg, storage, _metrics);
        }


        /// <summary>
        /// Returns false rather than throwing, so a creation or permission failure is only logged;
        /// a folder that already exists still has its permissions applied.
        /// </summary>
        public bool TryEnsureRootLibraryPathConfigured(string path)
        {
            try
            {
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }

                _osDriver.EnsureDirectoryAllUsersPermissions(path);
                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex, $"Couldn't set permissions on root directory '{path}'");
                return false;
            }
        }


        public async Task<DownloadProductResult> DownloadProductWithRetryASync(ProductId productId, string entitlementId, string folder, int[] retryWaitSec, Manifest previousManifest = null , CancellationToken? cancellationToken = null)
        {
            Log.Information($"DownloadProductWithRetryASync({productId}, {folder}, {cancellationToken?.IsCancellationRequested})");
            _metrics.AddCounter(MetricStrings.SOURCE_DownloadJob, MetricStrings.METRIC_Start);
            var ret = new DownloadProductResult()
            {
                Result = EDownloadJobResult.Success,
                ManifestWithVersion = null
            };

            // A token that is already cancelled skips job creation, so ManifestWithVersion stays
            // null in the result.
            if (cancellationToken?.IsCancellationRequested == true)
            {
                ret.Result = EDownloadJobResult.Cancelled;
                return reportMetric(ret, productId);
            }
            
            DownloadJob job = null;
            try
            {
                // Any exception but NotEntitledSdsException from creating the job or escaping the
                // retry loop becomes Failed; the job's manifest, if there is a job, is still copied
                // below, holding whatever the job last fetched.
                job = await _jobManager.CreateDownloadJob(entitlementId, productId, folder, previousManifest, cancellationToken);
                ret.Result = await _jobManager.DownloadJobWithRetryAsync(job, retryWaitSec);
            }
            catch (Exception ex) when (!(ex is NotEntitledSdsException))
            {
                Log.Error(ex, $"Error downloading job '{job}' '{ex.Message}'");
                ret.Result = EDownloadJobResult.Failed;
            }

            ret.ManifestWithVersion = job?.ManifestWithVersion;
            return reportMetric(ret, productId);
        }

        DownloadProductResult reportMetric(DownloadProductResult result, ProductId prodId)
        {
            // The result's enum name becomes the counter name; for example, a cancelled download
            // adds to a counter named Cancelled for that product id.
            _metrics.AddCounter(MetricStrings.SOURCE_DownloadJob, result.Result.ToString(), MetricStrings.PIVOT_ProductId, prodId.Id);
            return result;
        }
    }
}
