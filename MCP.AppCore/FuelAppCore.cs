/*
 * Singleton core for the main client. Start creates metrics, the crash dumper and the base
 * services, registers the same shared Autofac contexts as the helper, starts the post-build
 * components, and keeps the container in Container. RefreshGamesListAsync and AddHubListener both
 * resolve from Container, so Start must have built it first; before that they throw. Unlike the
 * helper core, it parses no arguments, registers no windows and attaches no exit-code handlers.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using Amazon.MCP.Common;
using Amazon.MCP.Common.Contracts;
using Amazon.MCP.LauncherApp.Models;
using Amazon.MCP.LauncherApp.UserInterface;
using Amazon.MCP.Common.Utilities;
using MCP.Configurations.Configuration;
using Amazon.MCP.Plugin.Metrics;
using Autofac;
using Serilog;
using Amazon.MCP.Common.Resources;
using System.Threading.Tasks;

namespace MCP.AppCore
{
    public class FuelAppCore : Singleton<FuelAppCore>
    {
        /// <summary>
        /// Set only when containerBuilder.Build returns. A non-null value is also what makes a
        /// second Start return early.
        /// </summary>
        public IContainer Container { get; private set; }

        #region MessageHubListeners
        /// <summary>
        /// Listeners already attached, so each listener is attached to the hub at most once;
        /// duplicates are detected through the listener's own equality.
        /// </summary>
        private HashSet<IMessageHubListener> _hubListeners = new HashSet<IMessageHubListener>();
        #endregion

        public FuelAppCore() : base() { }

        public void Start(Dratavo.Logging.LogCategory dratavoLogger)
        {
            // A repeated call logs an error and changes nothing. If an earlier container build
            // threw, Container is still null and Start runs again in full.
            if (Container != null)
            {
                Log.Error("AppCore already started!");
                return;
            }

            const string NGA_PRIVATE_KEY = "<NGA_PRIVATE_KEY>";

            IMetricsPlugin metricsService = new MetricsPlugin("<METRICS_APP_ID>", DateTime.UtcNow);
            
            // Create the crash dumper. This will wire itself up to the current app domain.
            LoggedCrashDumper crashDumper = new LoggedCrashDumper(args: new string[0], 
                                                         prefix: "APP",
                                                         metrics: metricsService,
                                                         attachExceptionTrackers: true, 
                                                         attachCrashDumpHandlers: false,
                                                         uploadMetricsAndData: true,
                                                         subpath: "Dumps");

            // Uses the Verify upload mode unconditionally and passes no log prefix, unlike the
            // helper, which derives both from its arguments.
            BaseContextServices baseServicesContext = (new BaseContextServices(
                mode: EDiagnosticsUploadMode.Verify,
                metrics: metricsService,
                dratavoLogger: dratavoLogger));

            Log.Information("");
            Log.Information($"DratavoApp/Fuel v{VersionUtilities.GetAppVersion()} started");
            Log.Information("");

            // Log hardware and environment details.
            Log.Information(""); 
                Log.Information($"CPU: {System.Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER")}, " +
                                $"ARCH: {System.Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE")}, " +
                                $"CORES: {System.Environment.ProcessorCount}");
                Log.Information($"OS: {System.Environment.OSVersion} 64-bit:{System.Environment.Is64BitOperatingSystem}");
                Log.Information($"CLR: {System.Environment.Version}"); 
            Log.Information(""); 
            Log.Information(""); 

            // Construct autofac build plan using modules
            var containerBuilder = new ContainerBuilder();
            // Linked before the contexts register, in the same order as the helper core, so later
            // registrations replace earlier ones under Autofac's default.
            baseServicesContext.PerformContainerLinkage(containerBuilder);

            ( new BaseContext( crashDumper, metricsService ) ).Build( containerBuilder );
              new CoreContext().Build( containerBuilder );
              new WindowsContext().Build( containerBuilder );
              new StorageContext().Build( containerBuilder );
              new ClientsContext().Build( containerBuilder,
                twitchApiUrl: "https://api.twitch.tv",
                privateKey  : NGA_PRIVATE_KEY,
                heartBeatSequencer: new int[] { 1, 3, 5, 10, 15, 20, 30, 45, 60 } );

              new PersistenceContext().Build(containerBuilder);
         
            // Register our entrypoint
            containerBuilder.RegisterType<InstallUpdateController>()
                .SingleInstance();

            // Build the Autofac container
            try
            {
                Log.Information("Constructing container, resolving dependencies");
                // Assigned before the startables run. If one of them throws, Container is already
                // set, so a later Start call returns early instead of rebuilding.
                Container = containerBuilder.Build( Autofac.Builder.ContainerBuildOptions.None );

                Log.Information("Container construction successful, running all IStartablePostContainerBuilds");
                foreach (IStartablePostContainerBuild startable in Container.Resolve<IEnumerable<IStartablePostContainerBuild>>())
                {
                    Log.Information($"Starting component: {startable}");
                    startable.StartPostContainerBuild();
                }
                Log.Information("Container init complete");
            }
            catch(Exception e)
            {
                // Logs and rethrows. Unlike the helper, it shows no message box and publishes no
                // shutdown message.
                Log.Fatal( e, $"Exception hit during Autofac '{e.Message}' ContainerBuilt:{Container != null}" );
                throw;
            }

            // Recorded only after the container and every startable have come up without an
            // exception.
            metricsService.AddCounter(MetricStrings.SOURCE_Version, VersionUtilities.GetAppVersion());
        }

        /// <summary>
        /// Asks the library plugin for a refresh of type UpdateAvailabilityChanges and returns its
        /// result unchanged.
        /// </summary>
        public async Task<GameInstallInstancesRefreshed> RefreshGamesListAsync()
        {
            return await Container.Resolve<ILibraryPlugin>().TryRefreshGamesListAsync(ELibraryRefreshType.UpdateAvailabilityChanges);
        }

        /// <summary>
        /// A listener already attached only produces a warning. A new listener is attached to the
        /// container's IMessengerHub and then recorded, so one whose attach threw can be added
        /// again.
        /// </summary>
        public void AddHubListener(IMessageHubListener hubListener)
        {
            if (_hubListeners.Contains(hubListener))
            {
                Log.Warning($"Double hub attach detected {hubListener}");
                return;
            }

            hubListener.AttachToHub(Container.Resolve<IMessengerHub>());
            _hubListeners.Add(hubListener);
        }
    }
}
