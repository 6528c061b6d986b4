/*
 * Carries the sender, install folder, file path and URL of a download event for a TinyMessenger
 * hub.
 */
using TinyMessenger;

namespace Amazon.MCP.Plugin.Download.Messages
{
	public class DownloadMessage : ITinyMessage
	{
		public object Sender { get; set; }
		public string Folder { get; set; }
		public string File { get; set; }
		public string Url { get; set; }

		public DownloadMessage(object sender, string folder, string file, string url)
		{
			Sender = sender;
			Folder = folder;
			File = file;
			Url = url;
		}
	}
}
