/*
 * Builds TwitchLoginPlugin with its KrakenClient and IdentityClient, user storage over the
 * registry and a clock tests move by hand, and starts a StandIn.Server whose files go under a
 * random temporary root. The stored user is removed both at construction and in Dispose, so no
 * signed-in user passes from one test to the next. Dispose is virtual, so a derived fixture can
 * add its own cleanup.
 */
using System;
using System.IO;
using Amazon.MCP.Common.Implementations;
using Amazon.MCP.Plugin.SecureStorage;
using Amazon.MCP.Plugin.TwitchLogin;
using Amazon.MCP.Plugin.TwitchUserStorage;
using Clients.Kraken;
using Tests.Download;

namespace Tests.SignIn
{
    /// <summary>The sign-in plug-in as the containers join it, against the stand-in server.</summary>
    public class SignInFixture : IDisposable
    {
        public string Root { get; } = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        public StandIn.Server Server { get; }
        public MessengerHub Hub { get; } = new MessengerHub();
        public TestClock Clock { get; } = new TestClock();
        public TwitchUserStoragePlugin UserStorage { get; } = new TwitchUserStoragePlugin(new RegistryStorage());
        public TwitchLoginPlugin Login { get; }

        public SignInFixture()
        {
            // Start returns the server, so it is started and kept in one step, with its folder
            // under Root/server.
            Server = new StandIn.Server(Path.Combine(Root, "server")).Start();
            UserStorage.Remove();
            // The TestClock given here decides when tokens count as expired, so tests move time by
            // setting Clock.Time.
            Login = new TwitchLoginPlugin(Hub, new KrakenClient("https://api.example", "client"), new IdentityClient("https://api.example", "client"),
                UserStorage, Clock, new RecordedMetrics());
        }

        public virtual void Dispose()
        {
            // The stored user is removed first, then the server is stopped, and the root is
            // deleted last.
            UserStorage.Remove();
            Server.Dispose();
            if (Directory.Exists(Root))
                Directory.Delete(Root, true);
        }
    }
}
