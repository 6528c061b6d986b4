/*
 * Declares where persisted data is rooted and a call that clears it.
 */
namespace Amazon.MCP.Common.Contracts
{
    public interface IPersistence
    {
        string DataRoot();
        void ClearData();
    }
}
