/*
 * Stand-in for the TinyMessenger library (not served): a type-keyed publish/subscribe hub.
 * Publish delivers synchronously on the caller's thread, to the subscribers of the message's type
 * and of its base types, in subscription order; a subscriber's exception is dropped.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TinyMessenger
{
    public interface ITinyMessage
    {
        object Sender { get; }
    }

    public abstract class TinyMessageBase : ITinyMessage
    {
        private readonly WeakReference _sender;

        /// <summary>
        /// A null sender is kept here, where TinyMessenger throws ArgumentNullException.
        /// </summary>
        protected TinyMessageBase(object sender)
        {
            _sender = new WeakReference(sender);
        }

        public object Sender => _sender.Target;
    }

    public class GenericTinyMessage<TContent> : TinyMessageBase
    {
        public GenericTinyMessage(object sender, TContent content) : base(sender)
        {
            Content = content;
        }

        public TContent Content { get; protected set; }
    }

    public sealed class TinyMessageSubscriptionToken
    {
        internal TinyMessageSubscriptionToken(Type messageType)
        {
            MessageType = messageType;
        }

        internal Type MessageType { get; }
    }

    public interface ITinyMessengerHub
    {
        TinyMessageSubscriptionToken Subscribe<TMessage>(Action<TMessage> deliveryAction) where TMessage : class, ITinyMessage;

        void Unsubscribe<TMessage>(TinyMessageSubscriptionToken subscriptionToken) where TMessage : class, ITinyMessage;

        void Publish<TMessage>(TMessage message) where TMessage : class, ITinyMessage;
    }

    public class TinyMessengerHub : ITinyMessengerHub
    {
        private readonly List<KeyValuePair<TinyMessageSubscriptionToken, Action<object>>> _subscriptions =
            new List<KeyValuePair<TinyMessageSubscriptionToken, Action<object>>>();

        public TinyMessageSubscriptionToken Subscribe<TMessage>(Action<TMessage> deliveryAction) where TMessage : class, ITinyMessage
        {
            var token = new TinyMessageSubscriptionToken(typeof(TMessage));
            lock (_subscriptions)
                _subscriptions.Add(new KeyValuePair<TinyMessageSubscriptionToken, Action<object>>(token, m => deliveryAction((TMessage)m)));
            return token;
        }

        /// <summary>
        /// A null token just removes nothing here, where TinyMessenger throws
        /// ArgumentNullException. Likewise Subscribe takes a null action, which then fails at
        /// delivery and is dropped.
        /// </summary>
        public void Unsubscribe<TMessage>(TinyMessageSubscriptionToken subscriptionToken) where TMessage : class, ITinyMessage
        {
            lock (_subscriptions)
                _subscriptions.RemoveAll(s => s.Key == subscriptionToken);
        }

        public void Publish<TMessage>(TMessage message) where TMessage : class, ITinyMessage
        {
            List<Action<object>> receivers;
            lock (_subscriptions)
                receivers = _subscriptions.Where(s => s.Key.MessageType.IsInstanceOfType(message)).Select(s => s.Value).ToList();
            foreach (var receive in receivers)
            {
                // A subscriber that fails does not keep the message from the others, nor fail the publisher.
                try
                {
                    receive(message);
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
