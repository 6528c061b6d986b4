using Amazon.MCP.Common.Contracts;
using Equ;

namespace Amazon.MCP.Common.Messages
{
    /// <summary>A game's install and running state; equal when every field is.</summary>
    public class GameStateInfo : MemberwiseEquatable<GameStateInfo>
    {
        public Game GameRef { get; set; }
        public EGameInstallState InstallState { get; set; }
        public EGameRunningState RunningState { get; set; }
        public bool IsDeveloperMode { get; set; }
    }
}
