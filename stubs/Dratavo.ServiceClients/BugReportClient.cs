/*
 * Stand-in for the client of the maker's bug-report service: posts each report as JSON to the
 * stand-in server at StandIn.ServiceEndpoint, which keeps it in its bugreports/ folder.
 */
using System.Net.Http;
using System.Text;
using Dratavo.ServiceClients.Contracts;
using Newtonsoft.Json;
using StandIn;

namespace Dratavo.ServiceClients
{
    public class BugReportClient
    {
        private static readonly HttpClient Http = new HttpClient();

        public void Submit(BugReport report)
        {
            var content = new StringContent(JsonConvert.SerializeObject(report), Encoding.UTF8, "application/json");
            Http.PostAsync(ServiceEndpoint.Url("bugreports"), content).Result.EnsureSuccessStatusCode();
        }
    }
}
