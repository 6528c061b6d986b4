/*
 * Launcher UI message that pairs a product id with a callback taking a GameInstallInfo. Both
 * fields are readonly and are set once by the constructor.
 */
using System;
using Amazon.MCP.Common.Contracts;
using Amazon.MCP.LauncherApp.Messages;

namespace Amazon.MCP.LauncherApp.Models
{
    public class MsgFetchGameInstallInfoFromIdUIEvent
        : MsgLauncherUIEventBase
    {
        public readonly ProductId ProductId;
        public readonly Action<GameInstallInfo> Callback;

        public MsgFetchGameInstallInfoFromIdUIEvent(object sender, ProductId id, Action<GameInstallInfo> callback) : base(sender)
        {
            ProductId = id;
            Callback = callback;
        }
    }
}
