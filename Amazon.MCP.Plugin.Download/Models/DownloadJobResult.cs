/*
 * Collects per-file download outcomes for one job. It keeps the last result per destination path,
 * a count per result kind and the total bytes, and sends failure metrics through the job's
 * manager. DownloadJob's tallyFile reads the counts to decide when to abort, and UpdateResult
 * turns them into one overall job result.
 */
using System.Collections.Generic;
using System.Text;
using Amazon.MCP.Common.Contracts;
using Amazon.MCP.Common.Resources;
using Amazon.MCP.Common.Utilities;
using Amazon.MCP.Plugin.Download.Models.Enums;

namespace Amazon.MCP.Plugin.Download.Models
{
	public class DownloadJobResult
	{
		/// <summary>
		/// Keyed by destination path, falling back to "&lt;unknown&gt;"; a later result for the
		/// same path replaces the earlier one.
		/// </summary>
		public Dictionary<string, DownloadFileResult> LastResultByFileTgt { get; private set; } = new Dictionary<string, DownloadFileResult>();
		
		public EDownloadJobResult Result { get; set; }
		
		public long BytesDownloaded { get; set; }

		public Dictionary<EDownloadResult, int> DownloadResultCounts { get; private set; } = new Dictionary<EDownloadResult, int>();

		public void AddResult(DownloadJob jobContext, DownloadFile fileResultFile, DownloadFileResult fileResult)
		{
			BytesDownloaded += fileResult.BytesDownloaded;

			LastResultByFileTgt[fileResultFile?.Dest ?? "<unknown>"] = fileResult;
			DownloadResultCounts[fileResult.Result] = DownloadResultCounts.GetValueOrDefault(fileResult.Result) + 1;

			// Success and cancellation send no metrics. A failure that also carries a non-success
			// web status sends a second, web-specific counter.
			if(fileResult.Result != EDownloadResult.Success && fileResult.Result != EDownloadResult.FailureJobCancelled)
			{
				jobContext.JobManager.Metrics.AddCounter(MetricStrings.SOURCE_DownloadFile, fileResult.Result.ToString(), MetricStrings.PIVOT_ProductId, jobContext.ProductId.Id);
				if (fileResult.DownloadWebStatus != System.Net.WebExceptionStatus.Success)
				{
					jobContext.JobManager.Metrics.AddCounter(MetricStrings.SOURCE_DownloadFile, string.Format(MetricStrings.METRIC_WebErrorFormat, fileResult.DownloadWebStatus.ToString()), 
						MetricStrings.PIVOT_ProductId, jobContext.ProductId.Id);
				}
			}
		}

		/// <summary>
		/// True only when at least one not-enough-space result has been recorded.
		/// </summary>
		public bool RanOutOfDiskSpace()
		{
			int count = 0;
			var hasKey = DownloadResultCounts.TryGetValue(EDownloadResult.FailureNotEnoughHardDiskSpace, out count);
			return hasKey && count > 0;
		}

		public void MarkCancelled()
		{
			Result = EDownloadJobResult.Cancelled;
		}

		/// <summary>
		/// Checks outcomes in priority order: cancelled, then disk full, not enough space or write
		/// error (all reported as FreeMoreSpace), then any other failure, and otherwise success.
		/// For example, counts of Success 40 and FailureHashMismatch 1 give Failure.
		/// </summary>
		public void UpdateResult()
		{
			Result = EDownloadJobResult.Success;
			
			if (DownloadResultCounts.GetValueOrDefault(EDownloadResult.FailureJobCancelled) > 0)
			{
				Result = EDownloadJobResult.Cancelled;
				return;
			}
			if (DownloadResultCounts.GetValueOrDefault(EDownloadResult.FailureDiskFull) > 0 || RanOutOfDiskSpace())
			{
				Result = EDownloadJobResult.FreeMoreSpace;
				return;
			}
			if (DownloadResultCounts.GetValueOrDefault(EDownloadResult.FailureDiskWriteError) > 0)
			{
				Result = EDownloadJobResult.FreeMoreSpace;
				return;
			}
			foreach (var kvp in DownloadResultCounts)
			{
				if (kvp.Key != EDownloadResult.Success && kvp.Key != EDownloadResult.FailureJobCancelled && kvp.Value > 0)
				{
					Result = EDownloadJobResult.Failure;
					break;
				}
			}
		}

		public override string ToString()
		{
			return $"Result:'{Result}', BytesDownloaded:'{BytesDownloaded}'";
		}
		
		/// <summary>
		/// Writes one line per result kind, in the dictionary's enumeration order.
		/// </summary>
		public string GetResultsSummary()
		{
			var sb = new StringBuilder();

			foreach (var kvp in DownloadResultCounts)
			{
				sb.Append($"{kvp.Key}:{kvp.Value}{System.Environment.NewLine}");
			}

			return sb.ToString();
		}
	}
}
