using System;

namespace Amazon.MCP.Common.Contracts
{
    /// <summary>Records crashes of the process.</summary>
    public interface ICrashDumper
    {
        /// <summary>Handles an exception that another part caught at its own top level, as if unhandled.</summary>
        void InvokeExternalUnhandledException(object sender, Exception exception);
    }
}
