/*
 * Reads and checks the helper's command line, then either runs a migration or builds the logging,
 * metrics and Autofac service container and hands control to the install/update controller. Start
 * drives the whole sequence. ValidateAndGetLaunchArgs parses the arguments and asks the derived
 * CheckArgs to vet them; a rejected check ends the process, and any other failure falls back to
 * default arguments. The derived Build adds its registrations after the shared contexts, which is
 * how DangerousAppCore supplies the install window that Start later resolves. The
 * unhandled-exception handlers are attached only after the container has started, and they turn
 * auth exceptions into specific exit codes.
 */
using System;
using System.Security.Cryptography;
using System.Windows;
using Autofac;
using Autofac.Builder;
using Amazon.MCP.Common.Contracts;
using MCP.Configurations.Configuration;
using Amazon.MCP.Plugin.PlatformServices_Windows.Models;
using Amazon.MCP.Plugin.UiCore;
using Amazon.MCP.Plugin.UiCore.Model;
using Amazon.MCP.LauncherApp.UserInterface;
using Serilog;
using Amazon.MCP.Common;
using Amazon.MCP.LauncherApp.Models;
using Amazon.MCP.LauncherApp;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Diagnostics;
using System.Threading.Tasks;
using Dratavo.Logging;
using Amazon.MCP.Common.CommandLineParser;
using Amazon.MCP.Common.Exceptions;
using Amazon.MCP.Common.Messages;
using Amazon.MCP.Common.Resources;
using Amazon.MCP.Common.Utilities;
using Amazon.MCP.LauncherApp.Util;
using Amazon.MCP.Plugin.UiCore.Contracts;
using Amazon.MCP.Plugin.Launcher.CLI;

namespace MCP.AppCore
{
    /// <summary>
    /// Holds the reason a command line was rejected. A null CheckArgsResult means the arguments
    /// passed. The shown code reads only Result, to pick the process exit code; Title and Message
    /// hold UI strings.
    /// </summary>
    public class CheckArgsResult
    {
        public CheckArgsResult( string title, string message, ExitResult result )
        {
            Title   = title;
            Message = message;
            Result  = result;
        }

        public string     Title;
        public string     Message;
        public ExitResult Result;
    }

    /// <summary>
    /// Concrete core for the install/update helper. It registers the install window and checks that
    /// the command line names the user running the process and also names a product.
    /// </summary>
    public class DangerousAppCore : AppCore
    {
        private string _currentUser;

        /// <summary>
        /// _currentUser is set only on the no-user path of CheckArgs, so when the arguments name a
        /// user and pass the check, this still returns base.CurrentUser.
        /// </summary>
        public override string CurrentUser { get { return _currentUser ?? base.CurrentUser; } }

        public DangerousAppCore(string name) : base(name) { }

        /// <summary>
        /// Called from Start after every shared context has registered. SingleInstance means the
        /// resolve that Start makes through IUiCore creates the window exactly once.
        /// </summary>
        public override void Build(ContainerBuilder builder)
        {
            builder.RegisterType<InstallUpdateMainWindow>()
                .As<IInstallUpdateMainWindow>()
                .SingleInstance();
        }

        /// <summary>
        /// Returns null to accept. The checks run in a fixed order. A missing user accepts at once
        /// and skips the product id check. A user other than the one running the process fails with
        /// FailedCantRunUAC before the product id is examined. Otherwise an empty product id fails
        /// with FailedBadParams.
        /// </summary>
        public override CheckArgsResult CheckArgs(LauncherAppArgs args)
        {
            /**
              *  If we have an empty user field, that implies:
              *      we are operating in user mode, so use our own architecture and skip enforcing 
              **/
            if(args.User == null)
            {
                // Pins the user as read from the driver at check time; later calls to CurrentUser
                // return this value.
                _currentUser = base.CurrentUser;
                return null;
            }

            // Compares against _wsd.CurrentUser directly, so the CurrentUser override plays no
            // part in the check.
            if(args.User != _wsd.CurrentUser)
            {
                return new CheckArgsResult(UIStrings.LNCH_Cant_UAC_Title, UIStrings.LNCH_Cant_UAC_Msg, new ExitResult(EInstallUpdateProductResult.FailedCantRunUAC));
            }

            if(string.IsNullOrEmpty(args.ProductId))
            {
                return new CheckArgsResult("Install/update failed", "No product id provided", new ExitResult(EAppResult.FailedBadParams));
            }

            return null;
        }
    }

    /// <summary>
    /// Shared startup sequence for helper processes. Derived classes plug in only through Build and
    /// CheckArgs. Each instance creates its own services driver, which supplies the current user.
    /// </summary>
    public abstract class AppCore : IDangerousContext
    {

        /// <summary>
        /// Protected so that derived checks compare against the same driver that the base
        /// CurrentUser reads.
        /// </summary>
        protected IOSServicesDriver _wsd = new WindowsServicesDriver();
        private readonly string _name;

        public virtual string CurrentUser { get { return _wsd.CurrentUser; } }

        public AppCore(string name)
        {
            _name = name;
        }

        public abstract void Build(ContainerBuilder builder);
        public abstract CheckArgsResult CheckArgs(LauncherAppArgs args);

        /// <summary>
        /// Order matters here. The parsed mode must be known first, because it picks the
        /// diagnostics upload mode and the log prefix handed to BaseContextServices. Logging
        /// follows. Then the run either returns into migration or goes on to culture, container,
        /// handlers and controller.
        /// </summary>
        public void Start( ICrashDumper crash, IMetricsPlugin metrics, string[] args, LogCategory dratavoLogger )
        {
            const string NGA_PRIVATE_KEY = "<NGA_PRIVATE_KEY>";

            Exception            argParseException = null;
            LauncherAppArgs      launchArgs        = null;

            // ValidateAndGetLaunchArgs ends the process itself when CheckArgs rejects the
            // arguments. Any exception it throws is only held here, so that startup continues with
            // defaults.
            try
            {
                launchArgs = ValidateAndGetLaunchArgs( args );
            }
            catch(Exception e)
            {
                argParseException = e;
            }

            // Recover from error in args by continuing
            launchArgs = launchArgs ?? new LauncherAppArgs();

            // Both migration modes share one path. ForceMigration differs only in the flag passed
            // to MigrationService and in the diagnostics mode chosen by GetModeFromArgs.
            bool migrationMode = launchArgs.Mode == LauncherAppArgs.Modes.Migration || launchArgs.Mode == LauncherAppArgs.Modes.ForceMigration;

            // Migration runs pass the "migration-" prefix and every other mode passes an empty
            // one.
            BaseContextServices baseServicesContext = (new BaseContextServices(
                GetModeFromArgs(launchArgs),
                metrics,
                dratavoLogger,
                migrationMode ? "migration-" : ""));

            if(argParseException != null)
            {
                // The parse failure is logged here, after BaseContextServices has been
                // constructed, rather than inside the catch.
                Log.Fatal(argParseException, "Exception in launcher args parse, resuming with defaults");
            }

            Log.Information("");
            // Falls back to the core's name if the process name is null, and logs the arguments
            // through LogSafeArgsString rather than the raw array.
            Log.Information($"Application {Process.GetCurrentProcess()?.ProcessName ?? _name} v{VersionUtilities.GetAppVersion()} started with arguments '{launchArgs.LogSafeArgsString()}'");
            Log.Information("");

            // Log hardware and environment details.
            Log.Information(""); 
                Log.Information($"CPU: {Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER")}, " +
                                $"ARCH: {Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE")}, " +
                                $"CORES: {Environment.ProcessorCount}");
                Log.Information($"OS: {Environment.OSVersion} 64-bit:{Environment.Is64BitOperatingSystem}");
                Log.Information($"CLR: {Environment.Version}"); 
            Log.Information(""); 
            Log.Information(""); 

            // Early mode operations
            if(migrationMode)
            {
                // Returns before the culture, container and exception handlers are set up, so on
                // this path none of the registrations below exist and attachBaseHandlers never
                // runs.
                MigrationService.Start(this, baseServicesContext, crash, metrics, NGA_PRIVATE_KEY, launchArgs.Mode == LauncherAppArgs.Modes.ForceMigration);
                return;
            }

            try
            {
                // A null LanguageCode uses the current UI culture's name. An unknown code throws
                // CultureNotFoundException, which leaves UIStrings.Culture unchanged.
                UIStrings.Culture = CultureInfo.CreateSpecificCulture(launchArgs.LanguageCode ?? CultureInfo.CurrentUICulture.Name);
            }
            catch(CultureNotFoundException)
            {
                Log.Information($"Invalid language code: {launchArgs.LanguageCode}, defaulting to local machine UI culture");
            }

            var containerBuilder = new ContainerBuilder();
            // Base services are linked first, then each context adds its registrations, and
            // this.Build runs last. With Autofac's default the last registration of a service wins
            // when a single instance is resolved, so later contexts can replace earlier ones.
            baseServicesContext.PerformContainerLinkage(containerBuilder);

            ( new BaseContext( crash, metrics ) ).Build( containerBuilder );
              new CoreContext().Build( containerBuilder );
              new WindowsContext().Build( containerBuilder );
              new StorageContext().Build( containerBuilder );
              new ClientsContext().Build( containerBuilder,
                twitchApiUrl: "https://api.twitch.tv",
                privateKey  : NGA_PRIVATE_KEY,
                heartBeatSequencer: new int[] { 1, 3, 5, 10, 15, 20, 30, 45, 60 } );

                
              new PersistenceContext().Build(containerBuilder);
            
            // Allow derived context to implement parts of Autofac configuration
              this.Build( containerBuilder );
            // UI Core --> Factories --> Windows -->
            containerBuilder.RegisterType<UiCoreWpf>()
                            .As<IUiCore>()
                            .As<IStartablePostContainerBuild>()
                            .SingleInstance();
            // GameImageProvider and InstallUpdateController are registered as their own types
            // only, so they must be resolved by class type, as Start does for the controller.
            containerBuilder.RegisterType<GameImageProvider>()
                            .SingleInstance();

            containerBuilder.RegisterType<UriImageDownloader>()
                            .As<IUriImageDownloader>()
                            .SingleInstance();

            containerBuilder.RegisterType<InstallUpdateController>()
                .SingleInstance();


            // Stays null until Build succeeds, so the catch can tell whether a container exists
            // and publish the shutdown message only then.
            IContainer privContainer = null;
            try
            {
                Log.Information("Constructing container, resolving dependencies");
                privContainer = containerBuilder.Build( ContainerBuildOptions.None );

                Log.Information("Container construction successful, running all IStartablePostContainerBuilds");
                // Every component registered as IStartablePostContainerBuild is started here,
                // UiCoreWpf among them, after the whole container has been built.
                foreach (IStartablePostContainerBuild startable in privContainer.Resolve<IEnumerable<IStartablePostContainerBuild>>())
                {
                    Log.Information($"Starting component: {startable}");
                    startable.StartPostContainerBuild();
                }
                Log.Information("Container init complete");
            }
            catch(Exception e)
            {
                Log.Fatal( e, $"Exception hit during Autofac '{e.Message}' ContainerBuilt:{privContainer != null}" );
                // On failure the user sees an error box and the shutdown message is published if
                // the container was built. The exception is then rethrown, so Start goes no
                // further.
                MessageBox.Show( UIStrings.ERR_StartupFailure , UIStrings.ERR_StartupFailureTitle, MessageBoxButton.OK, MessageBoxImage.Hand );
                privContainer?.Resolve<IMessengerHub>().Publish<FuelShutdownMessage>(new FuelShutdownMessage(new ExitResult(EAppResult.FailedStartup).ToExitCodeInt()));
                throw;
            }
            // These counters are recorded only after the container has started successfully.
            metrics.AddCounter(MetricStrings.SOURCE_Mode, launchArgs.Mode.ToString());
            metrics.AddCounter(MetricStrings.SOURCE_Version, VersionUtilities.GetAppVersion());
            // Attached only at this point, so exceptions raised earlier in Start are not mapped to
            // exit codes by handleUnhandledException.
            attachBaseHandlers();

            // We have to manually flush at all our exit points.
            AppDomain.CurrentDomain.ProcessExit += (s, a) => metrics.FlushQueue();

            // Keeps "<unknown>" if reading the current culture throws.
            String culture = "<unknown>";
            try
            {
                culture = String.Format("{0}/{1}", CultureInfo.CurrentCulture.DisplayName, CultureInfo.CurrentCulture.Name);
            }
            catch(Exception) { }
            Log.Information($"LOC: {culture}");

            Log.Information(""); 
            Log.Information(""); 

            // ProductId can be null here, either when CheckArgs accepted a missing user or when
            // parsing fell back to default arguments.
            ProductId productId = new ProductId(launchArgs.ProductId);
            string[] secondaryArgsToPassDownTo3plInstall = launchArgs.ProductArgs;

            // The window is resolved inside the delegate handed to IUiCore.Invoke. The result is
            // discarded; the resolve serves only to create the single window instance.
            privContainer.Resolve<IUiCore>().Invoke(() =>
            {
                privContainer.Resolve<IInstallUpdateMainWindow>();
            });
                
            // Starts at InstallGame, so any mode other than Verify (the client's Modify) opens the
            // install flow. The migration modes never reach this point.
            InstallUpdateController.EMode mode = InstallUpdateController.EMode.InstallGame;
            switch(launchArgs.Mode)
            {
                case LauncherAppArgs.Modes.InstallUpdate:
                    mode = InstallUpdateController.EMode.InstallGame;
                    break;
                case LauncherAppArgs.Modes.Verify:
                    mode = InstallUpdateController.EMode.UpdateGame;
                    break;
            }

            privContainer.Resolve<InstallUpdateController>()
                .Start(mode, productId, secondaryArgsToPassDownTo3plInstall, launchArgs.ProductArgsIgnoreCfg, launchArgs.DeveloperInstallDirectory);
        }

        /// <summary>
        /// InstallUpdate, Verify and Migration use the Normal upload mode. ForceMigration and any
        /// mode not listed use Verify.
        /// </summary>
        private EDiagnosticsUploadMode GetModeFromArgs(LauncherAppArgs launchArgs)
        {
            switch(launchArgs.Mode)
            {
                case LauncherAppArgs.Modes.InstallUpdate:
                case LauncherAppArgs.Modes.Verify:
                case LauncherAppArgs.Modes.Migration:
                    return EDiagnosticsUploadMode.Normal;
                case LauncherAppArgs.Modes.ForceMigration:
                    return EDiagnosticsUploadMode.Verify;
            }

            // default case
            return EDiagnosticsUploadMode.Verify;
        }

        /// <summary>
        /// A rejected check exits the process with the result's exit code, so Start only ever
        /// continues with arguments that CheckArgs accepted or with the defaults after an
        /// exception.
        /// </summary>
        private LauncherAppArgs ValidateAndGetLaunchArgs(string[] args)
        {
            LauncherAppArgs launchArgs = ParseArgs(args);
            CheckArgsResult checkResult = CheckArgs(launchArgs);
            if(checkResult != null)
            {
                Environment.Exit(checkResult.Result.ToExitCodeInt());
                return null;
            }

            return launchArgs;
        }

        /// <summary>
        /// An InvalidCLIException shows the parameter error box and calls WindowsUtil.Quit(true).
        /// If that call returns, null is returned.
        /// </summary>
        private static LauncherAppArgs ParseArgs(String[] args)
        {
            LauncherAppArgs launchArgs = null;
            try
            {
                launchArgs = new LauncherAppParser().Parse( args );
            }
            catch(InvalidCLIException)
            {
                MessageBox.Show( UIStrings.GEN_ParamsError, UIStrings.GEN_ParamsErrorTitle, MessageBoxButton.OK, MessageBoxImage.Hand);
                WindowsUtil.Quit(true);
            }
            return launchArgs;
        }

        // Ideally we would do something here to try and reinitialize aspects of the plugin system.
        // Unfortunately we have no way to reliably determine this until the app is shutting down, 
        // and at that point services may be torn down or useless.
        private void attachBaseHandlers()
        {
            // Task exceptions always pass isTerminating true, so an unobserved task exception ends
            // the process through handleUnhandledException. AppDomain exceptions pass the event's
            // own IsTerminating flag.
            TaskScheduler.UnobservedTaskException += (s, a) => handleUnhandledException("TaskScheduler.UnobservedTaskException ", s, a.Exception, a.Observed, true);
            AppDomain.CurrentDomain.UnhandledException += (s, a) => handleUnhandledException("AppDomain.CurrentDomain.UnhandledException", s, a.ExceptionObject as Exception, false, a.IsTerminating);
        }

        /// <summary>
        /// Flattens an AggregateException so that each inner exception is logged separately. The
        /// exit result comes from the last auth exception in the list, because each match
        /// overwrites the one before. For example, NotLoggedIn followed by RefreshTokenInvalid
        /// exits with FailedRequireRelogin. Anything else exits with FailedGeneralUnhandled.
        /// </summary>
        private void handleUnhandledException(string source, object sender, Exception baseException, bool observed = false, bool isTerminating = true)
        {
            ExitResult exitResult = new ExitResult(EAppResult.FailedGeneralUnhandled);

            Exception[] raisedExceptions = { baseException };
            AggregateException aggregateException = baseException as AggregateException;
            if(aggregateException != null)
            {
                raisedExceptions = aggregateException.Flatten().InnerExceptions.ToArray();
            }

            foreach(Exception exception in raisedExceptions)
            {
                Log.Fatal(exception, $"Unhandled {source}: source {source}, sender '{sender}' detail '{exception}', observed '{observed}'");
                if(exception is NotLoggedInTwitchAuthException)
                {
                    Log.Error(exception, "NotLoggedInTwitchAuthException exception encountered during operation, exiting with auth error");
                    exitResult = new ExitResult(EAppResult.FailedNotLoggedIn);
                }
                else if(exception is RefreshTokenInvalidTwitchAuthException)
                {
                    Log.Error(exception, "RefreshTokenInvalidTwitchAuthException exception encountered during operation, exiting with auth error");
                    exitResult = new ExitResult(EAppResult.FailedRequireRelogin);
                }
                else if(exception is InvalidTwitchAuthException)
                {
                    Log.Error(exception, "InvalidTwitchAuthException exception encountered during operation, exiting with auth error");
                    exitResult = new ExitResult(EAppResult.FailedRequireRelogin);
                }
            }
            // Exits only when the caller reports a terminating failure; otherwise the exceptions
            // are just logged.
            if(isTerminating) Environment.Exit(exitResult.ToExitCodeInt());
        }

    }
}
