/*
 * Sends a group of metric events in one asynchronous operation.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace FuelPump.Metrics
{
    public interface IMetricTransport
    {
        Task TransmitMetricBatch(IEnumerable<MetricEvent> metricEvents);
    }
}
