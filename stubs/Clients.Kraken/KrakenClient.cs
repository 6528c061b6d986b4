/*
 * Stand-in for the profile web-service client (Clients.Kraken): reads the signed-in user's profile
 * with the user's access token. It sends to the stand-in server at StandIn.ServiceEndpoint instead
 * of the endpoint it is given.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Amazon.MCP.Common.Contracts;
using Newtonsoft.Json;
using StandIn;

namespace Clients.Kraken
{
    public class KrakenUser
    {
        public string _id { get; set; }
        public string name { get; set; }
        public string display_name { get; set; }
        public string logo { get; set; }
    }

    public class KrakenClient
    {
        private static readonly HttpClient Http = new HttpClient();

        public KrakenClient(string endpoint, string clientid)
        {
        }

        /// <summary>The profile of the token's user, or null when it cannot be had.</summary>
        public async Task<KrakenUser> GetUserForOauth(ITwitchTokenProvider tokenProvider)
        {
            try
            {
                var request = new HttpRequestMessage(HttpMethod.Get, ServiceEndpoint.Url("kraken/user"));
                request.Headers.TryAddWithoutValidation("Authorization", "OAuth " + tokenProvider.GetAccessToken());
                var response = await Http.SendAsync(request);
                if (!response.IsSuccessStatusCode)
                    return null;
                return JsonConvert.DeserializeObject<KrakenUser>(await response.Content.ReadAsStringAsync());
            }
            catch (HttpRequestException)
            {
                return null;
            }
        }
    }
}
