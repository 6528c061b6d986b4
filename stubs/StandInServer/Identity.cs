/*
 * Stand-in for the identity service: a game's token for the signed-in user's access token, and new
 * tokens for a refresh token. Any non-empty token is accepted.
 */
using System;
using System.Net;
using Newtonsoft.Json.Linq;

namespace StandIn
{
    public partial class Server
    {
        private void AddIdentityRoutes()
        {
            Route("POST", "/identity/gametoken", GameToken);
            Route("POST", "/identity/refresh", RefreshTokens);
        }

        private void GameToken(HttpListenerContext context)
        {
            var authorization = context.Request.Headers["Authorization"] ?? "";
            // The body is ignored: the token names no game, though the service issues it for the
            // requested game.
            JsonBody(context);
            if (!authorization.StartsWith("OAuth ") || authorization.Length == "OAuth ".Length)
                Reply(context, 401, new JObject { ["message"] = "no access token" });
            else
                Reply(context, 200, new JObject { ["token"] = NewToken("game") });
        }

        private void RefreshTokens(HttpListenerContext context)
        {
            if (string.IsNullOrEmpty((string)JsonBody(context)["refresh_token"]))
                Reply(context, 400, new JObject { ["message"] = "no refresh token" });
            else
                Reply(context, 200, new JObject { ["access_token"] = NewToken("access"), ["refresh_token"] = NewToken("refresh") });
        }

        private static string NewToken(string kind) => kind + "-" + Guid.NewGuid().ToString("N");
    }
}
