/*
 * Stand-in for a game's side of the FuelPump pipes: starts FuelPump.exe the way a game does, with
 * the handles of two pipes, writes framed requests (a MessageHeader and a MessageRoot) and reads
 * FuelPump's messages back. Mono does not let a child inherit pipe handles, so the two pipes are
 * the child's standard input and output, whose handle strings are "0" and "1".
 */
using System;
using System.Diagnostics;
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

        /// <summary>Starts the FuelPump.exe that lies beside this program.</summary>
        public static Game Start(out Process pump)
        {
            pump = Process.Start(new ProcessStartInfo
            {
                FileName = Process.GetCurrentProcess().MainModule.FileName,
                Arguments = "\"" + Path.Combine(Path.GetDirectoryName(typeof(Game).Assembly.Location), "FuelPump.exe") + "\" 0 1",
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            });
            return new Game(pump.StandardInput.BaseStream, pump.StandardOutput.BaseStream);
        }

        /// <summary>
        /// Sends a message whose body build returns, under the next request id unless one is given;
        /// the answer is its request id.
        /// </summary>
        public string Send(Message type, Func<FlatBufferBuilder, int> build, string requestId = null)
        {
            requestId = requestId ?? Interlocked.Increment(ref _lastRequest).ToString();
            var header = new FlatBufferBuilder(1);
            header.Finish(MessageHeader.CreateMessageHeader(header, header.CreateString(requestId), 0, type).Value);
            var body = new FlatBufferBuilder(1);
            var message = build(body);
            body.Finish(MessageRoot.CreateMessageRoot(body, FuelResponseType.Success, type, message).Value);
            new FuelPump.Message(header.SizedByteArray(), body.SizedByteArray()).WriteTo(_toPump);
            _toPump.Flush();
            return requestId;
        }

        /// <summary>
        /// The next message from FuelPump; EndOfStreamException once it has closed its pipe, and
        /// TimeoutException when it sends nothing for a minute.
        /// </summary>
        public FuelPump.Message Read()
        {
            var read = FuelPump.Message.ReadFrom(_fromPump, CancellationToken.None);
            try
            {
                if (!read.Wait(TimeSpan.FromMinutes(1)))
                    throw new TimeoutException("FuelPump sent nothing");
            }
            catch (AggregateException e)
            {
                throw e.InnerException;
            }
            return read.Result;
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
