/*
 * Stand-in for the client's HTML front end, a host program of its own: it does the front end's
 * part and no more. It loads the client's plug-ins as the client's start-up does, signs in and out
 * through the service connection, answers the library's requests for tokens, prints every event
 * the game library's adapter raises, and passes the user's commands from standard input to the
 * adapter and to the link commands.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Amazon.MCP.Common;
using Dratavo.Logging;
using Dratavo.Radium.Desktop;
using Dratavo.Radium.Fuel;
using Dratavo.Radium.Fuel.Desktop.Adapters;
using Dratavo.Radium.Fuel.Desktop.Models;
using Dratavo.Radium.Networking;
using Dratavo.Radium.Plugins;
using Dratavo.Radium.Utilities;
using Newtonsoft.Json;

namespace FrontEndStandIn
{
    public static class Program
    {
        private const string Help =
            "Commands: login | logout | games | refresh | invoke <id> | answer <ProductNotInstalled|ProductNeedsUpdate> <id> <yes|no> | " +
            "migrate | launch <id> | uninstall <id> | shortcuts <id> [desktop] | downgrade <id> | quit";

        public static void Main(string[] args)
        {
            var folder = Path.GetDirectoryName(typeof(Program).Assembly.Location);
            // A client started from its shortcut runs in its own folder, where Fuel\ lies.
            Environment.CurrentDirectory = folder;
            Logger.Init(new LoggerConfig(Constants.DratavoLogDirectory, "FrontEnd"));
            var accessToken = args.ElementAtOrDefault(0) ?? "frontend-access-token";
            var refreshToken = args.ElementAtOrDefault(1) ?? "frontend-refresh-token";

            PluginManager.Instance.LoadPlugins(folder);
            PluginManager.Instance.SignalLoaded();
            var fuel = Laguna.GetAdapter<IFuelAdapter>();
            fuel.RequestRenewRefreshToken += (s, e) =>
            {
                Print("RequestRenewRefreshToken", e);
                // The front end answers from its own loop, after this handler has returned; with
                // no refresh token to give, it signs out.
                Task.Run(() =>
                {
                    if (string.IsNullOrEmpty(refreshToken))
                        ServiceProxy.Instance.Disconnect(false, "signed out");
                    else
                        fuel.RefreshTokenRenewed(refreshToken, accessToken);
                });
            };
            fuel.FuelInitialize += (s, e) => Print("FuelInitialize", e);
            fuel.FuelGameInfosChanged += (s, e) => Print("FuelGameInfosChanged", e);
            fuel.FuelLibraryStateChanged += (s, e) => Print("FuelLibraryStateChanged", e);
            fuel.FuelLibraryMessage += (s, e) => Print("FuelLibraryMessage", e);
            fuel.FuelLibraryInstallError += (s, e) => Print("FuelLibraryInstallError", e);
            fuel.FuelLibraryUninstallError += (s, e) => Print("FuelLibraryUninstallError", e);
            fuel.FuelLibraryLaunchError += (s, e) => Print("FuelLibraryLaunchError", e);
            fuel.FuelLibraryGeneralError += (s, e) => Print("FuelLibraryGeneralError", e);
            fuel.FuelLibraryQuery += (s, e) => Print("FuelLibraryQuery", e);
            fuel.FuelLibraryUpdateBlockingActivity += (s, e) => Print("FuelLibraryUpdateBlockingActivity", e);
            fuel.FuelLibraryItemInvokeComplete += (s, e) => Print("FuelLibraryItemInvokeComplete", e);
            fuel.MigrationComplete += (s, e) => Print("MigrationComplete", e);
            FuelHelper.FuelLaunchStatusChanged += (s, e) => Print("FuelLaunchStatusChanged", e);
            Console.WriteLine(Help);

            for (var line = Console.ReadLine(); line != null && line.Trim() != "quit"; line = Console.ReadLine())
            {
                var words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                try
                {
                    Run(fuel, words);
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"! {ex.Message}");
                }
            }
            PluginManager.Instance.Dispose();
        }

        private static void Run(IFuelAdapter fuel, string[] words)
        {
            switch (words.FirstOrDefault())
            {
                case "login":
                    ServiceProxy.Instance.Connect();
                    break;
                case "logout":
                    ServiceProxy.Instance.Disconnect(false, "signed out");
                    break;
                case "games":
                    Print("Games", fuel.GetGames());
                    break;
                case "refresh":
                    fuel.RefreshProducts(false);
                    break;
                case "invoke":
                    var game = fuel.GetGames().First(g => g.ID == words[1]);
                    fuel.TryInvokeProduct(game.ID, game.InstallState, game.RunningState);
                    break;
                case "answer":
                    fuel.FuelLibraryQueryResponded((FuelLibraryQueryType)Enum.Parse(typeof(FuelLibraryQueryType), words[1]), words[2], words[3] == "yes");
                    break;
                case "migrate":
                    fuel.Migrate();
                    break;
                case "launch":
                    CommandProcessor.ProcessCommand($"{URICommands.Scheme}://{URICommands.Launch}/{words[1]}");
                    break;
                case "uninstall":
                    fuel.UninstallProduct(words[1]);
                    break;
                case "shortcuts":
                    fuel.CreateShortcutsForProduct(words[1], words.ElementAtOrDefault(2) == "desktop");
                    break;
                case "downgrade":
                    fuel.DowngradeLibraryItem(words[1]);
                    break;
                default:
                    Console.WriteLine(Help);
                    break;
            }
        }

        private static void Print(string name, object value)
        {
            Console.WriteLine($"< {name} {JsonConvert.SerializeObject(value, new Newtonsoft.Json.Converters.StringEnumConverter())}");
        }
    }
}
