using System;

namespace Amazon.MCP.Plugin.Entitlement.Models
{
    /// <summary>The software distribution service says the user does not own the entitlement.</summary>
    public class NotEntitledSdsException : Exception
    {
        public NotEntitledSdsException(string entitlementId) : base($"Not entitled to '{entitlementId}'")
        {
            EntitlementId = entitlementId;
        }

        public string EntitlementId { get; }
    }
}
