namespace Amazon.MCP.Common.Contracts
{
    /// <summary>Counts and measures what the app does, for the metrics service.</summary>
    public interface IMetricsPlugin
    {
        void AddCounter(string source, string metric, string pivot = null, string pivotValue = null);

        void AddValue(string source, string metric, double value, string pivot = null, string pivotValue = null);

        void FlushQueue();
    }
}
