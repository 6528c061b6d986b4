using System.Collections.Generic;

namespace Amazon.MCP.Common.Data
{
    /// <summary>How a game is started and set up, as its fuel.json tells.</summary>
    public class LaunchConfig
    {
        public LaunchCommand Main { get; set; }
        public List<PostInstallCommand> PostInstall { get; set; } = new List<PostInstallCommand>();
        public List<string> Flags { get; set; } = new List<string>();
    }

    /// <summary>The fuel.json form that the launcher reads.</summary>
    public class LaunchConfigV2 : LaunchConfig
    {
    }

    public class LaunchCommand
    {
        public string Command { get; set; }
        public string[] Args { get; set; } = new string[0];
        public string ClientId { get; set; }
        public List<string> AuthScopes { get; set; } = new List<string>();
    }

    public class PostInstallCommand
    {
        public string Command { get; set; }
        public string[] Args { get; set; }
        public int[] ValidReturns { get; set; }
    }
}
