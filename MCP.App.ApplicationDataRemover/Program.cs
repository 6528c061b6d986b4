/*
 * Starts logging and metrics, builds an Autofac container from the shared contexts plus the
 * platform registrations below, and starts every post-build component. It then parses the command
 * line, sets the UI culture and hands the mode and product id to UninstallController. A startup
 * failure shows an error dialog and rethrows, and invalid arguments return InvalidArgs. Metrics
 * queued at any point are flushed when the process exits.
 */
using System;
using System.Collections.Generic;
using Autofac;
using Serilog;
using Amazon.MCP.Plugin.Uninstall;
using Amazon.MCP.Plugin.AppConfig;
using Amazon.MCP.Plugin.SecureStorage;
using Amazon.MCP.Common.Contracts;
using Amazon.MCP.Common.Implementations;
using Amazon.MCP.Plugin.PlatformServices_Windows.Models;
using Amazon.MCP.Common.CommandLineParser;
using Microsoft.WindowsAPICodePack.Dialogs;
using Amazon.MCP.Plugin.Launcher.Models;
using Amazon.MCP.Plugin.Launcher.CLI;
using Amazon.MCP.Common.Utilities;
using MCP.Configurations.Configuration;
using Amazon.MCP.Common.Messages;
using Amazon.MCP.Common;
using Dratavo.Logging;
using MCP.AppCore;
using Amazon.MCP.Common.Resources;
using Amazon.MCP.Plugin.Metrics;

namespace MCP.App.ApplicationDataRemover
{
    class Program
    {
        /// <summary>
        /// Only Main's own returns use these values. Once the controller runs, the process exit
        /// code is the EUninstallResult it passes to Environment.Exit.
        /// </summary>
        enum ExitCode
        {
            Success = 0,
            InvalidArgs = 1
        }

        static int Main(string[] args)
        {
            var metrics = new MetricsPlugin("YOUR_METRICS_APP_ID", DateTime.UtcNow);
            var logConfig = new LoggerConfig(Constants.DratavoLogDirectory, "Fuel");
            // Logging is initialised first, before anything below logs or can fail.
            Logger.Init(logConfig);

            var fuelLogCategory = new LogCategory("FuelAppDataRemover");
            var baseContextServices = new BaseContextServices(EDiagnosticsUploadMode.UploadOk, metrics, fuelLogCategory);
            var crashDumper = new LoggedCrashDumper(args, "ADR", metrics, true, false, true, "Dumps");
            var builder = new ContainerBuilder();
            // The shared contexts register into the same builder before the explicit registrations
            // below. Autofac makes the last registration for a service its default, so the lines
            // below override any earlier one for the same interface.
            baseContextServices.PerformContainerLinkage(builder);
            new BaseContext(crashDumper, metrics).Build(builder);
            new PersistenceContext().Build(builder);

            builder.RegisterType<AppConfigPlugin>().As<IAppConfigPlugin>().SingleInstance();
            builder.RegisterType<MessengerHub>().As<IMessengerHub>().SingleInstance();
            builder.RegisterType<RegistryStorage>().As<ISecureStoragePlugin>().SingleInstance();
            builder.RegisterType<ShortcutManager>().As<IShortcutManager>().SingleInstance();
            builder.RegisterType<WindowsShortcutDriver>().As<IShortcutDriver>().SingleInstance();
            builder.RegisterType<WindowsFileSystemDriver>().As<IOSDriver>().SingleInstance();
            builder.RegisterType<WindowsProcessLauncher>().As<IProcessLauncher>().SingleInstance();
            builder.RegisterType<JsonLaunchConfigProvider>().As<ILaunchConfigProvider>().SingleInstance();
            builder.RegisterType<WindowsServicesDriver>().As<IOSServicesDriver>().SingleInstance();
            // The no-op entitlement types let these two interfaces resolve, but they throw if any
            // of their methods is called.
            builder.RegisterType<NoOpEntitlementService>().As<IEntitlementService>().SingleInstance();
            builder.RegisterType<NoOpEntitlementPlugin>().As<IEntitlementPlugin>().SingleInstance();
            builder.RegisterType<WindowsRegisterInstallation>().As<IRegisterInstallation>().SingleInstance();
            builder.RegisterType<UninstallPlugin>().As<IUninstallPlugin>().SingleInstance();
            // UninstallController is registered as its own type and resolved by concrete type
            // further down. Autofac fills its six constructor arguments from the registrations in
            // this builder.
            builder.RegisterType<UninstallController>().SingleInstance();

            // The container is declared outside the try so the catch can reach it. It stays null
            // when Build itself throws.
            Autofac.IContainer container = null;
            try
            {
                Log.Information("building container");
                container = builder.Build();
                Log.Information("container build successful");

                // Autofac resolves IEnumerable<T> as every registered implementation, so each
                // startable runs only after the whole graph exists. An empty set starts nothing.
                var components = container.Resolve<IEnumerable<IStartablePostContainerBuild>>();
                foreach (var startComponent in components)
                {
                    Log.Information($"Starting component: {startComponent}");
                    startComponent.StartPostContainerBuild();
                }
            }
            catch (Exception e)
            {
                Log.Fatal(e, $"Exception hit during Autofac {e.Message}");

                var dialog = new TaskDialog()
                {
                    Caption = UIStrings.ERR_StartupFailureTitle,
                    InstructionText = UIStrings.ERR_StartupFailure,
                    Icon = TaskDialogStandardIcon.Error,
                    StandardButtons = TaskDialogStandardButtons.Ok,
                };
                // Show blocks until the user closes the dialog, so the shutdown message and the
                // rethrow happen only after it is dismissed.
                dialog.Show();
                // The ?. skips publishing when Build threw and there is no container. The rethrow
                // then ends Main with the exception.
                container?.Resolve<IMessengerHub>()?.Publish(new FuelShutdownMessage(1000));
                throw;
            }

            // This handler is hooked only after startup succeeds. Environment.Exit, which the
            // controller uses to end the process, raises ProcessExit, so counters added just
            // before exit still get flushed.
            AppDomain.CurrentDomain.ProcessExit += (s, a) =>
            {
                metrics.FlushQueue();
            };

            // parsedArgs is declared outside the try so the culture handler can log the requested code.
            // Parse has already succeeded by then, so parsedArgs is set.
            AppDataRemoverArgs parsedArgs = null;
            try
            {
                parsedArgs = new AppDataRemoverParser().Parse(args);
                // With no language code, the current UI culture name is used. An unknown code
                // throws CultureNotFoundException and leaves UIStrings.Culture null, so resource
                // lookups fall back to the thread's UI culture.
                UIStrings.Culture = System.Globalization.CultureInfo.CreateSpecificCulture(parsedArgs.LanguageCode ?? System.Globalization.CultureInfo.CurrentUICulture.Name);
            }
            catch (InvalidCLIException)
            {
                // Invalid arguments end the run before any metric is recorded or any uninstall
                // work starts, with exit code 1.
                return (int)ExitCode.InvalidArgs;
            }
            catch (System.Globalization.CultureNotFoundException)
            {
                Log.Information($"Invalid language code: {parsedArgs.LanguageCode}, defaulting to local machine UI culture");
            }

            // For example, GameSilent mode records the value "Uninstall:GameSilent" under the
            // source-mode counter.
            metrics.AddCounter(MetricStrings.SOURCE_Mode, $"Uninstall:{parsedArgs.Mode}");

            var uninstallController = container.Resolve<UninstallController>();
            // A ProductId is always wrapped, but only the single-game modes use it.
            uninstallController.Start(parsedArgs.Mode, new ProductId(parsedArgs.ProductId));

            return (int)ExitCode.Success;
        }
    }
}
