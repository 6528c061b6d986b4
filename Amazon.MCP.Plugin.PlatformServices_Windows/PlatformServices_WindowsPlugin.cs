/*
 * Declares the Windows platform-services plugin, which holds a fixed storage-context name and has
 * an empty constructor.
 */
using Serilog;
using Amazon.MCP.Common;
using Amazon.MCP.Common.Contracts;
using Amazon.MCP.Plugin.PlatformServices_Windows.Models;

namespace Amazon.MCP.Plugin.PlatformServices_Windows
{
    public class PlatformServices_WindowsPlugin : IPlatformServicesPlugin
    {
        readonly string _storageContext = "MCP.Plugin.PlatformServices";

        public PlatformServices_WindowsPlugin()
        {
        }
    }
}
