/*
 * Writes outgoing messages straight to the shared transport. The dispatcher routes every response
 * and overlay show/hide message here, so this is the path back to the game.
 */
using System.Threading.Tasks;

using Fuel.Messaging;

using log4net;

namespace FuelPump.Handlers
{
    public class TransportMessageHandler
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(TransportMessageHandler));

        private IMessageTransport m_transport = null;

        public TransportMessageHandler(IMessageTransport transport)
        {
            m_transport = transport;
        }

        public Task SendMessage(MessageContext context, Message message)
        {
            m_transport.WriteMessage(message);
            // WriteMessage runs synchronously, so the task returned is already complete.
            return Task.FromResult(false);
        }
    }
}
