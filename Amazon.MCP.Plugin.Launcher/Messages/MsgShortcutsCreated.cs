/*
 * Message published once shortcuts exist for a product, carrying that product's id as its content.
 */
using Amazon.MCP.Common.Contracts;
using TinyMessenger;

namespace Amazon.MCP.Plugin.Launcher.Messages
{
    public class MsgShortcutsCreated : GenericTinyMessage<ProductId>
    {
        public ProductId ProductId => Content;
        public MsgShortcutsCreated(object sender, ProductId pid) : base(sender, pid)
        {
        }
    }
}
