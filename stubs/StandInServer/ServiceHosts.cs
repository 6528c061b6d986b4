/*
 * Stand-in for the maker's hosts on the client side: an HttpClient handler that sends each request
 * to the stand-in server (ServiceEndpoint) instead of the host it names, keeping path and query.
 */
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace StandIn
{
    public class ServiceHostsHandler : DelegatingHandler
    {
        public ServiceHostsHandler() : base(new HttpClientHandler()) { }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            request.RequestUri = ServiceEndpoint.Url(request.RequestUri.PathAndQuery);
            return base.SendAsync(request, cancellationToken);
        }
    }
}
