/*
 * Signals that a file download started; sender, folder, file and URL pass unchanged to the base.
 */
using MCP.Common.Contracts.Manifest;

namespace Amazon.MCP.Plugin.Download.Messages
{
	public class MessageDownloadFileStarted : DownloadMessage
	{
		public MessageDownloadFileStarted(object sender, string folder, string file, string url)
			: base(sender, folder, file, url){}
	}
}
