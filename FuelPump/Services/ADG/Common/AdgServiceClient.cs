/*
 * Base of the store's web-service clients. An operation is a JSON POST to the service's address from
 * the configuration, signed with the store access token kept for the caller's bearer identity; no
 * stored token means CredentialsNotFoundException before anything is sent. Failed attempts are
 * retried as the service's ApiConfig says, and each operation is timed in the caller's metric event.
 */
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using FuelPump.Helpers;
using FuelPump.Metrics;
using FuelPump.Providers.Credentials;
using FuelPump.Services.Config;

using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

using StandIn;

namespace FuelPump.Services.ADG.Common
{
    public abstract class AdgServiceClient
    {
        private static readonly HttpClient HTTP = new HttpClient(new ServiceHostsHandler());
        private static readonly JsonSerializerSettings JSON = new JsonSerializerSettings
        {
            Converters = { new StringEnumConverter() },
            NullValueHandling = NullValueHandling.Ignore
        };

        private readonly AbstractCredentialsProvider m_credentialsProvider;
        protected readonly ConfigHandler configHandler;

        protected AdgServiceClient(AbstractCredentialsProvider credentialsProvider, ConfigHandler configHandler)
        {
            m_credentialsProvider = credentialsProvider;
            this.configHandler = configHandler;
        }

        protected async Task<TResponse> Call<TResponse>(MetricEventFactory.MetricEventScope metrics, ApiConfig api, string operation,
            object request, BearerCredentials identifyingCredentials, CancellationToken cancellationToken)
        {
            var accessToken = m_credentialsProvider.GetCredentials(identifyingCredentials).AmazonCredentials.AccessToken;
            var uri = api.GetOperationUri(operation);
            var body = JsonConvert.SerializeObject(request, JSON);

            using (metrics.MetricEvent.StartTimer(operation))
            {
                return await RetryHelper.Retry(async () =>
                {
                    var message = new HttpRequestMessage(HttpMethod.Post, uri)
                    {
                        Content = new StringContent(body, Encoding.UTF8, "application/json")
                    };
                    message.Headers.Add("x-amz-access-token", accessToken);
                    var response = await HTTP.SendAsync(message, cancellationToken);
                    response.EnsureSuccessStatusCode();
                    return JsonConvert.DeserializeObject<TResponse>(await response.Content.ReadAsStringAsync(), JSON);
                }, api);
            }
        }
    }
}
