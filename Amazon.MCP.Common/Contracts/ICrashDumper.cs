using System;

namespace Amazon.MCP.Common.Contracts
{
    /// <summary>Writes the crash report of an exception that another component caught unhandled.</summary>
    public interface ICrashDumper
    {
        void InvokeExternalUnhandledException(object sender, Exception exception);
    }
}
