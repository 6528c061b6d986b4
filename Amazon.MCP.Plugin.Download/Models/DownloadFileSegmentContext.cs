/*
 * Describes one byte range of a DownloadFile by index, start offset and length; DownloadProgress
 * counts the bytes written into it during the current attempt.
 */
using Amazon.MCP.Common.Contracts;
using System.IO;

namespace Amazon.MCP.Plugin.Download.Models
{
    public class DownloadFileSegmentContext
    {
        public int Idx { get; set; }
        public long Offset { get; set; }
        public long Size { get; set; }

        public long DownloadProgress { get; set; } = 0;
        public DownloadFile File { get; set; }

        public DownloadFileSegmentContext() { }
    }
}
