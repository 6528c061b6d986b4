using Amazon.MCP.Common.Contracts;
using TinyMessenger;

namespace Amazon.MCP.Common.Messages
{
    /// <summary>A library refresh ended with these states.</summary>
    public class GameInstallInstancesRefreshedMessage : GenericTinyMessage<GameInstallInstancesRefreshed>
    {
        public GameInstallInstancesRefreshedMessage(object sender, GameInstallInstancesRefreshed content) : base(sender, content)
        {
        }
    }

    /// <summary>A game's files are in place and its install steps run.</summary>
    public class GameInstallingMessage : GenericTinyMessage<ProductId>
    {
        public GameInstallingMessage(object sender, ProductId productId) : base(sender, productId)
        {
        }

        public ProductId ProductId => Content;
    }
}
