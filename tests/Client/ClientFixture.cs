using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Amazon.MCP.Common.Contracts;
using Amazon.MCP.Common.Utilities;
using Amazon.MCP.Plugin.AppConfig;
using Amazon.MCP.Plugin.Download.Models;
using Amazon.MCP.Plugin.PlatformServices_Windows.Models;
using Autofac;
using Dratavo.Radium.Desktop;
using Dratavo.Radium.Fuel;
using Dratavo.Radium.Fuel.Desktop.Adapters;
using Dratavo.Radium.Networking;
using Dratavo.Radium.Plugins;
using MCP.AppCore;
using Microsoft.CSharp;
using Microsoft.Win32;
using Xunit;

namespace Tests.Client
{
    [CollectionDefinition("Client")]
    public class ClientCollection : ICollectionFixture<ClientFixture>
    {
    }

    /// <summary>
    /// The client's game library as the plug-in manager loads it, with a front end that answers
    /// token requests and records every event, signed in against the stand-in server. The helper
    /// programs lie in Fuel\ of the working folder: the real data remover, and an installer
    /// stand-in (the real one is WPF) that records its arguments and exits with a code a test sets,
    /// both in the working folder.
    /// </summary>
    public class ClientFixture : IDisposable
    {
        public string Root { get; } = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        public StandIn.Server Server { get; private set; }
        public IFuelAdapter Fuel { get; private set; }
        public List<KeyValuePair<string, object>> Events { get; } = new List<KeyValuePair<string, object>>();
        public string HelperFolder => Path.Combine(Root, "Fuel");
        private readonly string _workingFolder = Environment.CurrentDirectory;

        public ClientFixture()
        {
            new AppConfigPlugin().WipeData();
            Dratavo.Logging.Logger.Init(new Dratavo.Logging.LoggerConfig(Root, "client"));
            Server = new StandIn.Server(Path.Combine(Root, "server")).Start();
            Registry.LocalMachine.CreateSubKey(WindowsRegisterInstallation.UninstallRegistryLocation).Close();
            var bin = Path.GetDirectoryName(typeof(ClientFixture).Assembly.Location);
            Directory.CreateDirectory(HelperFolder);
            // The working folder is the client's own, with its libraries, as Mono looks there for
            // those of a helper started by a relative path.
            foreach (var file in Directory.GetFiles(Path.Combine(bin, "Fuel")).Where(f => !f.Contains("TwitchGameInstaller")))
            {
                File.Copy(file, Path.Combine(HelperFolder, Path.GetFileName(file)));
                File.Copy(file, Path.Combine(Root, Path.GetFileName(file)));
            }
            var installer = new CSharpCodeProvider().CompileAssemblyFromSource(
                new CompilerParameters(new[] { "System.dll" }) { GenerateExecutable = true, OutputAssembly = Path.Combine(HelperFolder, "TwitchGameInstaller.exe") },
                "class P { static int Main(string[] a) { System.IO.File.WriteAllText(\"args.txt\", string.Join(\" \", a)); " +
                "return int.Parse(System.IO.File.ReadAllText(\"exitcode.txt\")); } }");
            Assert.False(installer.Errors.HasErrors);
            Environment.CurrentDirectory = Root;

            PluginManager.Instance.LoadPlugins(bin);
            PluginManager.Instance.SignalLoaded();
            Fuel = Laguna.GetAdapter<IFuelAdapter>();
            Fuel.RequestRenewRefreshToken += (s, e) => { Record("RequestRenewRefreshToken", e); Fuel.RefreshTokenRenewed("frontend-refresh", "frontend-access"); };
            Fuel.FuelGameInfosChanged += (s, e) => Record("FuelGameInfosChanged", e);
            Fuel.FuelLibraryStateChanged += (s, e) => Record("FuelLibraryStateChanged", e);
            Fuel.FuelLibraryInstallError += (s, e) => Record("FuelLibraryInstallError", e);
            Fuel.FuelLibraryUninstallError += (s, e) => Record("FuelLibraryUninstallError", e);
            Fuel.FuelLibraryLaunchError += (s, e) => Record("FuelLibraryLaunchError", e);
            Fuel.FuelLibraryQuery += (s, e) => Record("FuelLibraryQuery", e);
            Fuel.FuelLibraryItemInvokeComplete += (s, e) => Record("FuelLibraryItemInvokeComplete", e);
            Fuel.MigrationComplete += (s, e) => Record("MigrationComplete", e);
            FuelHelper.FuelLaunchStatusChanged += (s, e) => Record("FuelLaunchStatusChanged", e);
            Assert.True(SpinWait.SpinUntil(() => FuelAppCore.Instance.Container != null, 30000));
            ServiceProxy.Instance.Connect();
            WaitFor<Dratavo.Radium.Fuel.Desktop.Models.FuelGameInfosChangedEventArgs>("FuelGameInfosChanged", e => true);
        }

        public IContainer Core => FuelAppCore.Instance.Container;

        private void Record(string name, object args)
        {
            lock (Events)
                Events.Add(new KeyValuePair<string, object>(name, args));
        }

        /// <summary>The first event of that name since the last Clear that meets the condition.</summary>
        public T WaitFor<T>(string name, Func<T, bool> condition, int milliseconds = 30000)
        {
            T found = default(T);
            Assert.True(SpinWait.SpinUntil(() =>
            {
                lock (Events)
                    found = Events.Where(e => e.Key == name).Select(e => (T)e.Value).FirstOrDefault(condition);
                return found != null;
            }, milliseconds), $"no {name}");
            return found;
        }

        public void Clear()
        {
            lock (Events)
                Events.Clear();
        }

        /// <summary>
        /// A game installed in the library as the installer leaves it: owned (unless a test says
        /// otherwise), its files and fuel.json, its record. Its program is a copy of sleep that runs for the seconds given.
        /// </summary>
        public GameInstallInfo Install(string entitlementId, string productId, string version = "1.0", bool owned = true)
        {
            if (owned)
                Server.Own(entitlementId, productId, "Game " + productId);
            var published = Path.Combine(Server.DataFolder, "products", entitlementId, version);
            Directory.CreateDirectory(published);
            File.WriteAllText(Path.Combine(published, "version.txt"), version);
            var dir = Path.Combine(Root, "Games Library", productId);
            Directory.CreateDirectory(dir);
            File.Copy("/bin/sleep", Path.Combine(dir, "game"), true);
            File.WriteAllText(Path.Combine(dir, "fuel.json"), "{\"Main\":{\"Command\":\"game\",\"Args\":[\"30\"],\"ClientId\":\"game-client\",\"AuthScopes\":[\"s\"]}}");
            var info = new GameInstallInfo
            {
                Id = productId, ProductId = new ProductId(productId), ProductTitle = "Game " + productId, InstallDirectory = dir,
                Installed = true, InstallVersion = version, ManifestData = new global::MCP.Common.Contracts.Manifest.Manifest()
            };
            foreach (var file in new[] { "game", "fuel.json" })
                info.ManifestData.Files.Add(new global::MCP.Common.Contracts.Manifest.ManifestFile { Path = file });
            Core.Resolve<IInstalledGamesPlugin>().Save(info);
            return info;
        }

        public void Dispose()
        {
            PluginManager.Instance.Dispose();
            // The core's shutdown stops the download plug-in's process-wide hash verifier, which
            // ends with the client's process: the tests that follow get a new one.
            typeof(Singleton<FileHashVerifier>).GetField("_instance", BindingFlags.NonPublic | BindingFlags.Static)
                .SetValue(null, new Lazy<FileHashVerifier>(() => new FileHashVerifier()));
            Core.Resolve<ITwitchUserStoragePlugin>().Remove();
            Server.Dispose();
            new AppConfigPlugin().WipeData();
            Environment.CurrentDirectory = _workingFolder;
            Directory.Delete(Root, true);
        }
    }
}
