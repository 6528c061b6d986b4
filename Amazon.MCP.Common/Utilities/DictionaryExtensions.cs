using System.Collections.Generic;

namespace Amazon.MCP.Common.Utilities
{
    public static class DictionaryExtensions
    {
        /// <summary>The key's value, or default when the key is absent (net48 has no such method).</summary>
        public static TValue GetValueOrDefault<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key)
        {
            return dictionary.TryGetValue(key, out var value) ? value : default(TValue);
        }
    }
}
