/*
 * Message reporting that installing or updating a product failed. It carries the product id and
 * the result code for that failure, both set once by the constructor.
 */
using Amazon.MCP.Common.Contracts;
using TinyMessenger;

namespace Amazon.MCP.Plugin.Launcher.Messages
{
    public class MessageInstallUpdateProductFailed : TinyMessageBase
    {
        public ProductId Id { get; private set; }

        public EInstallUpdateProductResult Result { get; private set; }

        public MessageInstallUpdateProductFailed(object sender, EInstallUpdateProductResult result, ProductId id) : base(sender)
        {
            Id = id;
            Result = result;
        }
    }
}
