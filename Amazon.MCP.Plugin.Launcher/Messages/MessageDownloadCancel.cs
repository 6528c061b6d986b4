/*
 * Message asking the running install, update or launch to stop. With no product id it stops
 * whichever runs.
 */
using TinyMessenger;

namespace Amazon.MCP.Plugin.Launcher.Messages
{
    public class MessageDownloadCancel : TinyMessageBase
    {
        public string ProductId { get; private set; }

        public MessageDownloadCancel(object sender, string productId = null) : base(sender)
        {
            ProductId = productId;
        }
    }
}
