/*
 * The pipe transport over the two anonymous pipe handles a game passes on the command line: one to
 * read the game's messages from, one to write replies to. Writes are serialized, so replies from
 * handlers that run at the same time never interleave; an untyped message holds the pipe until its
 * writer is disposed.
 */
using System;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace FuelPump
{
    public class MessageTransport : IMessageTransport
    {
        private readonly PipeStream m_read;
        private readonly PipeStream m_write;
        private readonly object m_writeLock = new object();
        private bool m_disposed;

        public MessageTransport(String readHandle, String writeHandle)
        {
            m_read = new AnonymousPipeClientStream(PipeDirection.In, readHandle);
            m_write = new AnonymousPipeClientStream(PipeDirection.Out, writeHandle);
        }

        public void WriteMessage(Message message)
        {
            lock (m_writeLock)
            {
                message.WriteTo(m_write);
                m_write.Flush();
            }
        }

        /// <summary>
        /// Writes the header and the body's length; the caller writes size bytes of body through the
        /// writer and disposes it.
        /// </summary>
        public IMessageTransportWriter WriteUntypedMessage(Byte[] header, UInt32 size)
        {
            Monitor.Enter(m_writeLock);
            Message.WritePart(m_write, header);
            m_write.Write(BitConverter.GetBytes((Int32)size), 0, 4);
            return new Writer(this);
        }

        public Task<Message> ReadMessage(CancellationToken cancellationToken)
        {
            return Message.ReadFrom(m_read, cancellationToken);
        }

        public bool IsDisposed()
        {
            return m_disposed;
        }

        public void Dispose()
        {
            m_disposed = true;
            m_read.Dispose();
            m_write.Dispose();
        }

        private class Writer : IMessageTransportWriter
        {
            private readonly MessageTransport m_transport;

            public Writer(MessageTransport transport)
            {
                m_transport = transport;
            }

            public void Write(Int32 data)
            {
                Write(BitConverter.GetBytes(data));
            }

            public void Write(Byte[] data)
            {
                m_transport.m_write.Write(data, 0, data.Length);
            }

            public void Write(IntPtr ptr, UInt32 size)
            {
                var data = new Byte[size];
                Marshal.Copy(ptr, data, 0, (int)size);
                Write(data);
            }

            public void Dispose()
            {
                m_transport.m_write.Flush();
                Monitor.Exit(m_transport.m_writeLock);
            }
        }
    }
}
