/*
 * Message reporting that launching a product failed. It pairs the product id with the launch
 * result code, both fixed by the constructor.
 */
using Amazon.MCP.Common.Contracts;
using TinyMessenger;

namespace Amazon.MCP.Plugin.Launcher.Messages
{
    public class MessageLaunchProductFailed : TinyMessageBase
    {
        public ProductId Id { get; private set; }

        public ELaunchProductResult Result { get; private set; }

        public MessageLaunchProductFailed(object sender, ELaunchProductResult result, ProductId id) : base(sender)
        {
            Id = id;
            Result = result;
        }
    }
}
