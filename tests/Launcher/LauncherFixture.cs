/*
 * Builds the core plug-ins in one Autofac container the way the client joins them, over a fresh
 * temporary folder, a test server, a test clock and a test OS driver, and leaves a user signed in.
 * Tests derive from it, reach plug-ins through its properties, and use Publish to put compiled
 * game versions on the server before installing or launching them. Dispose removes the stored
 * user, the container, the server and the folder.
 */
using System;
using System.CodeDom.Compiler;
using System.IO;
using Amazon.MCP.Common.Contracts;
using Amazon.MCP.Plugin.Entitlement;
using Amazon.MCP.Plugin.Launcher.Models;
using Amazon.MCP.Plugin.Library;
using Amazon.MCP.Plugin.Metrics;
using Amazon.MCP.Plugin.PlatformServices_Windows.Models;
using Amazon.MCP.Plugin.SecureStorage;
using Amazon.MCP.Plugin.TwitchLogin;
using Autofac;
using MCP.Configurations.Configuration;
using MCP.Plugin.InstalledGames;
using Microsoft.CSharp;
using Microsoft.Win32;
using Newtonsoft.Json;
using Tests.Platform;
using Tests.SignIn;

namespace Tests.Launcher
{
    /// <summary>
    /// The core plug-ins as the containers join them, with a signed-in user and the stand-in
    /// server; the data folders, library and OS folders lie in a temporary folder.
    /// </summary>
    public class LauncherFixture : IDisposable
    {
        /// <summary>
        /// A random folder under the temp path for each fixture instance, so test classes do not
        /// share files; Dispose deletes it.
        /// </summary>
        public string Root { get; } = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        public StandIn.Server Server { get; }
        public TestClock Clock { get; } = new TestClock();
        public TestOSDriver OSDriver { get; }
        public IContainer Container { get; }
        /// <summary>
        /// Each property resolves from the container on every access; the casts throw
        /// InvalidCastException if a different implementation is registered.
        /// </summary>
        public IMessengerHub Hub => Container.Resolve<IMessengerHub>();
        public TwitchLoginPlugin Login => (TwitchLoginPlugin)Container.Resolve<ITwitchLoginPlugin>();
        public ITwitchUserStoragePlugin UserStorage => Container.Resolve<ITwitchUserStoragePlugin>();
        public EntitlementsDatabase Entitlements => (EntitlementsDatabase)Container.Resolve<IEntitlementsDatabase>();
        public InstalledGamesPlugin InstalledGames => (InstalledGamesPlugin)Container.Resolve<IInstalledGamesPlugin>();
        public LibraryPlugin Library => (LibraryPlugin)Container.Resolve<ILibraryPlugin>();
        public LauncherServices Launcher => (LauncherServices)Container.Resolve<ILauncherServices>();

        public LauncherFixture()
        {
            // The server keeps its data in Root/server, where Publish writes game versions.
            Server = new StandIn.Server(Path.Combine(Root, "server")).Start();
            OSDriver = new TestOSDriver(Root);
            // CreateSubKey opens the uninstall key when it already exists, so this only makes sure
            // the parent key for game registrations is present; writing under LocalMachine needs
            // the rights to do so.
            Registry.LocalMachine.CreateSubKey(WindowsRegisterInstallation.UninstallRegistryLocation).Close();
            var builder = new ContainerBuilder();
            // The contexts register in this order; the three registrations after them come last,
            // and Autofac resolves a service to its last registration, so the test config, OS
            // driver and clock take effect.
            new BaseContext(new Crash.CrashDumper(Path.Combine(Root, "dumps"), "test", false, false), new MetricsPlugin("test", DateTime.UtcNow)).Build(builder);
            new CoreContext().Build(builder);
            new WindowsContext().Build(builder);
            new StorageContext().Build(builder);
            new ClientsContext().Build(builder, "https://api.example", "client", new[] { 0 });
            new PersistenceContext().Build(builder);
            builder.RegisterInstance(new TestableAppConfig()).As<IAppConfigPlugin>();
            builder.RegisterInstance(OSDriver).As<IOSDriver>();
            builder.RegisterInstance(Clock).As<IClock>();
            Container = builder.Build();
            // Any user left in storage is removed before tokens are set, so every test starts
            // signed in with the same tokens.
            UserStorage.Remove();
            Login.SetAuthTokens("access-1", "refresh-1");
        }

        public virtual void Dispose()
        {
            // User storage is cleared before the container is disposed, because it is resolved
            // from that container.
            UserStorage.Remove();
            Container.Dispose();
            Server.Dispose();
            if (Directory.Exists(Root))
                Directory.Delete(Root, true);
        }

        /// <summary>
        /// Puts a game's version on the server: a game that writes its process id and arguments,
        /// a set-up step that leaves a mark beside itself, and the fuel.json that names them.
        /// </summary>
        public void Publish(string entitlementId, string version, string clientId = "game-client")
        {
            // Versions are laid out as products/<entitlement id>/<version> in the server's data
            // folder.
            var folder = Path.Combine(Server.DataFolder, "products", entitlementId, version);
            Directory.CreateDirectory(Path.Combine(folder, "bin"));
            // The game writes its process id and its arguments, separated by spaces, to
            // launched.txt in its working folder, then sleeps 20 seconds so tests can find it
            // running and kill it.
            Compile(Path.Combine(folder, "bin", "game.exe"),
                "System.IO.File.WriteAllText(\"launched.txt\", System.Diagnostics.Process.GetCurrentProcess().Id + \" \" + string.Join(\" \", args)); System.Threading.Thread.Sleep(20000);");
            // Each run of the set-up step appends one "ran" line, so a file holding exactly one
            // line shows it ran once.
            Compile(Path.Combine(folder, "setup.exe"), "System.IO.File.AppendAllText(\"setup.ran\", \"ran\\n\");");
            // fuel.json names bin/game.exe as the main command with "-fromconfig" as its
            // configured argument, the given client id, and setup.exe as the one post-install
            // step.
            File.WriteAllText(Path.Combine(folder, "fuel.json"), JsonConvert.SerializeObject(new
            {
                Main = new { Command = "bin/game.exe", Args = new[] { "-fromconfig" }, ClientId = clientId, AuthScopes = new[] { "scope" } },
                PostInstall = new[] { new { Command = "setup.exe" } }
            }));
        }

        private static void Compile(string exe, string body)
        {
            // Compiles the body into the Main method of a console executable that references only
            // System.dll.
            var result = new CSharpCodeProvider().CompileAssemblyFromSource(new CompilerParameters(new[] { "System.dll" }) { GenerateExecutable = true, OutputAssembly = exe },
                "class Program { static void Main(string[] args) { " + body + " } }");
            // Only the first compile error is reported.
            if (result.Errors.HasErrors)
                throw new InvalidOperationException(result.Errors[0].ToString());
        }

        /// <summary>
        /// Install folders lie under the OS driver's primary library root.
        /// </summary>
        public string InstallDirectory(string name) => Path.Combine(OSDriver.GetPrimaryLibraryRoot(), name);
    }
}
