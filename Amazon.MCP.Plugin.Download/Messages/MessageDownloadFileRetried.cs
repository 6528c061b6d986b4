/*
 * Signals that a file download was retried; sender, folder, file and URL pass unchanged to the
 * base message.
 */
using MCP.Common.Contracts.Manifest;

namespace Amazon.MCP.Plugin.Download.Messages
{
    public class MessageDownloadFileRetried : DownloadMessage
    {
        public MessageDownloadFileRetried(object sender, string folder, string file, string url)
            : base(sender, folder, file, url){}
    }
}
