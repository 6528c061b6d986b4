/*
 * Passes the game's input events on to the overlay instance they are addressed to; closing the
 * overlay ends what waits on it, such as a purchase. Events for an instance that is gone are
 * dropped. None of them is answered.
 */
using System.Threading.Tasks;

using Fuel.Messaging;

using FuelPump.Overlay;

using log4net;

namespace FuelPump.Handlers
{
    public class InputHandler
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(InputHandler));
        private static readonly Task DONE = Task.FromResult(false);
        private readonly CefInstanceManager m_manager;

        public InputHandler(CefInstanceManager manager)
        {
            m_manager = manager;
        }

        public Task KeyboardEvent(MessageContext context, KeyboardEvent message)
        {
            Instance(message.InstanceId)?.SendKeyEvent((int)message.Type, message.KeyCode, message.CtrlDown);
            return DONE;
        }

        public Task MouseEvent(MessageContext context, MouseEvent message)
        {
            Instance(message.InstanceId)?.SendMouseEvent(message.X, message.Y, (int)message.Button, message.MouseUp, message.ClickCount);
            return DONE;
        }

        public Task MouseMoveEvent(MessageContext context, MouseMoveEvent message)
        {
            Instance(message.InstanceId)?.SendMouseMoveEvent(message.X, message.Y, message.LeftMouseDown);
            return DONE;
        }

        public Task MouseWheelEvent(MessageContext context, MouseWheelEvent message)
        {
            Instance(message.InstanceId)?.SendMouseWheelEvent(message.X, message.Y, message.DeltaX, message.DeltaY);
            return DONE;
        }

        public Task CloseOverlayEvent(MessageContext context, CloseOverlayEvent message)
        {
            Instance(message.InstanceId)?.Close();
            return DONE;
        }

        private CefInstance Instance(int instanceId)
        {
            var instance = m_manager.GetInstance(instanceId);
            if (instance == null)
                LOG.DebugFormat("Input for overlay {0}, which is gone", instanceId);
            return instance;
        }
    }
}
