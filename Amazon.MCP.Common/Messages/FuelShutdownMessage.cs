using TinyMessenger;

namespace Amazon.MCP.Common.Messages
{
    /// <summary>The program is closing with ExitCode; long-running workers stop.</summary>
    public class FuelShutdownMessage : TinyMessageBase
    {
        public FuelShutdownMessage(int exitCode) : base(null)
        {
            ExitCode = exitCode;
        }

        public int ExitCode { get; }
    }
}
