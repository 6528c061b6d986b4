/*
 * Gets owned games' manifests and current versions from the software distribution service. A
 * manifest download is told to the hub as it starts, fails and ends; a failed attempt is tried
 * again after manifestRetrySeconds, once per entry, unless a listener cancels. A refused
 * entitlement is not retried: its exception reaches the caller.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Amazon.MCP.Common.Contracts;
using Amazon.MCP.Plugin.Entitlement.Messages;
using Amazon.MCP.Plugin.Entitlement.Models;
using Amazon.MCP.Plugin.Entitlement.Services.Interfaces;
using Serilog;

namespace Amazon.MCP.Plugin.Entitlement
{
    public class EntitlementPlugin : IEntitlementPlugin
    {
        private readonly ISdsService _sds;
        private readonly IMessengerHub _hub;
        private readonly int[] _retrySeconds;

        public EntitlementPlugin(ISdsService sds, IMessengerHub hub, int[] manifestRetrySeconds)
        {
            _sds = sds;
            _hub = hub;
            _retrySeconds = manifestRetrySeconds;
        }

        public async Task<ManifestWithVersion> DownloadManifestAsync(string entitlementId)
        {
            _hub.Publish(new MessageDownloadingManifestStarted(this, entitlementId));
            var cancel = new CancellationTokenSource();
            try
            {
                for (var attempt = 1; ; attempt++)
                {
                    ManifestWithVersion manifest = null;
                    try
                    {
                        manifest = await _sds.GetDownloadManifestAsync(entitlementId, cancel.Token);
                    }
                    catch (Exception ex) when (!(ex is NotEntitledSdsException))
                    {
                        Log.Error(ex, $"[ENT] Manifest download for '{entitlementId}' failed");
                    }
                    if (manifest != null || attempt > _retrySeconds.Length)
                        return manifest;

                    var delayMs = _retrySeconds[attempt - 1] * 1000;
                    _hub.Publish(new MessageDownloadingManifestError(this, entitlementId, attempt, delayMs, cancel));
                    if (cancel.IsCancellationRequested)
                        return null;
                    await Task.Delay(delayMs);
                    if (cancel.IsCancellationRequested)
                        return null;
                }
            }
            finally
            {
                _hub.Publish(new MessageDownloadingManifestFinished(this, entitlementId));
            }
        }

        public Task<string> CurrentVersionForGameAsync(string entitlementId)
        {
            return _sds.GetVersionInfoAsync(entitlementId);
        }
    }
}
