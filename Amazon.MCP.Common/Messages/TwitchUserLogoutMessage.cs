using System;
using TinyMessenger;

namespace Amazon.MCP.Common.Messages
{
    /// <summary>The user was signed out.</summary>
    public class TwitchUserLogoutMessage : TinyMessageBase
    {
        public TwitchUserLogoutMessage(object sender) : base(sender)
        {
        }
    }

    /// <summary>A sync of the owned games failed; it is tried again at NextRetry when WillRetry.</summary>
    public class SyncGoodsFailureMessage : TinyMessageBase
    {
        public SyncGoodsFailureMessage(object sender, bool willRetry, DateTime nextRetry) : base(sender)
        {
            WillRetry = willRetry;
            NextRetry = nextRetry;
        }

        public bool WillRetry { get; }
        public DateTime NextRetry { get; }
    }
}
