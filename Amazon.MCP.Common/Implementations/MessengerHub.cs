/*
 * Puts TinyMessenger's hub behind the app's IMessengerHub, adding no behavior of its own.
 */
using Amazon.MCP.Common.Contracts;
using TinyMessenger;

namespace Amazon.MCP.Common.Implementations
{
    public class MessengerHub : TinyMessengerHub, IMessengerHub
    {
    }
}
