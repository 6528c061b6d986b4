/*
 * Binds the message transport to the read and write handles given at construction, so everyone
 * shares one transport.
 */
using System;

using Ninject.Modules;

namespace FuelPump.Activation
{
    public class TransportModule : NinjectModule
    {
        private String m_readHandle = null;
        private String m_writeHandle = null;

        public TransportModule(String readHandle, String writeHandle)
        {
            m_readHandle = readHandle;
            m_writeHandle = writeHandle;
        }
        public override void Load()
        {
            // The lambda reads the stored handles at first resolution, and singleton scope ensures
            // only one MessageTransport is created from them.
            Bind<IMessageTransport>().ToMethod<MessageTransport>(context => new MessageTransport(m_readHandle, m_writeHandle)).InSingletonScope();
        }
    }
}
