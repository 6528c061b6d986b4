namespace Amazon.MCP.Common.Contracts
{
    /// <summary>
    /// An entry of a store: found by its Id, kept in the index folder named by StoragePrefix.
    /// </summary>
    public abstract class PersistantEntry
    {
        public string Id { get; set; }

        public abstract string StoragePrefix { get; }
    }
}
