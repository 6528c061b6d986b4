/*
 * Signals that a file download expired; sender, folder, file and URL pass unchanged to the base
 * message.
 */
using MCP.Common.Contracts.Manifest;

namespace Amazon.MCP.Plugin.Download.Messages
{
    public class MessageDownloadFileExpired : DownloadMessage
    {
		public MessageDownloadFileExpired(object sender, string folder, string file, string url)
            : base(sender, folder, file, url){}
    }
}
