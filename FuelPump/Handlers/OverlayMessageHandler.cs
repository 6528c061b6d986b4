/*
 * Takes the game's messages about its window and the overlay: a new window size sizes the overlay
 * shown from then on, and a failure to show an overlay ends what waits on that instance.
 */
using System.Threading.Tasks;

using Fuel.Messaging;

using FuelPump.Overlay;

using log4net;

namespace FuelPump.Handlers
{
    public class OverlayMessageHandler
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(OverlayMessageHandler));
        private readonly CefInstanceManager m_manager;

        public OverlayMessageHandler(CefInstanceManager manager)
        {
            m_manager = manager;
        }

        public Task SetWindowSize(MessageContext context, SetWindowSize message)
        {
            m_manager.SetWindowSize(message.Width, message.Height);
            return Task.FromResult(false);
        }

        public Task OverlayFailureEvent(MessageContext context, OverlayFailureEvent message)
        {
            LOG.ErrorFormat("The game could not show overlay {0}", message.InstanceId);
            m_manager.GetInstance(message.InstanceId)?.OverlayFailed();
            return Task.FromResult(false);
        }
    }
}
