/*
 * Registers the program's services with Ninject so the kernel can build handlers, metrics,
 * credentials and store clients on demand. Nearly every binding is a singleton, so all consumers
 * share one storage plugin, clock, metric queue, metric transport, dispatcher and application
 * context. Device type, serial and version come from one static AppInfo and are passed as named
 * constructor arguments. Those names must match the constructor parameter names, or Ninject cannot
 * resolve the argument.
 */
using System;
using System.Net.Http;

using Amazon.Auth.Map;
using Amazon.Auth.Map.Services.Panda;
using Amazon.MCP.Common.Contracts;
using Amazon.MCP.Common.Implementations;
using Amazon.MCP.Plugin.SecureStorage;
using Amazon.MCP.Plugin.TwitchUserStorage;

using Clients.Kraken;

using Fuel.Messaging;

using FuelPump.Helpers;
using FuelPump.Metrics;
using FuelPump.Monitoring;
using FuelPump.Overlay;
using FuelPump.Providers.Credentials;
using FuelPump.Services.Config;

using Ninject;
using Ninject.Modules;

namespace FuelPump.Activation
{
    public class DependencyModule : NinjectModule
    {
        private static readonly AppInfo APP_INFO = new AppInfo();

        public override void Load()
        {
            Bind<ISecureStoragePlugin>().To<RegistryStorage>().InSingletonScope();
            Bind<ITwitchUserStoragePlugin>().To<TwitchUserStoragePlugin>().InSingletonScope();
            Bind<IClock>().To<Clock>().InSingletonScope();

            // This binding has no singleton scope, so each request for IdentityClient builds a new
            // instance with the same endpoint and client id arguments.
            Bind<IdentityClient>().To<IdentityClient>().WithConstructorArgument("endpoint", "https://api.twitch.tv").WithConstructorArgument("clientid", "TWITCH_CLIENT_ID_PLACEHOLDER");

            Bind<CefInstanceManager>().ToSelf().InSingletonScope();

            Bind<IMonitoringProvider>().To<LogMonitoringProvider>().InSingletonScope();

            // Both the interface and the concrete type map to one instance, so code asking for
            // IMetricQueue or for MetricQueue gets the same queue.
            Bind<IMetricQueue, MetricQueue>().To<MetricQueue>().InSingletonScope();

            Bind<IMetricTransport, ServiceMetricTransport>().To<ServiceMetricTransport>()
                                                            .InSingletonScope()
                                                            .WithConstructorArgument("deviceType", APP_INFO.DeviceTypeId)
                                                            .WithConstructorArgument("deviceSerialNumber", APP_INFO.DeviceSerialId)
                                                            .WithConstructorArgument("softwareVersion", APP_INFO.Version);
            

            Bind<MetricEventFactory>().ToSelf()
                                      .InSingletonScope()
                                      .WithConstructorArgument("program", "Fuel")
                                      .WithConstructorArgument("source", "FuelPump");

            // A consumer can take the factory without building it during its own construction. The
            // true flag makes the Lazy thread-safe, so concurrent first uses all receive the one
            // kernel singleton.
            Bind<Lazy<MetricEventFactory>>().ToMethod(ctx => new Lazy<MetricEventFactory>(() => ctx.Kernel.Get<MetricEventFactory>(), true)).InSingletonScope();


            Bind<AbstractCredentialsProvider>().To<RegistryCredentialsProvider>().InSingletonScope();

            // DispatcherProvider builds the dispatcher and wires every handler into it; singleton
            // scope means that wiring runs only once.
            Bind<MessageDispatcher>().ToProvider<DispatcherProvider>().InSingletonScope();
            Bind<IApplicationContext>().To<ApplicationContext>().InSingletonScope();

            // Built inline rather than resolved from the kernel. As a singleton it keeps its own
            // HttpClient, logger and localization objects for the life of the kernel.
            Bind<PandaService>().ToMethod(context => new PandaService(new HttpClient(),
                                                                      new Log4NetILogger(log4net.LogManager.GetLogger(typeof(Amazon.Auth.Map.Services.IPandaService))),
                                                                      APP_INFO,
                                                                      new Amazon.Auth.Map.Environment(),
                                                                      new DomainProvider(new Localization()),
                                                                      new Localization(),
                                                                      new PandaSettings()
            )).InSingletonScope();
            Bind<ConfigHandler>().ToSelf().InSingletonScope();
        }
    }
}
