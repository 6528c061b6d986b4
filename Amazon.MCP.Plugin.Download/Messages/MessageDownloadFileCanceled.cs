/*
 * Signals that a file download was canceled; sender, folder, file and URL pass unchanged to the
 * base message.
 */
using MCP.Common.Contracts.Manifest;

namespace Amazon.MCP.Plugin.Download.Messages
{
	public class MessageDownloadFileCanceled : DownloadMessage
    {
        public MessageDownloadFileCanceled(object sender, string folder, string file, string url)
            : base(sender, folder, file, url) { }
    }
}
