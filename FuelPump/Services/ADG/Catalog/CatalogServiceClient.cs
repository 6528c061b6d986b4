/*
 * Client of the store's catalog service.
 */
using System.Threading;
using System.Threading.Tasks;

using FuelPump.Metrics;
using FuelPump.Providers.Credentials;
using FuelPump.Services.ADG.Catalog.Model;
using FuelPump.Services.ADG.Common;
using FuelPump.Services.Config;

namespace FuelPump.Services.ADG.Catalog
{
    /// <summary>
    /// Runs getProductData through the base Call against the configured catalog API, with no
    /// cancellation. It returns the deserialized ProductDataResponse. If no credentials are stored
    /// for the identity, CredentialsNotFoundException is thrown before anything is sent.
    /// </summary>
    public class CatalogServiceClient : AdgServiceClient
    {
        public CatalogServiceClient(AbstractCredentialsProvider credentialsProvider, ConfigHandler configHandler)
            : base(credentialsProvider, configHandler) { }

        public Task<ProductDataResponse> GetProductData(MetricEventFactory.MetricEventScope metrics, ProductDataRequest request, BearerCredentials identifyingCredentials)
        {
            return Call<ProductDataResponse>(metrics, configHandler.GetConfig().catalogApi, "getProductData", request, identifyingCredentials, CancellationToken.None);
        }
    }
}
