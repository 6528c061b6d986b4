using Amazon.MCP.Common.Data;

namespace Amazon.MCP.Common.Contracts
{
    public interface ILaunchConfigProvider
    {
        /// <summary>The launch config in the file of that name in the folder, or null when it is missing or unreadable.</summary>
        LaunchConfig GetLaunchConfig(string installDirectory, string fileName);
    }
}
