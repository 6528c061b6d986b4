/*
 * Stand-in for the maker's web-service client base (not served): runs one JSON operation of a
 * service model. It posts JsonData with the custom headers to the stand-in server at
 * coral/<service>/<operation> (StandIn.ServiceEndpoint), not to the endpoint it is given.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using StandIn;

namespace Clients.Amazon.CoralCSharpClientBase
{
    public class OperationResponse
    {
        public enum EResult
        {
            Success,
            Failure
        }

        public EResult Result { get; set; }
        public HttpStatusCode StatusCode { get; set; }
        public string ResponseData { get; set; }
    }

    public abstract class AbstractCoralClient
    {
        private static readonly HttpClient Http = new HttpClient();
        private readonly string _service;

        protected AbstractCoralClient(string endpoint, string serviceModel, string operation)
        {
            _service = serviceModel.Substring(serviceModel.LastIndexOf('.') + 1);
            Operation = operation;
        }

        public Dictionary<string, string> CustomHeaders { get; } = new Dictionary<string, string>();

        public string Operation { get; set; }

        public object JsonData { get; set; }

        /// <summary>The service's answer, or null when it could not be reached.</summary>
        public async Task<OperationResponse> RunOperation(CancellationToken? cancellationToken = null)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, ServiceEndpoint.Url($"coral/{_service}/{Operation}"))
            {
                Content = new StringContent(JsonConvert.SerializeObject(JsonData), Encoding.UTF8, "application/json")
            };
            foreach (var header in CustomHeaders)
                request.Headers.TryAddWithoutValidation(header.Key, header.Value);
            try
            {
                var response = await Http.SendAsync(request, cancellationToken ?? CancellationToken.None);
                return new OperationResponse
                {
                    StatusCode = response.StatusCode,
                    Result = response.IsSuccessStatusCode ? OperationResponse.EResult.Success : OperationResponse.EResult.Failure,
                    ResponseData = await response.Content.ReadAsStringAsync()
                };
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException)
            {
                return null;
            }
        }
    }
}
