/*
 * Reports how many bytes a file needs for download, stored in Bytes.
 */
using MCP.Common.Contracts.Manifest;

namespace Amazon.MCP.Plugin.Download.Messages
{
    public class MessageTotalBytesNeededForDownload : DownloadMessage
    {
        /// <summary>
        /// The base gets an empty URL, so only the byte count identifies the size.
        /// </summary>
        public MessageTotalBytesNeededForDownload(object sender, string folder, string file, long bytes)
            : base(sender, folder, file, "")
        {
            Bytes = bytes;
        }

        public long Bytes { get; set; }
    }
}
