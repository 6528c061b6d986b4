/*
 * Stand-in for the profile service: the signed-in user's profile for any access token that is
 * not refused.
 */
using System.Net;
using Newtonsoft.Json.Linq;

namespace StandIn
{
    public partial class Server
    {
        private void AddKrakenRoutes()
        {
            Route("GET", "/kraken/user", UserProfile);
        }

        private void UserProfile(HttpListenerContext context)
        {
            var authorization = context.Request.Headers["Authorization"] ?? "";
            var token = authorization.StartsWith("OAuth ") ? authorization.Substring("OAuth ".Length) : "";
            // Any accepted token gets this same fixed profile, not that of the token's own user.
            if (token.Length == 0 || RefusedTokens.Contains(token))
                Reply(context, 401, new JObject { ["message"] = "Unauthorized" });
            else
                Reply(context, 200, new JObject
                {
                    ["_id"] = "1000001",
                    ["name"] = "standin_player",
                    ["display_name"] = "Stand-in Player",
                    ["logo"] = ServiceEndpoint.Url("icons/player.png").ToString()
                });
        }
    }
}
