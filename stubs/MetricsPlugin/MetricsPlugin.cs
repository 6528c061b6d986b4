/*
 * Stand-in for the client of the maker's metrics service, which is not rebuilt: it queues the
 * counters and values and, on flush, writes them to the log instead of sending them.
 */
using System;
using System.Collections.Generic;
using Amazon.MCP.Common.Contracts;
using Serilog;

namespace Amazon.MCP.Plugin.Metrics
{
    public class MetricsPlugin : IMetricsPlugin
    {
        private readonly string _appId;
        private readonly List<string> _queue = new List<string>();

        public MetricsPlugin(string appId, DateTime startTime)
        {
            _appId = appId;
        }

        public void AddCounter(string source, string metric, string pivot = null, string pivotValue = null)
        {
            Add($"{source}/{metric} +1 {pivot} {pivotValue}");
        }

        public void AddValue(string source, string metric, double value, string pivot = null, string pivotValue = null)
        {
            Add($"{source}/{metric} = {value} {pivot} {pivotValue}");
        }

        private void Add(string line)
        {
            lock (_queue)
                _queue.Add(line);
        }

        public void FlushQueue()
        {
            lock (_queue)
            {
                foreach (var line in _queue)
                    Log.Information($"[MET] {_appId} {line}");
                _queue.Clear();
            }
        }
    }
}
