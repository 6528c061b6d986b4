/*
 * Records one metric event per call; all code shares the singleton queue.
 */
namespace FuelPump.Metrics
{
    public interface IMetricQueue
    {
        void RecordEvent(MetricEvent metricEvent);
    }
}
