/*
 * Launcher UI message that pairs a product id with a callback taking a Game, and passes the sender
 * on to the base message.
 */
using System;
using Amazon.MCP.Common.Contracts;
using Amazon.MCP.LauncherApp.Messages;

namespace Amazon.MCP.LauncherApp.Models
{
    public class MsgFetchGameFromIdUIEvent
        : MsgLauncherUIEventBase
    {
        public readonly ProductId ProductId;
        public readonly Action<Game> Callback;

        public MsgFetchGameFromIdUIEvent(object sender, ProductId id, Action<Game> callback) : base(sender)
        {
            ProductId = id;
            Callback = callback;
        }
    }
}
