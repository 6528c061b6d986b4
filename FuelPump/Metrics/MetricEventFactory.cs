/*
 * Hands out metric events for FuelPump's program and source names. Each comes in a scope; disposing
 * the scope records the event in the queue, so every request's counters and timers are sent
 * whichever way it ended.
 */
using System;

namespace FuelPump.Metrics
{
    public class MetricEventFactory
    {
        private readonly IMetricQueue m_queue;
        private readonly string m_program;
        private readonly string m_source;

        public MetricEventFactory(IMetricQueue queue, string program, string source)
        {
            m_queue = queue;
            m_program = program;
            m_source = source;
        }

        public MetricEventScope Create()
        {
            return new MetricEventScope(m_queue, new MetricEvent(m_program, m_source));
        }

        public class MetricEventScope : IDisposable
        {
            private readonly IMetricQueue m_queue;

            internal MetricEventScope(IMetricQueue queue, MetricEvent metricEvent)
            {
                m_queue = queue;
                MetricEvent = metricEvent;
            }

            public MetricEvent MetricEvent { get; }

            public void Dispose()
            {
                m_queue.RecordEvent(MetricEvent);
            }
        }
    }
}
