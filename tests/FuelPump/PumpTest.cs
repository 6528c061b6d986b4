using System;
using System.Diagnostics;
using FlatBuffers;
using Fuel.Messaging;
using FuelPump.Activation;
using FuelPump.Providers.Credentials;
using GameStandIn;
using Ninject;
using StandIn;
using Xunit;

namespace Tests.Pump
{
    /// <summary>
    /// FuelPump.exe started by the game stand-in from this test process (so the test is the game),
    /// with the stand-in server running in-process; initialized for VENDOR, shut down at the end.
    /// </summary>
    public abstract class PumpTest : IDisposable
    {
        protected const string VENDOR = "test-vendor";
        protected const string ID = "test-user";
        protected const string TOKEN = "test-game-token";

        protected readonly Server Server = new Server().Start();
        protected readonly Process Pump;
        protected readonly Game Game;

        protected PumpTest()
        {
            Game = Game.Start(out Pump);
            Game.Send(Message.SetWindowSize, b => SetWindowSize.CreateSetWindowSize(b, 800, 600).Value);
            Game.Send(Message.InitializeRequest, b => InitializeRequest.CreateInitializeRequest(b,
                b.CreateString("1"), b.CreateString("1"), b.CreateString(VENDOR)).Value);
            Game.ReadUntil(Message.InitializeResponse);
        }

        /// <summary>The reply of type replyType to a request of type type.</summary>
        protected T Ask<T>(Message type, Func<FlatBufferBuilder, int> build, Message replyType, T reply) where T : Table
        {
            var requestId = Game.Send(type, build);
            var message = Game.ReadUntil(replyType);
            Assert.Equal(requestId, message.GetHeader().RequestId);
            return message.GetBody(reply);
        }

        /// <summary>Store credentials for ID, as a purchase's sign-in leaves them.</summary>
        protected static void SignInToStore()
        {
            new StandardKernel(new DependencyModule()).Get<AbstractCredentialsProvider>().SetCredentials(
                new TwitchCredentials(ID, TOKEN), new Credentials(new AmazonCredentials { AccessToken = "store-access" }));
        }

        protected static Offset<CredentialsCache> Credentials(FlatBufferBuilder b) => Game.Credentials(b, ID, TOKEN);

        public void Dispose()
        {
            if (!Pump.HasExited)
                Game.Send(Message.ShutdownRequest, b => { ShutdownRequest.StartShutdownRequest(b); return ShutdownRequest.EndShutdownRequest(b).Value; });
            Pump.WaitForExit(20000);
            Server.Dispose();
        }
    }
}
