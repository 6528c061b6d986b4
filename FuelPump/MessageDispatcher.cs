/*
 * Routes each message by the type in its header to the one handler registered for that type. A
 * request handler's reply is built with the request's id and routed in turn, so it reaches the
 * handler registered for the reply's type. Handlers run concurrently; Dispatch only starts one.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using FlatBuffers;

namespace FuelPump
{
    public class MessageDispatcher
    {
        private readonly Dictionary<Fuel.Messaging.Message, Func<MessageContext, Message, Task>> m_handlers =
            new Dictionary<Fuel.Messaging.Message, Func<MessageContext, Message, Task>>();

        public void RegisterHandler<TRequest, TResponse>(Func<MessageContext, TRequest, Task<MessageFactory<TResponse>>> handler)
            where TRequest : Table, new()
            where TResponse : Table
        {
            m_handlers[MessageFactory<TRequest>.MessageType] = async (context, message) =>
            {
                var response = await handler(context, message.GetBody(new TRequest()));
                await context.ProcessMessage(response.CreateMessage(context.RequestId));
            };
        }

        public void RegisterHandler<TMessage>(Func<MessageContext, TMessage, Task> handler) where TMessage : Table, new()
        {
            m_handlers[MessageFactory<TMessage>.MessageType] = (context, message) => handler(context, message.GetBody(new TMessage()));
        }

        /// <summary>For handlers that take the message whole, such as the one that sends it to the game.</summary>
        public void RegisterHandler<TMessage>(Func<MessageContext, Message, Task> handler) where TMessage : Table
        {
            m_handlers[MessageFactory<TMessage>.MessageType] = handler;
        }

        /// <summary>
        /// Starts the handler for the message's type and returns its task, or null when no handler
        /// takes that type.
        /// </summary>
        public Task Dispatch(Message message)
        {
            var header = message.GetHeader();
            Func<MessageContext, Message, Task> handler;
            if (!m_handlers.TryGetValue(header.MessageType, out handler))
                return null;
            return handler(new MessageContext(this, header.RequestId), message);
        }
    }
}
