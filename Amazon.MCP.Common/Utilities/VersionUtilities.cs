using System.Reflection;

namespace Amazon.MCP.Common.Utilities
{
    public static class VersionUtilities
    {
        /// <summary>The running program's version.</summary>
        public static string GetAppVersion()
        {
            return (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetName().Version.ToString();
        }
    }
}
