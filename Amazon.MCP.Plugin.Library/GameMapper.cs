/*
 * Turns an entitlement record into a Game, copying its product title, ids, sku, icon URL and
 * developer flag.
 */
using Amazon.MCP.Common.Contracts;

namespace Amazon.MCP.Plugin.Library
{
    public class GameMapper
    {
        public Game Convert(GameProductInfo gpi)
        {
            return new Game(gpi.ProductTitle, gpi.ProductId, gpi.ProductSku, gpi.Id, gpi.ProductDetails.ProductIconUrl, gpi.IsDeveloper);
        }

    }
}
