/*
 * Stand-in for a game's side of the FuelPump pipes: writes framed requests (a MessageHeader and a
 * MessageRoot) and reads FuelPump's messages back.
 */
using System;
using System.IO;
using System.Threading;
using FlatBuffers;
using Fuel.Messaging;

namespace GameStandIn
{
    public class Game
    {
        private readonly Stream _toPump;
        private readonly Stream _fromPump;
        private int _lastRequest;

        public Game(Stream toPump, Stream fromPump)
        {
            _toPump = toPump;
            _fromPump = fromPump;
        }

        /// <summary>Sends a message whose body build returns; the answer is its request id.</summary>
        public string Send(Message type, Func<FlatBufferBuilder, int> build)
        {
            var requestId = Interlocked.Increment(ref _lastRequest).ToString();
            var header = new FlatBufferBuilder(1);
            header.Finish(MessageHeader.CreateMessageHeader(header, header.CreateString(requestId), 0, type).Value);
            var body = new FlatBufferBuilder(1);
            var message = build(body);
            body.Finish(MessageRoot.CreateMessageRoot(body, FuelResponseType.Success, type, message).Value);
            new FuelPump.Message(header.SizedByteArray(), body.SizedByteArray()).WriteTo(_toPump);
            _toPump.Flush();
            return requestId;
        }

        /// <summary>The next message from FuelPump; EndOfStreamException once it has closed its pipe.</summary>
        public FuelPump.Message Read()
        {
            return FuelPump.Message.ReadFrom(_fromPump, CancellationToken.None).Result;
        }

        /// <summary>Reads until a message of type arrives, handing every message read to seen.</summary>
        public FuelPump.Message ReadUntil(Message type, Action<FuelPump.Message> seen = null)
        {
            while (true)
            {
                var message = Read();
                seen?.Invoke(message);
                if (message.GetHeader().MessageType == type)
                    return message;
            }
        }

        /// <summary>The credentials a request carries: one Twitch credential.</summary>
        public static Offset<CredentialsCache> Credentials(FlatBufferBuilder builder, string identifier, string token)
        {
            var credential = Credential.CreateCredential(builder, builder.CreateString(FuelPump.Providers.Credentials.TwitchCredentials.TYPE),
                builder.CreateString(identifier), builder.CreateString(token));
            return CredentialsCache.CreateCredentialsCache(builder, CredentialsCache.CreateCredentialsVector(builder, new[] { credential }));
        }
    }
}
