/*
 * Declares the pipe transport. Typed messages are written whole or read asynchronously with
 * cancellation, while untyped ones go through a disposable writer created from a header and size.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

using Fuel.Messaging;

using log4net;

namespace FuelPump
{
    public interface IMessageTransportWriter : IDisposable
    {
        void Write(Int32 data);
        void Write(Byte[] data);
        void Write(IntPtr ptr, UInt32 size);
    }
    public interface IMessageTransport : IDisposable
    {
        void WriteMessage(Message message);
        IMessageTransportWriter WriteUntypedMessage(Byte[] header, UInt32 size);
        Task<Message> ReadMessage(CancellationToken cancellationToken);
        bool IsDisposed();
    }
}
