/*
 * Stand-in for the store's sign-in service: store tokens for a bearer token, and the store cookies
 * for a store access token. Any non-empty token is accepted.
 */
using System.Net;
using Newtonsoft.Json.Linq;

namespace StandIn
{
    public partial class Server
    {
        private void AddSignInRoutes()
        {
            Route("POST", "/signin/exchange", ExchangeToken);
            Route("POST", "/signin/cookies", StoreCookies);
        }

        private void ExchangeToken(HttpListenerContext context)
        {
            if (string.IsNullOrEmpty((string)JsonBody(context)["token"]))
                Reply(context, 400, new JObject { ["error"] = "InvalidToken" });
            else
                Reply(context, 200, new JObject { ["access_token"] = NewToken("store-access"), ["refresh_token"] = NewToken("store-refresh") });
        }

        private void StoreCookies(HttpListenerContext context)
        {
            if (string.IsNullOrEmpty((string)JsonBody(context)["access_token"]))
                Reply(context, 401, new JObject { ["error"] = "InvalidToken" });
            else
                Reply(context, 200, new JObject
                {
                    ["cookies"] = new JArray(new JObject { ["name"] = "session-token", ["value"] = NewToken("session"), ["domain"] = "store.example" })
                });
        }
    }
}
