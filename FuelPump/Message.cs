/*
 * One message as it crosses the pipe: a MessageHeader FlatBuffer naming its request and type, and
 * the body, a MessageRoot FlatBuffer for typed messages. On the pipe each part is preceded by its
 * length as a little-endian 32-bit integer. A pipe that ends before a whole message has arrived
 * reads as EndOfStreamException.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

using FlatBuffers;

using Fuel.Messaging;

namespace FuelPump
{
    public class Message
    {
        public Message(Byte[] header, Byte[] body)
        {
            Header = header;
            Body = body;
        }

        public Byte[] Header { get; }
        public Byte[] Body { get; }

        public MessageHeader GetHeader()
        {
            return MessageHeader.GetRootAsMessageHeader(new ByteBuffer(Header));
        }

        /// <summary>
        /// Points table at the body's message; the table's type must match the header's type.
        /// </summary>
        public T GetBody<T>(T table) where T : Table
        {
            return MessageRoot.GetRootAsMessageRoot(new ByteBuffer(Body)).GetMessage(table);
        }

        public void WriteTo(Stream stream)
        {
            WritePart(stream, Header);
            WritePart(stream, Body);
        }

        internal static void WritePart(Stream stream, Byte[] data)
        {
            stream.Write(BitConverter.GetBytes(data.Length), 0, 4);
            stream.Write(data, 0, data.Length);
        }

        public static async Task<Message> ReadFrom(Stream stream, CancellationToken cancellationToken)
        {
            var header = await ReadPart(stream, cancellationToken);
            var body = await ReadPart(stream, cancellationToken);
            return new Message(header, body);
        }

        private static async Task<Byte[]> ReadPart(Stream stream, CancellationToken cancellationToken)
        {
            var length = await ReadExactly(stream, 4, cancellationToken);
            return await ReadExactly(stream, BitConverter.ToInt32(length, 0), cancellationToken);
        }

        private static async Task<Byte[]> ReadExactly(Stream stream, int count, CancellationToken cancellationToken)
        {
            var data = new Byte[count];
            for (var read = 0; read < count; )
            {
                var n = await stream.ReadAsync(data, read, count - read, cancellationToken);
                if (n == 0)
                    throw new EndOfStreamException("the pipe was closed");
                read += n;
            }
            return data;
        }
    }
}
