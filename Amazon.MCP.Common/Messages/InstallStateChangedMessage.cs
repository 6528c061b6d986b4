using TinyMessenger;

namespace Amazon.MCP.Common.Messages
{
    /// <summary>A game was installed or removed, so install states are to be read again.</summary>
    public class InstallStateChangedMessage : TinyMessageBase
    {
        public InstallStateChangedMessage() : base(null)
        {
        }
    }

    /// <summary>A game's files were deleted.</summary>
    public class GameDeletedMessage : TinyMessageBase
    {
        public GameDeletedMessage() : base(null)
        {
        }
    }
}
