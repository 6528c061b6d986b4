/*
 * Declares a store of string values keyed by context and key, with removal and a full wipe.
 */
namespace Amazon.MCP.Common.Contracts
{
    public interface ISecureStoragePlugin
    {
        string Get(string context, string key);
        void Put(string context, string key, string value);
        bool Remove(string context, string key = null);
        void Wipe();
    }
}
