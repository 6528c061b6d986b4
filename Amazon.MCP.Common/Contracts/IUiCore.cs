using System;

namespace Amazon.MCP.Common.Contracts
{
    /// <summary>The UI thread of a helper program: work handed to it runs there.</summary>
    public interface IUiCore
    {
        void Invoke(Action action);
    }
}
