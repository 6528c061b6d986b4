/*
 * Lets an object be connected to a messenger hub through one call.
 */
using Amazon.MCP.Common.Contracts;

namespace Amazon.MCP.LauncherApp.Models
{
    public interface IMessageHubListener
    {
        void AttachToHub(IMessengerHub hub);
    }
}
