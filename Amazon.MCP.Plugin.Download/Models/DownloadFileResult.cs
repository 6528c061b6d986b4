/*
 * Carries one file download's outcome: a result code, where IsSuccess is true only for Success,
 * plus the web status, a byte count and the owning DownloadFile.
 */
using Amazon.MCP.Common.Contracts;
using Amazon.MCP.Common.Exceptions;
using Amazon.MCP.Plugin.Download.Models.Enums;
using System.Net;

namespace Amazon.MCP.Plugin.Download.Models
{
    public class DownloadFileResult
    {
        public EDownloadResult Result { get; set; }

        public WebExceptionStatus DownloadWebStatus { get; set; } = WebExceptionStatus.Success;

        public long BytesDownloaded { get; set; } = 0;

        public DownloadFile File { get; set; }

        public bool IsSuccess { get { return Result == EDownloadResult.Success; } }

        public DownloadFileResult() { }
    }
}
