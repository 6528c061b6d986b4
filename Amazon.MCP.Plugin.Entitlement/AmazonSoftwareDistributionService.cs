/*
 * Requests a game's download manifest and version details from a remote distribution service
 * through the inherited client. Each public method writes the access token into a request header,
 * sets the operation name and a JSON body holding the entitlement id, runs the request, then
 * clears the headers. These values are stored on the instance between setup and RunOperation, so
 * each call holds the instance's lock until its headers are cleared, and concurrent calls wait for
 * it rather than overwrite one another's settings. A bad-request reply that names NotFoundException
 * is raised as NotEntitledSdsException, and other failures give null.
 */
using Amazon.MCP.Common.Contracts;
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Clients.Amazon.CoralCSharpClientBase;
using Amazon.MCP.Plugin.Entitlement.Models;
using Amazon.MCP.Plugin.Entitlement.Services.Interfaces;
using Newtonsoft.Json;

namespace Amazon.MCP.Plugin.Entitlement.Services
{
    public class AmazonSoftwareDistributionService : AbstractCoralClient, ISdsService
    {
        /// <summary>
        /// Supplies the access token that is read at the start of each request; subclasses also
        /// call it to refresh the token.
        /// </summary>
        protected readonly ITwitchTokenProvider _twitchTokenProvider;

        /// <summary>
        /// Held from a call's setup until its headers are cleared, so that concurrent calls run
        /// their requests one at a time.
        /// </summary>
        private readonly SemaphoreSlim _requestLock = new SemaphoreSlim(1, 1);

        /// <summary>
        /// The base receives the service endpoint, the service's model name and a default
        /// operation; each method replaces the operation before it runs.
        /// </summary>
        public AmazonSoftwareDistributionService(ITwitchTokenProvider twitchTokenProvider)
            :base("https://sds.distribution.example", "com.amazonaws.gearbox.softwaredistribution.service.model.SoftwareDistributionService", "GetDownloadManifest")
        {
            _twitchTokenProvider = twitchTokenProvider;
        }

        /// <summary>
        /// Performs the SOAP GetDownloadManifestAsync operation.
        /// </summary>
        /// <param name="entitlementId">The entitlement id of the specified entitlement.</param>
        /// <param name="cancellationToken">Allows the request to be cancelled.</param>
        /// <returns>A System.Threading.Tasks.Task`1 representing the asynchronous operation, when this method is awaited, 
        /// upon successful completion of the operation returns the value of the ManifestWithVersion type and a null value otherwise.</returns>
        public virtual async Task<ManifestWithVersion> GetDownloadManifestAsync(string entitlementId, CancellationToken? cancellationToken = null)
        {
            await _requestLock.WaitAsync();
            try
            {
                // The token is read anew on every call, so a call made after a refresh sends the new
                // token.
                CustomHeaders["x-auth-twitch"] = _twitchTokenProvider.GetAccessToken();

                Operation = "GetDownloadManifest";
                JsonData = new { entitlementId };

                // A token that is already cancelled returns null before any request is sent, and the
                // header set above stays in place.
                if (cancellationToken.HasValue && cancellationToken.Value.IsCancellationRequested) { return null; }

                var operationResponse = await RunOperation(cancellationToken);
                // A bad-request reply whose body names NotFoundException means the user does not own
                // the entitlement. It is thrown before the success check, so the caller gets an
                // exception rather than null.
                if (operationResponse != null)
                {
                    // HACK: There's a bug where the service isn't return 404s over soap like we defined, so we're having to deal with HTTP 400s, parsing the responsedata
                    if (operationResponse.StatusCode == HttpStatusCode.BadRequest &&
                        operationResponse.ResponseData.Contains("NotFoundException"))
                    {
                        throw new NotEntitledSdsException(entitlementId);
                    }
                }

                ManifestWithVersion result = null;
                if (operationResponse != null && operationResponse.Result == OperationResponse.EResult.Success)
                {
                    // The success body is parsed as dynamic JSON, and its manifest, versionId and
                    // versionName fields are then read by name.
                    dynamic sdsResult = JsonConvert.DeserializeObject(operationResponse.ResponseData);
                    if (sdsResult != null)
                    {
                        result = new ManifestWithVersion();
                        // Any exception while converting the manifest XML or reading the version
                        // fields discards the whole result, so the caller gets null rather than a
                        // half-filled object.
                        try
                        {
                            string xml = sdsResult.manifest;
                            var converter = new global::MCP.Common.Contracts.Manifest.ManifestConverter();
                            result.ManifestData = converter.FromXml(xml);
                            result.VersionId = sdsResult.versionId;
                            result.VersionName = sdsResult.versionName;
                        }
                        catch
                        {
                            result = null;
                        }
                    }
                }

                CustomHeaders.Clear(); // clear customer headers, like the Twitch auth token

                return result;
            }
            finally
            {
                _requestLock.Release();
            }
        }

        /// <summary>
        /// Performs the SOAP GetVersionInfoAsync operation.
        /// </summary>
        /// <param name="entitlementId">The entitlement id of the specified entitlement.</param>
        /// <param name="cancellationToken">Allows the request to be cancelled.</param>
        /// <returns>A System.Threading.Tasks.Task`1 representing the asynchronous operation, when this method is awaited, 
        /// upon successful completion of the operation returns the value of the string type and a null value otherwise.</returns>
        public virtual async Task<string> GetVersionInfoAsync(string entitlementId, CancellationToken? cancellationToken = null)
        {
            await _requestLock.WaitAsync();
            try
            {
                string strResult = null;
                CustomHeaders["x-auth-twitch"] = _twitchTokenProvider.GetAccessToken();

                Operation = "GetVersionInfo";
                JsonData = new { entitlementId };

                OperationResponse operationResponse = await RunOperation(cancellationToken);
                if (operationResponse != null)
                {
                    // HACK: There's a bug where the service isn't return 404s over soap like we defined, so we're having to deal with HTTP 400s, parsing the responsedata
                    if (operationResponse.StatusCode == HttpStatusCode.BadRequest &&
                        operationResponse.ResponseData.Contains("NotFoundException"))
                    {
                        throw new NotEntitledSdsException(entitlementId);
                    }

                    // As in the manifest call, only a success body is parsed, and only versionId is
                    // returned.
                    if (operationResponse.Result == OperationResponse.EResult.Success)
                    {
                        dynamic sdsResult = JsonConvert.DeserializeObject(operationResponse.ResponseData);
                        strResult = sdsResult.versionId;
                    }
                }

                CustomHeaders.Clear(); // clear customer headers, like the Twitch auth token

                return strResult;
            }
            finally
            {
                _requestLock.Release();
            }
        }
    }
}
