using System.Threading;
using TinyMessenger;

namespace Amazon.MCP.Plugin.Entitlement.Messages
{
    /// <summary>A manifest download for the entitlement began.</summary>
    public class MessageDownloadingManifestStarted : TinyMessageBase
    {
        public MessageDownloadingManifestStarted(object sender, string entitlementId) : base(sender)
        {
            EntitlementId = entitlementId;
        }

        public string EntitlementId { get; }
    }

    /// <summary>
    /// A manifest download attempt failed; the next one starts after DelayForMS unless Token is
    /// cancelled.
    /// </summary>
    public class MessageDownloadingManifestError : TinyMessageBase
    {
        public MessageDownloadingManifestError(object sender, string entitlementId, int attemptCount, int delayForMS, CancellationTokenSource token) : base(sender)
        {
            EntitlementId = entitlementId;
            AttemptCount = attemptCount;
            DelayForMS = delayForMS;
            Token = token;
        }

        public string EntitlementId { get; }
        public int AttemptCount { get; }
        public int DelayForMS { get; }
        public CancellationTokenSource Token { get; }
    }

    /// <summary>The manifest download ended, with a manifest or without.</summary>
    public class MessageDownloadingManifestFinished : TinyMessageBase
    {
        public MessageDownloadingManifestFinished(object sender, string entitlementId) : base(sender)
        {
            EntitlementId = entitlementId;
        }

        public string EntitlementId { get; }
    }
}
