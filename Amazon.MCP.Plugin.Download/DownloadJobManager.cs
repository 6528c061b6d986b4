/*
 * Runs one download job through repeated attempts: DownloadJobWithRetryAsync creates a JobSession
 * that each attemptDownload call reads and updates, and passes those attempts to
 * LogicUtilities.DoWithRetryAsync along with the wait array. Each attempt first refreshes the
 * manifest if the session asks for it, then calls DownloadJobAsync. That call publishes the bytes
 * needed, starts the job, turns its outcome into a result and records the average transfer speed.
 * Per-file failure counts decide whether another attempt is wanted and whether it needs a fresh
 * manifest; a wanted retry also rotates the job's download source. The constructor also links the
 * shared FileHashVerifier's shutdown to FuelShutdownMessage on the hub.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Amazon.MCP.Common;
using Amazon.MCP.Common.Contracts;
using Amazon.MCP.Common.Messages;
using Amazon.MCP.Common.Resources;
using Amazon.MCP.Common.Utilities;
using Amazon.MCP.Plugin.Download.Messages;
using Amazon.MCP.Plugin.Download.Models;
using Amazon.MCP.Plugin.Download.Models.Enums;
using Amazon.MCP.Plugin.Entitlement.Models;
using Serilog;
using Manifest = MCP.Common.Contracts.Manifest.Manifest;

namespace Amazon.MCP.Plugin.Download
{
    /// <summary>
    /// Manages the process of downloading game files into the local games directory
    /// </summary>
    public class DownloadJobManager
    {
        public IMessengerHub Msg { get; private set; }

        public ISecureStoragePlugin Storage { get; private set; }

        public IEntitlementPlugin Entitlement { get; private set; }

        public IMetricsPlugin Metrics { get; private set; }

        public DownloadJobManager(IEntitlementPlugin entitlementPlugin, IMessengerHub msg, ISecureStoragePlugin storage, IMetricsPlugin metrics)
        {
            Msg = msg;
            Storage = storage;
            Metrics = metrics;
            Entitlement = entitlementPlugin;
            
            // Any FuelShutdownMessage published on the hub shuts down the FileHashVerifier
            // singleton, which every job shares.
            Msg.Subscribe<FuelShutdownMessage>(m => Singleton<FileHashVerifier>.Instance.Shutdown());
        }

        /// <summary>
        /// Create a CFT download job for the specified FuelProduct.
        /// </summary>
        /// <param name="productId">The ProductId to download.</param>
        /// <param name="folder">The base folder where the ProductId should be downloaded to.</param>
        /// <returns>The CFT Download Job for the ProductId.</returns>
        public async Task<DownloadJob> CreateDownloadJob(string entitlementId, ProductId productId, string folder, Manifest previousManifest = null, CancellationToken? cancellationToken = null)
        {
            Log.Information($"[DWN] DownloadPlugin.CreateDownloadJob({productId}, {folder}, {cancellationToken})");
            // Every job starts from EDownloadSource.FromEntitlementService; RotateDownloadSource
            // may move it to another source during retries.
            return new DownloadJob(this, productId, entitlementId, folder, EDownloadSource.FromEntitlementService, previousManifest, cancellationToken);
        }

        /// <summary>
        /// Mutable state carried across the attempts of one DownloadJobWithRetryAsync call;
        /// attemptDownload is its only writer, and the caller reads LastResult once the attempts
        /// end.
        /// </summary>
        private class JobSession
        {
            public DownloadJob Job;
            public EDownloadJobResult LastResult;
            public bool WantRetry;
            public bool WantRefreshManifest;
            public DateTime DtDownload;
            public int[] RetryWaitSec;
        }

        /// <summary>
        /// Attempt to download a complete game files asynchronously.
        /// </summary>
        public async Task<EDownloadJobResult> DownloadJobWithRetryAsync(DownloadJob job, int[] retryWaitSec)
        {
            // LastResult starts as Failed, so a run that never records a result reports failure.
            // WantRefreshManifest starts true, so the first attempt fetches the manifest before
            // reading its size.
            var session = new JobSession() { Job = job, LastResult = EDownloadJobResult.Failed, WantRetry = false, WantRefreshManifest = true, DtDownload = DateTime.Now, RetryWaitSec = retryWaitSec };

            // An attempt returns true when no retry is wanted. The helper gets retryWaitSec.Length
            // as its count and the array as its waits, and false here means the attempts ran out
            // with a retry still wanted.
            bool bSuccess = await LogicUtilities.DoWithRetryAsync( (int attempts) => attemptDownload(attempts, session), retryWaitSec.Length, retryWaitSec, job.CancelToken);
            // Cancellation outranks any LastResult the attempts recorded.
            if (job.IsCancelled)
                return EDownloadJobResult.Cancelled;

            if (!bSuccess)
            {
                Log.Error($"[DWN] All retries failed attempting download of '{job}'");
            }
            // The last attempt's result is returned either way; a failure that asks for no retry
            // ends the loop with true, yet that failure is still reported here.
            return session.LastResult;
        }

        private async Task<bool> attemptDownload(int attemptCount, JobSession session)
        {
            try
            {
                if (session.WantRefreshManifest)
                {
                    if (!await session.Job.TryRefreshManifest())
                    {
                        // A declined refresh returns false at once and skips the source rotation
                        // below; WantRefreshManifest stays true, so the next attempt tries the
                        // refresh again.
                        session.LastResult = EDownloadJobResult.EntitlementDeclined;
                        return false;
                    }
                    session.WantRefreshManifest = false;
                }
                // Cleared on every attempt so that only this attempt's failure counts can ask for
                // another.
                session.WantRetry = false;
                // Integer division gives whole kilobytes for the log only; for example, 1,500,000
                // bytes shows as 1464 KB.
                var downloadSize = session.Job.ManifestWithVersion.ManifestData.ComputeTotalSizeInBytes() / 1024;
                Log.Information($"[DWN] Starting game files download for game '{session.Job}', Size: {downloadSize} KB");

                var jobResult = await DownloadJobAsync(session.Job);
                    session.LastResult = jobResult.Result;
                // A cancelled job overrides whatever result DownloadJobAsync returned.
                if (session.Job.IsCancelled || jobResult.Result == EDownloadJobResult.Cancelled)
                {
                    // The count shows the first attempt plus one per wait; with three waits,
                    // attempts appear as 1/4 and so on.
                    Log.Information($"[DWN] [{attemptCount}/{session.RetryWaitSec.Length + 1}] Game download cancelled after '{(DateTime.Now - session.DtDownload)}' for job '{session.Job}'");
                    session.LastResult = EDownloadJobResult.Cancelled;
                }
                else if (jobResult.Result == EDownloadJobResult.Success) 
                { 
                    Log.Information($"[DWN] [{attemptCount}/{session.RetryWaitSec.Length + 1}] Game download completed after '{(DateTime.Now - session.DtDownload)}' for job '{session.Job}' result: {jobResult}");
                }
                else
                {
                    // Each failure kind with a non-zero count may ask for a retry. A kind that
                    // wants a fresh manifest also sets WantRefreshManifest, and no later kind in
                    // this loop clears it.
                    foreach (var dl in jobResult.DownloadResultCounts)
                    {
                        if (dl.Value != 0)
                        {
                            if (dl.Key.WantsPostJobRetryWithManifest())
                            {
                                session.WantRetry = true;
                                session.WantRefreshManifest = true;
                            }
                            else if (dl.Key.WantsPostJobRetry())
                            {
                                session.WantRetry = true;
                            }
                        }
                    }
                    if (session.WantRetry)
                    {
                        Log.Error($"[DWN] [{attemptCount}/{session.RetryWaitSec.Length + 1}] Game download failed after '{(DateTime.Now - session.DtDownload)}' for job '{session.Job}', result:'{jobResult}', retry is '{session.WantRetry}'");
                    }
                    else
                    {
                        Log.Warning($"[DWN] [{attemptCount}/{session.RetryWaitSec.Length + 1}] Game download failed after '{(DateTime.Now - session.DtDownload)}' for job '{session.Job}', result:'{jobResult}', retry is '{session.WantRetry}'");
                    }
                }
            }
            catch (OperationCanceledException)
            {
                Log.Error($"[DWN] DownloadJobWithRetryAsync() cancelled");
                session.LastResult = EDownloadJobResult.Cancelled;
            }
            catch (Exception ex) when (!(ex is NotEntitledSdsException))
            {
                
                Log.Error(ex, $"[DWN] DownloadJobWithRetryAsync() failed, Exception: {ex}");
                session.LastResult = EDownloadJobResult.Failed;
            }

            // Both catch paths also reach this point. WantRetry keeps its last assignment: false
            // if the exception came after the reset above, or the previous attempt's value if it
            // came earlier. Rotating the source only when retrying points the next attempt at a
            // different source.
            if  (session.WantRetry)
            {
                session.Job.RotateDownloadSource();
            }
            return !session.WantRetry;

        }


        /// <summary>
        /// Attempt to download a complete game files asynchronously.
        /// </summary>
        /// <param name="job"></param>
        public async Task<DownloadJobResult> DownloadJobAsync(DownloadJob job)
        {
            // This Success object is returned only on the early cancellation path, because the
            // job's own result replaces it after StartJobAsync.
            var jobResult = new DownloadJobResult()
            {
                Result = EDownloadJobResult.Success
            };
            Log.Information($"[DWN] DownloadJobAsync({job})");

            // Published before the cancellation check, so listeners get the total size even for a
            // job that never starts; job.Folder fills both folder arguments.
            Msg.Publish( new MessageTotalBytesNeededForDownload(this, job.Folder, job.Folder, job.TotalBytes));
            if (job.IsCancelled)
            {
                jobResult.MarkCancelled();
                return jobResult;
            }

            jobResult = await job.StartJobAsync();
            {
                // Order matters: running out of disk space wins over cancellation, and unknown
                // files are removed only after a fully successful job, so a partial download is
                // not pruned here.
                if (jobResult.RanOutOfDiskSpace())
                {
                    jobResult.Result = EDownloadJobResult.InsufficientDiskSpace;
                }
                else if (job.IsCancelled)
                {
                    jobResult.MarkCancelled();
                }
                else if (jobResult.Result == EDownloadJobResult.Success)
                {
                    await job.RemoveUnknownFilesAsync();
                }
            }
            // Speed is computed and recorded for every job that reached StartJobAsync, whatever
            // its result.
            var avgSpeed = job.CalculateTransferKbPerSec();
            Log.Information($"[DWN] Job completed: '{jobResult}', fileCount: '{job.DownloadFiles.Count}' speed '{avgSpeed}' KB/sec");
            Metrics.AddValue(MetricStrings.SOURCE_DownloadJob, MetricStrings.METRIC_JobAvgTransferKBPerSec, avgSpeed);
            return jobResult;
        }

    }
}
