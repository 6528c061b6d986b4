/*
 * A message of type T that is not built yet: the handler supplies the body and the factory wraps it
 * in a MessageRoot and a MessageHeader once the request id it answers is known. T's name is the
 * name of its Message tag.
 */
using System;

using FlatBuffers;

using Fuel.Messaging;

namespace FuelPump
{
    public class MessageFactory<T> where T : Table
    {
        /// <summary>The tag of T, for example Message.PurchaseResponse for PurchaseResponse.</summary>
        public static readonly Fuel.Messaging.Message MessageType =
            (Fuel.Messaging.Message)Enum.Parse(typeof(Fuel.Messaging.Message), typeof(T).Name);

        private readonly Func<FlatBufferBuilder, Offset<T>> m_build;

        public MessageFactory(Func<FlatBufferBuilder, Offset<T>> build)
        {
            m_build = build;
        }

        public Message CreateMessage(String requestId)
        {
            var headerBuilder = new FlatBufferBuilder(1);
            var header = MessageHeader.CreateMessageHeader(headerBuilder, headerBuilder.CreateString(requestId), 0, MessageType);
            headerBuilder.Finish(header.Value);

            var bodyBuilder = new FlatBufferBuilder(1);
            var body = m_build(bodyBuilder);
            var root = MessageRoot.CreateMessageRoot(bodyBuilder, FuelResponseType.Success, MessageType, body.Value);
            bodyBuilder.Finish(root.Value);

            return new Message(headerBuilder.SizedByteArray(), bodyBuilder.SizedByteArray());
        }
    }
}
