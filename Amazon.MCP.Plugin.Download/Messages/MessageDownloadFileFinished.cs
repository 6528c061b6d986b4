/*
 * Signals that a file download finished; sender, folder, file and URL pass unchanged to the base
 * message.
 */
using MCP.Common.Contracts.Manifest;

namespace Amazon.MCP.Plugin.Download.Messages
{
    public class MessageDownloadFileFinished : DownloadMessage
    {
        public MessageDownloadFileFinished(object sender, string folder, string file, string url)
            : base(sender, folder, file, url){}
    }
}
