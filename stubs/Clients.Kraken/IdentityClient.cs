/*
 * Stand-in for the identity web-service client (Clients.Kraken): trades the signed-in user's access
 * token for a game's token, and a refresh token for new tokens. It sends to the stand-in server at
 * StandIn.ServiceEndpoint instead of the endpoint it is given.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Amazon.MCP.Common.Contracts;
using Newtonsoft.Json;
using StandIn;

namespace Clients.Kraken
{
    public class TokenResponse
    {
        public string token { get; set; }
    }

    public class RefreshResponse
    {
        public string access_token { get; set; }
        public string refresh_token { get; set; }
    }

    public class IdentityClient
    {
        private static readonly HttpClient Http = new HttpClient();
        private readonly string _clientId;

        public IdentityClient(string endpoint, string clientid)
        {
            _clientId = clientid;
        }

        public async Task<TokenResponse> FetchGameToken(string clientId, ITwitchTokenProvider tokenProvider, IEnumerable<string> scopes)
        {
            var request = Post("identity/gametoken", new { client_id = clientId, scopes });
            request.Headers.TryAddWithoutValidation("Authorization", "OAuth " + tokenProvider.GetAccessToken());
            var response = await Http.SendAsync(request);
            if (response.StatusCode == HttpStatusCode.Unauthorized)
                tokenProvider.HandleAccessTokenFailure();
            return await Read<TokenResponse>(response);
        }

        public async Task<RefreshResponse> Refresh(string refreshToken)
        {
            var response = await Http.SendAsync(Post("identity/refresh", new { client_id = _clientId, refresh_token = refreshToken }));
            return await Read<RefreshResponse>(response);
        }

        private static HttpRequestMessage Post(string path, object body) =>
            new HttpRequestMessage(HttpMethod.Post, ServiceEndpoint.Url(path))
            {
                Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json")
            };

        private static async Task<T> Read<T>(HttpResponseMessage response)
        {
            response.EnsureSuccessStatusCode();
            return JsonConvert.DeserializeObject<T>(await response.Content.ReadAsStringAsync());
        }
    }
}
