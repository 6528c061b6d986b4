/*
 * Client of the store's entitlement service.
 */
using System.Threading;
using System.Threading.Tasks;

using FuelPump.Metrics;
using FuelPump.Providers.Credentials;
using FuelPump.Services.ADG.Common;
using FuelPump.Services.ADG.Entitlement.Model;
using FuelPump.Services.Config;

namespace FuelPump.Services.ADG.Entitlement
{
    /// <summary>
    /// Runs syncGoods through the base Call against the configured entitlement API, with no
    /// cancellation, and returns the deserialized SyncGoodsResponse. If no credentials are stored
    /// for the identity, CredentialsNotFoundException is thrown before sending.
    /// </summary>
    public class EntitlementServiceClient : AdgServiceClient
    {
        public EntitlementServiceClient(AbstractCredentialsProvider credentialsProvider, ConfigHandler configHandler)
            : base(credentialsProvider, configHandler) { }

        public Task<SyncGoodsResponse> SyncGoods(MetricEventFactory.MetricEventScope metrics, SyncGoodsRequest request, BearerCredentials identifyingCredentials)
        {
            // The response's nextSync is not kept here, so the caller must store it and pass it as
            // startSync next time.
            return Call<SyncGoodsResponse>(metrics, configHandler.GetConfig().entitlementApi, "syncGoods", request, identifyingCredentials, CancellationToken.None);
        }
    }
}
