/*
 * Sends batches of metric events to the metrics service as JSON, naming the device and software
 * they come from.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

using FuelPump.Services.Config;

using Newtonsoft.Json;

using StandIn;

namespace FuelPump.Metrics
{
    /// <summary>
    /// Builds one JSON body per batch, with the device type, serial number and software version
    /// given at construction plus each event's program, source, time, counters and timers. It POSTs
    /// that body to the "metrics" operation of the configured metrics API. There is no retry here.
    /// A non-success status throws out of TransmitMetricBatch to the caller, which is where
    /// MetricQueue.Flush logs and drops the batch.
    /// </summary>
    public class ServiceMetricTransport : IMetricTransport
    {
        /// <summary>
        /// Static, so every instance shares one client and its connections.
        /// </summary>
        private static readonly HttpClient HTTP = new HttpClient(new ServiceHostsHandler());

        private readonly ConfigHandler m_configHandler;
        private readonly string m_deviceType;
        private readonly string m_deviceSerialNumber;
        private readonly string m_softwareVersion;

        public ServiceMetricTransport(ConfigHandler configHandler, string deviceType, string deviceSerialNumber, string softwareVersion)
        {
            m_configHandler = configHandler;
            m_deviceType = deviceType;
            m_deviceSerialNumber = deviceSerialNumber;
            m_softwareVersion = softwareVersion;
        }

        public async Task TransmitMetricBatch(IEnumerable<MetricEvent> metricEvents)
        {
            // The Select is lazy and runs only when SerializeObject walks the events.
            var batch = new
            {
                deviceType = m_deviceType,
                deviceSerialNumber = m_deviceSerialNumber,
                softwareVersion = m_softwareVersion,
                events = metricEvents.Select(e => new { program = e.Program, source = e.Source, time = e.Time, counters = e.Counters, timers = e.Timers })
            };
            var uri = m_configHandler.GetConfig().metricsApi.GetOperationUri("metrics");
            var response = await HTTP.PostAsync(uri, new StringContent(JsonConvert.SerializeObject(batch), Encoding.UTF8, "application/json"));
            response.EnsureSuccessStatusCode();
        }
    }
}
