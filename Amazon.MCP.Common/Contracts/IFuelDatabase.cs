/*
 * Generic store whose entries must derive from PersistantEntry, so each one has an Id and a
 * StoragePrefix.
 */
using System.Collections.Generic;

namespace Amazon.MCP.Common.Contracts
{
    public interface IFuelDatabase<T> where T : PersistantEntry
    {
        void Add(T t);
        T Get(string id);
        List<T> All(int maxResults);
        void Remove(T t);
        void RemoveAll();
    }
}
