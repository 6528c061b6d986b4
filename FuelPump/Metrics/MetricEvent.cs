/*
 * One metric event: counters and timers (in milliseconds) collected under a program and source
 * name while some piece of work runs. It may be added to from several threads.
 */
using System;
using System.Collections.Generic;

using FuelPump.MetricHelpers;

namespace FuelPump.Metrics
{
    public class MetricEvent
    {
        private readonly Dictionary<string, int> m_counters = new Dictionary<string, int>();
        private readonly Dictionary<string, double> m_timers = new Dictionary<string, double>();

        public MetricEvent(string program, string source)
        {
            Program = program;
            Source = source;
            Time = DateTime.UtcNow;
        }

        public string Program { get; }
        public string Source { get; }
        public DateTime Time { get; }

        public IDictionary<string, int> Counters
        {
            get { lock (m_counters) return new Dictionary<string, int>(m_counters); }
        }

        public IDictionary<string, double> Timers
        {
            get { lock (m_timers) return new Dictionary<string, double>(m_timers); }
        }

        public void AddCounter(string name)
        {
            lock (m_counters)
            {
                int count;
                m_counters.TryGetValue(name, out count);
                m_counters[name] = count + 1;
            }
        }

        public void SetCounter(string name, int value)
        {
            lock (m_counters)
                m_counters[name] = value;
        }

        /// <summary>Times from now until the returned timer is disposed.</summary>
        public MetricTimer StartTimer(string name)
        {
            return new MetricTimer(this, name);
        }

        internal void SetTimer(string name, double milliseconds)
        {
            lock (m_timers)
                m_timers[name] = milliseconds;
        }
    }
}
