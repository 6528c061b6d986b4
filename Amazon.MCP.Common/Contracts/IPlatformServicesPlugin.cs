/*
 * Declares a marker interface that has no members of its own.
 */
namespace Amazon.MCP.Common.Contracts
{
    public interface IPlatformServicesPlugin
    {
    }
}
