/*
 * FuelPump's settings: the store pages shown in the overlay, how often the purchase flow may be sent
 * back to sign-in, and for each web service its address and how to retry it.
 */
using System;

namespace FuelPump.Services.Config
{
    public class InvalidConfigurationException : Exception
    {
        public InvalidConfigurationException(string message) : base(message) { }
    }

    /// <summary>
    /// One web service. retries is the number of attempts after the first; timeoutSeconds bounds
    /// all attempts together.
    /// </summary>
    public class ApiConfig
    {
        public string endpoint { get; set; }
        public int? retries { get; set; }
        public double? retryDelaySeconds { get; set; }
        public double? timeoutSeconds { get; set; }

        /// <summary>The address of one operation of the service.</summary>
        public Uri GetOperationUri(string operation)
        {
            Uri uri;
            if (!Uri.TryCreate(endpoint + "/" + operation, UriKind.Absolute, out uri))
                throw new InvalidConfigurationException("not a service address: " + endpoint);
            return uri;
        }
    }

    public class PageConfig
    {
        public string url { get; set; }

        public Uri getUri(string query)
        {
            var builder = new UriBuilder(url);
            if (query != null)
                builder.Query = query;
            return builder.Uri;
        }
    }

    public class FuelPumpConfig
    {
        public PageConfig purchasePage { get; set; }
        public PageConfig unlinkedAccountsPage { get; set; }
        public PageConfig expiredCredentialsPage { get; set; }
        public int urlPathBlacklistMaxRedirects { get; set; }

        public ApiConfig entitlementApi { get; set; }
        public ApiConfig orderApi { get; set; }
        public ApiConfig catalogApi { get; set; }
        public ApiConfig metricsApi { get; set; }
    }

    public class ConfigHandler
    {
        private static ApiConfig Api(string endpoint) =>
            new ApiConfig { endpoint = endpoint, retries = 2, retryDelaySeconds = 1, timeoutSeconds = 30 };

        private readonly FuelPumpConfig m_config = new FuelPumpConfig
        {
            purchasePage = new PageConfig { url = "https://store.example/fuel/purchase" },
            unlinkedAccountsPage = new PageConfig { url = "https://store.example/fuel/unlinked-accounts" },
            expiredCredentialsPage = new PageConfig { url = "https://store.example/fuel/expired-credentials" },
            urlPathBlacklistMaxRedirects = 2,
            entitlementApi = Api("https://adg.example/entitlement"),
            orderApi = Api("https://adg.example/order"),
            catalogApi = Api("https://adg.example/catalog"),
            metricsApi = Api("https://metrics.example/fuelpump")
        };

        public FuelPumpConfig GetConfig()
        {
            return m_config;
        }
    }
}
