/*
 * Collects recorded metric events and sends them in batches through the metric transport: every
 * minute, and whatever is left when the program ends. A batch that fails to send is logged and
 * dropped.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using log4net;

namespace FuelPump.Metrics
{
    public class MetricQueue : IMetricQueue
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(MetricQueue));
        private static readonly TimeSpan SEND_INTERVAL = TimeSpan.FromMinutes(1);

        private readonly IMetricTransport m_transport;
        private readonly ConcurrentQueue<MetricEvent> m_events = new ConcurrentQueue<MetricEvent>();
        private readonly Timer m_timer;

        public MetricQueue(IMetricTransport transport)
        {
            m_transport = transport;
            m_timer = new Timer(_ => Flush(), null, SEND_INTERVAL, SEND_INTERVAL);
        }

        public void RecordEvent(MetricEvent metricEvent)
        {
            m_events.Enqueue(metricEvent);
        }

        /// <summary>Sends every event recorded so far.</summary>
        public async Task Flush()
        {
            var batch = new List<MetricEvent>();
            MetricEvent metricEvent;
            while (m_events.TryDequeue(out metricEvent))
                batch.Add(metricEvent);
            if (batch.Count == 0)
                return;

            try
            {
                await m_transport.TransmitMetricBatch(batch);
            }
            catch (Exception e)
            {
                LOG.Error($"Failed to send {batch.Count} metric events", e);
            }
        }
    }
}
