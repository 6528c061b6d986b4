/*
 * What a handler knows about the message it serves: the request id, and a way to pass on the
 * messages it makes (its reply, or overlay messages for the game) to the handlers of their types.
 */
using System;
using System.Threading.Tasks;

namespace FuelPump
{
    public class MessageContext
    {
        private readonly MessageDispatcher m_dispatcher;

        public MessageContext(MessageDispatcher dispatcher, String requestId)
        {
            m_dispatcher = dispatcher;
            RequestId = requestId;
        }

        public String RequestId { get; }

        public Task ProcessMessage(Message message)
        {
            return m_dispatcher.Dispatch(message) ?? Task.FromResult(false);
        }
    }
}
