/*
 * Stand-in for the services that take FuelPump's reports: the metrics service and the log upload
 * service. Each report is kept as a file in the data folder (metrics/, logs/ under the log's key).
 */
using System;
using System.IO;
using System.Net;
using Newtonsoft.Json.Linq;

namespace StandIn
{
    public partial class Server
    {
        private void AddFuelPumpReportRoutes()
        {
            Route("POST", "/fuelpump/metrics", context => Keep(context, "metrics", DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fffffff") + ".json"));
            Route("POST", "/DeviceEventProxy/DETLogServlet", context => Keep(context, "logs", Path.GetFileName(context.Request.QueryString["key"])));
        }

        private void Keep(HttpListenerContext context, string folder, string name)
        {
            var path = Path.Combine(DataFolder, folder, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var file = File.Create(path))
                context.Request.InputStream.CopyTo(file);
            Reply(context, 200, new JObject { ["kept"] = path });
        }
    }
}
