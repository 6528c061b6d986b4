using System.CodeDom.Compiler;
using System.IO;
using Amazon.MCP.Common.Contracts;
using Amazon.MCP.Common.Data;
using Amazon.MCP.Common.Implementations;
using Amazon.MCP.Plugin.Download;
using Amazon.MCP.Plugin.Entitlement;
using Amazon.MCP.Plugin.Entitlement.Services;
using Amazon.MCP.Plugin.Launcher.Models;
using Amazon.MCP.Plugin.Library;
using Amazon.MCP.Plugin.Persistence;
using Amazon.MCP.Plugin.Persistence.Models;
using Amazon.MCP.Plugin.PlatformServices_Windows.Models;
using Amazon.MCP.Plugin.SecureStorage;
using Amazon.MCP.Plugin.Uninstall;
using MCP.Plugin.InstalledGames;
using Microsoft.CSharp;
using Microsoft.Win32;
using Newtonsoft.Json;
using Tests.Download;
using Tests.Platform;
using Tests.SignIn;

namespace Tests.Launcher
{
    /// <summary>
    /// The library and launcher services over the real plug-ins, a signed-in user and the stand-in
    /// server, with the stores, library and OS folders in a temporary folder.
    /// </summary>
    public class LauncherFixture : SignInFixture
    {
        public TestOSDriver OSDriver { get; }
        public RegistryStorage Storage { get; } = new RegistryStorage();
        public EntitlementsDatabase Entitlements { get; }
        public InstalledGamesPlugin InstalledGames { get; }
        public LibraryPlugin Library { get; }
        public LauncherServices Launcher { get; }

        public LauncherFixture()
        {
            Login.SetAuthTokens("access-1", "refresh-1");
            OSDriver = new TestOSDriver(Root);
            var persistence = new TestablePersistence(Path.Combine(Root, "db"));
            var metrics = new RecordedMetrics();
            var entitlementPlugin = new EntitlementPlugin(new ReloggableAmazonSoftwareDistributionService(Login), Hub, new[] { 0 });
            Entitlements = new EntitlementsDatabase(new BaseDatabaseInstance<GameProductInfo>(persistence),
                new ReloggableAmazonEntitlementSerivce(Login, Hub, new[] { 0 }, metrics));
            var launchConfig = new JsonLaunchConfigProvider();
            var processLauncher = new WindowsProcessLauncher();
            InstalledGames = new InstalledGamesPlugin(new BaseDatabaseInstance<GameInstallInfo>(persistence), entitlementPlugin, Entitlements, launchConfig, processLauncher);
            Registry.LocalMachine.CreateSubKey(WindowsRegisterInstallation.UninstallRegistryLocation).Close();
            var registration = new WindowsRegisterInstallation(OSDriver);
            var shortcuts = new ShortcutManager(new WindowsShortcutDriver(), OSDriver, launchConfig, InstalledGames);
            var users = new UserLogDatabase(new BaseDatabaseInstance<UserLog>(persistence), new WindowsServicesDriver(), Clock);
            var uninstall = new UninstallPlugin(Entitlements, registration, InstalledGames, new WindowsServicesDriver(), OSDriver, Hub, Storage,
                shortcuts, new TestableAppConfig(), Storage, users, metrics);
            Library = new LibraryPlugin(Hub, metrics, Entitlements, Storage, launchConfig, processLauncher, InstalledGames, registration);
            Launcher = new LauncherServices(new TestableAppConfig(), Hub, metrics, entitlementPlugin, Entitlements,
                new DownloadPlugin(Hub, Storage, metrics, OSDriver, entitlementPlugin), Library, processLauncher, Login, launchConfig, shortcuts,
                Clock, UserStorage, new WindowsServicesDriver(), uninstall);
        }

        /// <summary>
        /// Puts a game's version on the server: a game that writes its process id and arguments,
        /// a set-up step that leaves a mark beside itself, and the fuel.json that names them.
        /// </summary>
        public void Publish(string entitlementId, string version, string clientId = "game-client")
        {
            var folder = Path.Combine(Server.DataFolder, "products", entitlementId, version);
            Directory.CreateDirectory(Path.Combine(folder, "bin"));
            Compile(Path.Combine(folder, "bin", "game.exe"),
                "System.IO.File.WriteAllText(\"launched.txt\", System.Diagnostics.Process.GetCurrentProcess().Id + \" \" + string.Join(\" \", args)); System.Threading.Thread.Sleep(20000);");
            Compile(Path.Combine(folder, "setup.exe"), "System.IO.File.AppendAllText(\"setup.ran\", \"ran\\n\");");
            File.WriteAllText(Path.Combine(folder, "fuel.json"), JsonConvert.SerializeObject(new
            {
                Main = new { Command = "bin/game.exe", Args = new[] { "-fromconfig" }, ClientId = clientId, AuthScopes = new[] { "scope" } },
                PostInstall = new[] { new { Command = "setup.exe" } }
            }));
        }

        private static void Compile(string exe, string body)
        {
            var result = new CSharpCodeProvider().CompileAssemblyFromSource(new CompilerParameters(new[] { "System.dll" }) { GenerateExecutable = true, OutputAssembly = exe },
                "class Program { static void Main(string[] args) { " + body + " } }");
            if (result.Errors.HasErrors)
                throw new System.InvalidOperationException(result.Errors[0].ToString());
        }

        public string InstallDirectory(string name) => Path.Combine(OSDriver.GetPrimaryLibraryRoot(), name);
    }
}
