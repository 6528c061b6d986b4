using TinyMessenger;

namespace Amazon.MCP.Common.Contracts
{
    /// <summary>The app's message hub: publish delivers to each subscriber of the message's type.</summary>
    public interface IMessengerHub : ITinyMessengerHub
    {
    }
}
