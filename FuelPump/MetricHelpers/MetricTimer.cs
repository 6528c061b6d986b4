/*
 * Measures one span of work for a metric event; disposing it records the elapsed milliseconds
 * under its name.
 */
using System;
using System.Diagnostics;

using FuelPump.Metrics;

namespace FuelPump.MetricHelpers
{
    public class MetricTimer : IDisposable
    {
        private readonly MetricEvent m_event;
        private readonly string m_name;
        private readonly Stopwatch m_watch = Stopwatch.StartNew();

        public MetricTimer(MetricEvent metricEvent, string name)
        {
            m_event = metricEvent;
            m_name = name;
        }

        public void Dispose()
        {
            m_event.SetTimer(m_name, m_watch.Elapsed.TotalMilliseconds);
        }
    }
}
