/*
 * Listens for cancel messages while one operation runs. A message whose product id the owner's
 * test accepts cancels the token source; disposing stops listening.
 */
using System;
using System.Threading;
using Amazon.MCP.Common.Contracts;
using Amazon.MCP.Plugin.Launcher.Messages;
using TinyMessenger;

namespace Amazon.MCP.Plugin.Launcher.Models
{
    public class CancelTaskHandler : IDisposable
    {
        private readonly IMessengerHub _hub;
        private readonly TinyMessageSubscriptionToken _subscription;

        public CancelTaskHandler(IMessengerHub hub)
        {
            _hub = hub;
            _subscription = hub.Subscribe<MessageDownloadCancel>(msg =>
            {
                if (OnTestShouldCancelByProductId?.Invoke(msg.ProductId) == true)
                    TokenSource.Cancel();
            });
        }

        /// <summary>Asked with each cancel message's product id: true cancels this operation.</summary>
        public event Func<string, bool> OnTestShouldCancelByProductId;

        public CancellationTokenSource TokenSource { get; } = new CancellationTokenSource();

        public bool IsCanceled => TokenSource.IsCancellationRequested;

        public void Dispose()
        {
            _hub.Unsubscribe<MessageDownloadCancel>(_subscription);
        }
    }
}
