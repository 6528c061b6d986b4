/*
 * Installs one product's files. TryRefreshManifest fetches the manifest for the entitlement,
 * creates its directories and keeps only the files whose on-disk hash differs from the manifest.
 * StartJobAsync then downloads those files with at most five in flight, hands each finished
 * transfer to the shared FileHashVerifier thread and tallies every outcome into a
 * DownloadJobResult. Completion callbacks run on other threads and share that result object.
 * tallyFile sets a volatile abort flag that stops new files from starting once a failure kind
 * passes its limit. TryRefreshManifest must succeed first, because it sets ManifestFilesPending
 * and the hash cache that StartJobAsync and RemoveUnknownFilesAsync rely on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Amazon.MCP.Common.Contracts;
using Amazon.MCP.Common.Resources;
using Amazon.MCP.Common.Utilities;
using Amazon.MCP.Plugin.Download.Messages;
using Amazon.MCP.Plugin.Download.Models.Enums;
using Amazon.MCP.Plugin.Entitlement.Models;
using MCP.Common.Contracts.Manifest;
using Serilog;

namespace Amazon.MCP.Plugin.Download.Models
{
	public class DownloadJob
	{
		public DownloadJobManager JobManager { get; private set; }

		public Manifest PreviousManifest { get; private set; }

		public string EntitlementId { get; private set; }

		public ProductId ProductId { get; private set; }

		public string Folder { get; private set; }

		/// <summary>
		/// Rebuilt on every StartJobAsync call and read by CalculateTransferKbPerSec, so it only
		/// reflects the latest run.
		/// </summary>
		public List<DownloadFile> DownloadFiles { get; private set; } = new List<DownloadFile>();
		/// <summary>
		/// Decides which download location each file uses and how many attempts it gets;
		/// RotateDownloadSource flips it between Primary and Secondary.
		/// </summary>
		public EDownloadSource StartDownloadSource { get; private set; }

		public CancellationToken? CancelToken { get; private set; }
		
		public long TotalBytes { get; private set; }

		public ManifestWithVersion ManifestWithVersion { get; private  set; }
		public List<ManifestFile> ManifestFilesPending { get; private set; }
		public HashCache FileVerificationSHACache { get; private set; }

		/// <summary>
		/// False when no token was supplied, so a job without a token can never be cancelled.
		/// </summary>
		public bool IsCancelled => CancelToken.HasValue && CancelToken.Value.IsCancellationRequested;
		
		public void RotateDownloadSource()
		{
			StartDownloadSource = StartDownloadSource == EDownloadSource.Primary ? EDownloadSource.Secondary : EDownloadSource.Primary;
		}
		
		public override string ToString()
		{
			return $"Id:'{ProductId}', Folder:'{Folder}', TotalBytes:'{TotalBytes}', " +
				   $"Source:'{StartDownloadSource}', IsCancelled:'{IsCancelled}'";
		}
		
		/// <summary>
		/// A kind aborts the job once its count is strictly greater than its value: the eleventh
		/// disk-write error aborts, and with 0 the first not-enough-space result aborts. Kinds not
		/// listed here, such as hash mismatch, never abort the job.
		/// </summary>
		private readonly Dictionary<EDownloadResult, int> MaxCountBeforeJobFailure = new Dictionary<EDownloadResult, int>()
		{
			{ EDownloadResult.FailureDiskWriteError, 10 },
			{ EDownloadResult.FailureDiskFull, 10 },
			{ EDownloadResult.FailureSizeMisMatch, 10 },
			{ EDownloadResult.FailureMultipleAttemptsExceedMaxCount, 10 },
			{ EDownloadResult.FailureDisconnect, 10 },
			{ EDownloadResult.FailureNotEnoughHardDiskSpace, 0 }
		};

		public DownloadJob(DownloadJobManager jobManager, ProductId productId, string entitlementId, string folder, EDownloadSource startDownloadSource, Manifest previousManifest, CancellationToken? cancellationToken)
		{
			JobManager = jobManager;
			ProductId = productId;
			EntitlementId = entitlementId;
			Folder = folder;
			StartDownloadSource = startDownloadSource;
			PreviousManifest = previousManifest;
			CancelToken = cancellationToken;
		}
		
		/// <summary>
		/// Public and replaceable, but it must be set before StartJobAsync, which uses it to
		/// reorder ManifestFilesPending in place.
		/// </summary>
		public IDownloadOrderStrategy DownloadOrderStrategy = Singleton<DownloadFilesInterleavedStrategy>.Instance;

		/// <summary>
		/// The retry limit handed to each DownloadFile depends on which source the job starts from.
		/// </summary>
		private const int MaxDownloadAttemptsPrimary = 5;
		private const int MaxDownloadAttemptsSecondary = 3;

		/// <summary>
		/// Volatile because tallyFile sets it from completion and verifier threads while the
		/// StartJobAsync loop reads it.
		/// </summary>
		private volatile bool _abortJob;
		/// <summary>
		/// Assigned to ServicePointManager.DefaultConnectionLimit, a process-wide setting that
		/// affects every HTTP connection in the process.
		/// </summary>
		private const int ConnectionLimit = 24;
		private const int SimultaneousTransfers = 5;

		/// <summary>
		/// Returns false if the manifest download throws or yields null, or if directory creation
		/// or the scan fails; a refused entitlement's NotEntitledSdsException passes to the caller,
		/// so it is not retried. It returns true even when nothing is left to download.
		/// </summary>
		public async Task<bool> TryRefreshManifest()
		{
			try
			{
				ManifestWithVersion = await DownloadManifestWithVersionByEntitlementId(EntitlementId);
			}
			catch (Exception ex) when (!(ex is NotEntitledSdsException))
			{
				Log.Error(ex, $"Error downloading manifest {ex.Message}");
				return false;
			}

			if (ManifestWithVersion == null)
			{
				Log.Error("Unknown error downloading manifest");
				return false;
			}
			
			// Reset before the scan so a failed scan leaves TotalBytes at zero.
			TotalBytes = 0L;
			
			try
			{
				ManifestWithVersion.ManifestData.CreateDirectories(Folder);
				{
					// A new cache rooted at Folder is built on each refresh. StartJobAsync saves
					// it after all verification is done.
					FileVerificationSHACache = new HashCache(JobManager.Storage, Folder);
					// The scan also returns an empty list when cancellation arrives during a
					// rehash, so that case reaches the warning below as well.
					ManifestFilesPending = await computeFilesToDownloadAndPublishAsync(ProductId, ManifestWithVersion.ManifestData, FileVerificationSHACache, Folder, CancelToken);
					TotalBytes = ManifestWithVersion.ManifestData.ComputeTotalSizeInBytes(ManifestFilesPending);
				}
			}
			catch (Exception ex)
			{
				Log.Error(ex, $"[DWN] Error creating download job for '{ProductId}'");
				return false;
			}

			if (ManifestFilesPending.Count == 0)
			{
				Log.Warning($"[DWN] No files to download found in {ProductId}");
			}

			return true;
		}

		public async Task<DownloadJobResult> StartJobAsync()
		{
			Log.Information($"[DWN] Starting download job : '{this}'");
			
			int count = 0;
			DownloadJobResult jobResult = new DownloadJobResult()
			{
				Result = EDownloadJobResult.Success,
			};

			// Note - intentionally using list for fine control of when tasks are removed
			var allTasks = new List<Task<DownloadFileResult>>();

			// Set before any transfer starts, so every file in this run gets the raised limit.
			ServicePointManager.DefaultConnectionLimit = ConnectionLimit;

			DownloadOrderStrategy.SortFileOrder(ManifestFilesPending);

			JobManager.Metrics.AddCounter(MetricStrings.SOURCE_DownloadJob, StartDownloadSource == EDownloadSource.Primary ? MetricStrings.METRIC_DownloadSourcePrimary : MetricStrings.METRIC_DownloadSourceSecondary);

			int maxAttempts = StartDownloadSource == EDownloadSource.Primary ? MaxDownloadAttemptsPrimary : MaxDownloadAttemptsSecondary;
			
			// Need to clear in case already downloaded from before - limited to a single download job for now
			DownloadFiles.Clear();
			
			// Cleared so that an abort from an earlier run does not stop this one.
			_abortJob = false;
			foreach (ManifestFile manifestFile in ManifestFilesPending)
			{
				// Aborting only stops new files from starting; transfers already running still
				// finish and are awaited below.
				if (_abortJob)
				{
					break;
				}
				
				// The path is checked again against the install folder, because
				// ManifestFilesPending may have been reordered or changed since the scan. A file
				// without a location of the job's source uses its other one, as the scan did.
				string installationPath = resolveInstallationPath(Folder, manifestFile.extractInstallationFilePath());
				if (installationPath == null)
				{
					Log.Error($"[DWN] ManifestWithVersion file '{manifestFile}' resolves outside of install folder, skipping");
					continue;
				}
				
				DownloadFile downloadFile = new DownloadFile(JobManager.Msg, Folder, installationPath, StartDownloadSource == EDownloadSource.Primary ? manifestFile.extractPrimaryDownloadLocation() ?? manifestFile.extractSecondaryDownloadLocation() : manifestFile.extractSecondaryDownloadLocation() ?? manifestFile.extractPrimaryDownloadLocation(), maxAttempts, count, ManifestFilesPending.Count, manifestFile.Content.Length, manifestFile.Verification, CancelToken);
				DownloadFiles.Add(downloadFile);
				// The callback captures this file and the shared jobResult, and it runs when the
				// transfer ends rather than when the task is awaited.
				Task<DownloadFileResult> currentTask = downloadFile.StartDownloadTask(result => { handleFileDownloadComplete(jobResult, downloadFile, result); });
				allTasks.Add(currentTask);
				Interlocked.Increment(ref count);
				// After the fifth outstanding task is added, the loop waits for any one of them to
				// finish before starting the next file, so at most five transfers run at once.
				// Awaiting the finished task lets its exception surface here.
				if (allTasks.Count >= SimultaneousTransfers)
				{
					Task<DownloadFileResult> finishedTask = await Task.WhenAny(allTasks);
					await finishedTask;
					allTasks.Remove(finishedTask);
				}

				// Checked after each file starts. On cancellation the job drops this job's queued
				// hash checks, waits for the running transfers and returns Cancelled, skipping the
				// cache save and UpdateResult.
				if (IsCancelled)
				{
					Singleton<FileHashVerifier>.Instance.CancelJob(this);

					await Task.WhenAll(allTasks);
					jobResult.MarkCancelled();
					return jobResult;
				}
			}

			await Task.WhenAll(allTasks);

			if (IsCancelled)
			{
				Singleton<FileHashVerifier>.Instance.CancelJob(this);
			}
			
			// Blocks until the verifier holds no task for this job. This has to come before Save
			// and UpdateResult, so that every hash result is cached and tallied first.
			Singleton<FileHashVerifier>.Instance.WaitOnPendingTasks(this).Wait();
			FileVerificationSHACache.Save();
			
			jobResult.UpdateResult();
			// Log results , File results can be found in individual logs, but a summary is logged after the Task.WhenAll()
			Log.Information($"Job results {this} (fileCount: {DownloadFiles.Count}):{Environment.NewLine}" + 
			                $"--------------------------------------{Environment.NewLine}" +
			                $"{jobResult.GetResultsSummary()}" +
			                "--------------------------------------");
			return jobResult;
		}

		/// <summary>
		/// Runs once per finished transfer, and the lock serializes it with other completions.
		/// Successful files are tallied later, from the verifier thread's callback, under the same
		/// lock.
		/// </summary>
		private void handleFileDownloadComplete(DownloadJobResult jobResult, DownloadFile file, DownloadFileResult fileResult)
		{
			// We're looking at the result of a task that completed, but it may have a bad state. Track the result
			lock (jobResult)
			{
				// A null result is logged and is not counted in any tally.
				if (fileResult == null)
				{
					Log.Error($"[DWN] Empty task result encountered");
					return;
				}

				// If job cancelled, somebody yanked the rug out from underneath us
				if (IsCancelled)
				{
					// The result is rewritten as cancelled so UpdateResult reports the whole job
					// as Cancelled, not as some other failure.
					fileResult.Result = EDownloadResult.FailureJobCancelled;
					tallyFile(jobResult, fileResult);
					return;
				}

				// If file transfer didn't complete without error, early abort
				if (!fileResult.IsSuccess)
				{
					// Failed transfers are reported and tallied straight away and are never
					// hash-checked.
					JobManager.Msg.Publish(new MessageDownloadFileFailed(this, Folder, file.Dest, file.Url));

					tallyFile(jobResult, fileResult);
					return;
				}
			}

			// If CancelJob drops this task before it finishes, the callback never runs and the
			// file is never tallied. Queued outside the lock, because the verifier runs the
			// callback under its own lock and the callback then takes this one.
			Singleton<FileHashVerifier>.Instance.QueueFile(this, file, false, FileVerificationSHACache, (DownloadFile QueuedFile, bool hashMatch)=>
			{
				if (!hashMatch)
				{
					fileResult.Result = EDownloadResult.FailureHashMismatch;
				}

				if (fileResult.IsSuccess)
				{
					JobManager.Msg.Publish(new MessageDownloadFileFinished(this, Folder, file.Dest, file.Url));
				}

				lock (jobResult)
				{
					tallyFile(jobResult, fileResult);
				}
			});
		}

		/// <summary>
		/// Counts the result first, then checks every limit. It stops at the first kind over its
		/// maximum, because one breach is enough to raise the abort flag.
		/// </summary>
		void tallyFile(DownloadJobResult jobResult, DownloadFileResult fileResult)
		{
			jobResult.AddResult(this, fileResult.File, fileResult);

			// Check for failure
			foreach (var kvp in MaxCountBeforeJobFailure)
			{
				int currentCount = jobResult.DownloadResultCounts.GetValueOrDefault(kvp.Key);
				if (currentCount <= kvp.Value) continue;
				
				Log.Error($"Job aborted after '{kvp.Key}' result count {currentCount} of maximum {kvp.Value} exceeded");
				_abortJob = true;
				break;
			}
		}

		/// <summary>
		/// Signals failure by returning null rather than throwing. Exceptions from
		/// DownloadManifestAsync still propagate to TryRefreshManifest.
		/// </summary>
		public async Task<ManifestWithVersion> DownloadManifestWithVersionByEntitlementId(string entitlementId)
		{
			DateTime dtManifest = DateTime.UtcNow;
			Log.Information($"[DWN] Starting manifest download for '{entitlementId}'");
			var manifestWithVersion = await JobManager.Entitlement.DownloadManifestAsync(entitlementId);
			Log.Information($"[DWN] ManifestWithVersion download completed in {DateTime.UtcNow - dtManifest}, result: {manifestWithVersion != null}");
			if (manifestWithVersion == null)
			{
				Log.Error($"[LCH] Game manifest download failed for entitlement '{entitlementId}'");
			}
			return manifestWithVersion;
		}

		/// <summary>
		/// Divides the summed DownloadTotalBytes of all files by their summed transfer times. For
		/// example, 10,485,760 bytes over 5,000 ms gives 10,240 / 5 = 2,048. The times of
		/// concurrent files add up, so this is a per-file rate rather than wall-clock throughput.
		/// </summary>
		public int CalculateTransferKbPerSec()
		{
			long bytesTransferred = 0, millisecondsElapsed = 0;
			foreach (var file in DownloadFiles)
			{
				bytesTransferred += file.DownloadTotalBytes;
				millisecondsElapsed += file.DownloadTotalTimeMs;
			}
			// Avoid divide by zero exceptions
			if (millisecondsElapsed != 0)
			{
				return (int)Math.Round(bytesTransferred / 1024.0 / (millisecondsElapsed / 1000.0));
			}

			return 0;
		}

		//////////////// HELPER METHODS /////////////////////////
		
		private static string resolveInstallationPath(string folder, string relativePath)
		{
			// The root gets a trailing separator so that "C:\Games" cannot match "C:\GamesX\a". A
			// relative path of "..\x.dll" under "C:\Games" resolves to "C:\x.dll", fails the
			// case-insensitive prefix test and returns null. On success the result is built from
			// the original, possibly relative, folder.
			string root = Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder);
			string full = Path.GetFullPath(Path.Combine(root, relativePath));
			root = root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
			return full.StartsWith(root, StringComparison.OrdinalIgnoreCase) ? Path.Combine(folder ?? string.Empty, relativePath) : null;
		}
		
		/// <summary>
		/// Keeps a manifest file if it has no local copy or its hash differs from the manifest.
		/// Files that resolve outside the folder or have no download location at all are skipped
		/// without being queued.
		/// </summary>
		private async Task<List<ManifestFile>> computeFilesToDownloadAndPublishAsync(ProductId productId, Manifest manifest, HashCache cache, String folder, CancellationToken? cancellationToken = null)
		{
			Log.Information($"DownloadPlugin.ComputeFilesToDownloadAndPublishAsync({productId}, {manifest}, {cache}, {folder}, {cancellationToken})");

			List<ManifestFile> output = new List<ManifestFile>();

			int count = 0;

			foreach (ManifestFile file in manifest.Files)
			{
				count++;

				string dest = resolveInstallationPath(folder, file.extractInstallationFilePath());
				if (dest == null)
				{
					Log.Error($"[DWN] ManifestWithVersion file '{file}' resolves outside of install folder, skipping");
					continue;
				}
				string dl = file.extractPrimaryDownloadLocation();
				if (dl == null)
				{
					Log.Warning($"[DWN] ManifestWithVersion file '{file}' missing primary download location, attempting secondary");
					dl = file.extractSecondaryDownloadLocation();
				}

				if (dl == null)
				{
					Log.Error($"[DWN] ManifestWithVersion file '{file}' missing primary download location, skipping");
					continue;
				}

				bool needsDownload = true;

				if (File.Exists(dest))
				{
					long lastBytesScanned = 0;
					// Each progress message carries the bytes hashed since the previous report, as
					// well as the running total.
					string currentHashString = await cache.UpdateFileHashAsync(dest, false, (bytesRead, bytesTotal, action) =>
					{
						JobManager.Msg.Publish(new MessageUpdateOperationProgress(manifest, folder, dest, dl, bytesRead - lastBytesScanned, bytesRead, bytesTotal, action));
						lastBytesScanned = bytesRead;
					});

					// Did we get cancelled when we called that expensive rescan method on a file? If so, just no-op out.
					if (cancellationToken.HasValue && cancellationToken.Value.IsCancellationRequested)
					{
						return new List<ManifestFile>(); // Empty return is signal to cancel out.
					}

					// The comparison ignores leading zeros and letter case, so "00AB" matches
					// "ab".
					if (file.Verification.Data.TrimStart('0').Equals(currentHashString.TrimStart('0'), StringComparison.InvariantCultureIgnoreCase))
					{
						needsDownload = false;
					}
				}

				if (needsDownload)
				{
					output.Add(file);
				}
			}

			return output;
		}
		
		/// <summary>
		/// Deletes only files that the previous manifest listed and the new one does not, and
		/// returns how many it deleted. Files that neither manifest lists are kept. Without a
		/// previous manifest nothing is deleted, but empty folders are still removed.
		/// </summary>
		public async Task<int> RemoveUnknownFilesAsync()
		{
			Log.Information("DownloadJob.removeUnknownFiles()");

			if (string.IsNullOrEmpty(Folder))
				return 0;

			int count = 0;

			// The recursive listing runs on the thread pool so the caller is not blocked during a
			// large scan.
			string[] unknown = await Task.Run(() => Directory.GetFiles(Folder, "*", SearchOption.AllDirectories));

			foreach (string file in unknown)
			{
				// Produces the manifest-relative name by removing the Folder text and any leading
				// or trailing separators.
				String normalized = file.Replace(Folder, "").Trim('/', '\\');
				if (PreviousManifest != null)
				{
					// Needs ManifestWithVersion from a successful TryRefreshManifest.
					bool knows = ManifestWithVersion.ManifestData.ContainsFile(normalized);
					bool usedTo = PreviousManifest.ContainsFile(normalized);

					if (!knows && usedTo)
					{
						// Delete unknown file.
						try
						{
							File.Delete(file);
							count++;
						}
						catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
						{
							// A locked, in-use, read-only or access-denied file is logged and
							// left in place.
							Log.Warning($"[DWN] Could not remove file: '{file}', exception: '{ex.Message}'");
						}
					}

				}
			}

			FileUtilities.DeleteEmptyFolders(Folder);

			return count;
		}
	}
}
