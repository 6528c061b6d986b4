/*
 * Message announcing that a product is ready to start; the product id travels as the message
 * content and is exposed as ProductId.
 */
using Amazon.MCP.Common.Contracts;
using TinyMessenger;

namespace Amazon.MCP.Plugin.Launcher.Messages
{
    public class MessageLaunchGameReady : GenericTinyMessage<ProductId>
    {
        public ProductId ProductId => Content;

        public MessageLaunchGameReady(object sender, ProductId productId) : base(sender, productId)
        {
        }
    }
}
