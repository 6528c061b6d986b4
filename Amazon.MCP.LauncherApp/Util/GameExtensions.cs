/*
 * Names a game by all its ids at once, for logs.
 */
using Amazon.MCP.Common.Contracts;

namespace Amazon.MCP.LauncherApp.Util
{
    public static class GameExtensions
    {
        /// <summary>Title, product id, entitlement id and SKU, e.g. "Game One/prod-1/ent-1/sku-1".</summary>
        public static string ToFullId(this Game game)
        {
            return $"{game.Title}/{game.ProductId?.Id}/{game.EntitlementId}/{game.Sku}";
        }
    }
}
