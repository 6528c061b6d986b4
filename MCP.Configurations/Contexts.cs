/*
 * The Autofac registrations of the plug-ins, in groups that each core combines as it needs:
 * the process's crash dumper and metrics, the core plug-ins, the Windows services, secure storage,
 * the web-service clients and the stores. Game records and the OS users that ran the launcher are
 * kept in the machine-wide store, owned games in the user's, as the migration moves them.
 */
using Amazon.MCP.Common.Contracts;
using Amazon.MCP.Common.Data;
using Amazon.MCP.Common.Implementations;
using Amazon.MCP.Plugin.AppConfig;
using Amazon.MCP.Plugin.Download;
using Amazon.MCP.Plugin.Entitlement;
using Amazon.MCP.Plugin.Entitlement.Services;
using Amazon.MCP.Plugin.Entitlement.Services.Interfaces;
using Amazon.MCP.Plugin.Launcher.Models;
using Amazon.MCP.Plugin.Library;
using Amazon.MCP.Plugin.Persistence;
using Amazon.MCP.Plugin.PlatformServices_Windows;
using Amazon.MCP.Plugin.PlatformServices_Windows.Models;
using Amazon.MCP.Plugin.SecureStorage;
using Amazon.MCP.Plugin.TwitchLogin;
using Amazon.MCP.Plugin.TwitchUserStorage;
using Amazon.MCP.Plugin.Uninstall;
using Autofac;
using Clients.Kraken;
using MCP.Plugin.InstalledGames;

namespace MCP.Configurations.Configuration
{
    /// <summary>
    /// Holds the crash dumper and metrics plug-in that exist before any container does, so that the
    /// container hands out those exact objects instead of building new ones.
    /// </summary>
    public class BaseContext
    {
        private readonly ICrashDumper _crash;
        private readonly IMetricsPlugin _metrics;

        public BaseContext(ICrashDumper crash, IMetricsPlugin metrics)
        {
            _crash = crash;
            _metrics = metrics;
        }

        public void Build(ContainerBuilder builder)
        {
            // RegisterInstance makes every resolve of ICrashDumper and IMetricsPlugin return the
            // object given to the constructor; with no ExternallyOwned, Autofac also disposes them
            // with the container if they are disposable.
            builder.RegisterInstance(_crash).As<ICrashDumper>();
            builder.RegisterInstance(_metrics).As<IMetricsPlugin>();
            builder.RegisterType<Clock>().As<IClock>().SingleInstance();
        }
    }

    /// <summary>
    /// Every registration here is SingleInstance, so each interface resolves to one object shared
    /// by all its users for the container's life.
    /// </summary>
    public class CoreContext
    {
        public void Build(ContainerBuilder builder)
        {
            builder.RegisterType<AppConfigPlugin>().As<IAppConfigPlugin>().SingleInstance();
            builder.RegisterType<MessengerHub>().As<IMessengerHub>().SingleInstance();
            // One TwitchLoginPlugin object answers both interfaces, so the token provider that the
            // web clients call, including HandleAccessTokenFailure on a 401, is the same object as
            // the login plug-in.
            builder.RegisterType<TwitchLoginPlugin>().As<ITwitchLoginPlugin>().As<ITwitchTokenProvider>().SingleInstance();
            builder.RegisterType<JsonLaunchConfigProvider>().As<ILaunchConfigProvider>().SingleInstance();
            builder.RegisterType<ShortcutManager>().As<IShortcutManager>().SingleInstance();
            builder.RegisterType<DownloadPlugin>().As<IDownloadPlugin>().SingleInstance();
            builder.RegisterType<LibraryPlugin>().As<ILibraryPlugin>().SingleInstance();
            builder.RegisterType<LauncherServices>().As<ILauncherServices>().SingleInstance();
            builder.RegisterType<UninstallPlugin>().As<IUninstallPlugin>().SingleInstance();
        }
    }

    /// <summary>
    /// Binds each OS-facing interface to its Windows class, one shared instance each.
    /// </summary>
    public class WindowsContext
    {
        public void Build(ContainerBuilder builder)
        {
            builder.RegisterType<PlatformServices_WindowsPlugin>().As<IPlatformServicesPlugin>().SingleInstance();
            builder.RegisterType<WindowsFileSystemDriver>().As<IOSDriver>().SingleInstance();
            builder.RegisterType<WindowsServicesDriver>().As<IOSServicesDriver>().SingleInstance();
            builder.RegisterType<WindowsProcessLauncher>().As<IProcessLauncher>().SingleInstance();
            builder.RegisterType<WindowsShortcutDriver>().As<IShortcutDriver>().SingleInstance();
            builder.RegisterType<WindowsRegisterInstallation>().As<IRegisterInstallation>().SingleInstance();
        }
    }

    public class StorageContext
    {
        public void Build(ContainerBuilder builder)
        {
            // Secure storage is served by the registry-backed RegistryStorage class.
            builder.RegisterType<RegistryStorage>().As<ISecureStoragePlugin>().SingleInstance();
            builder.RegisterType<TwitchUserStoragePlugin>().As<ITwitchUserStoragePlugin>().SingleInstance();
        }
    }

    public class ClientsContext
    {
        /// <summary>
        /// twitchApiUrl and privateKey (the client id) go to the identity and profile clients;
        /// heartBeatSequencer is the wait, in seconds, before each retry of a goods sync or a
        /// manifest download.
        /// </summary>
        public void Build(ContainerBuilder builder, string twitchApiUrl, string privateKey, int[] heartBeatSequencer)
        {
            // The lambdas capture the URL and key given to Build; because of SingleInstance,
            // Autofac runs each lambda once, on the first resolve, and reuses the client after
            // that.
            builder.Register(c => new KrakenClient(twitchApiUrl, privateKey)).SingleInstance();
            builder.Register(c => new IdentityClient(twitchApiUrl, privateKey)).SingleInstance();
            builder.RegisterType<ReloggableAmazonSoftwareDistributionService>().As<ISdsService>().SingleInstance();
            // Autofac matches a named parameter to the constructor parameter of that name, so the
            // name must match the constructor exactly or the sequence is not passed in; the same
            // array object goes to both the service and the plug-in.
            builder.RegisterType<ReloggableAmazonEntitlementService>().As<IEntitlementService>()
                .WithParameter("manifestRetrySeconds", heartBeatSequencer).SingleInstance();
            builder.RegisterType<EntitlementPlugin>().As<IEntitlementPlugin>()
                .WithParameter("manifestRetrySeconds", heartBeatSequencer).SingleInstance();
        }
    }

    /// <summary>
    /// Builds two stores, one for the system and one for the user, and binds each record type to
    /// exactly one of them.
    /// </summary>
    public class PersistenceContext
    {
        public void Build(ContainerBuilder builder)
        {
            // These two are registered only as their own classes, so they can be resolved only by
            // class, as the database lambdas below do.
            builder.RegisterType<UserPersistencePlugin>().SingleInstance();
            builder.RegisterType<SystemPersistencePlugin>().SingleInstance();
            // GameInstallInfo and UserLog records are backed by the system store and
            // GameProductInfo by the user's; resolving a different plugin here changes which store
            // holds that record type.
            builder.Register(c => new BaseDatabaseInstance<GameInstallInfo>(c.Resolve<SystemPersistencePlugin>())).As<IFuelDatabase<GameInstallInfo>>().SingleInstance();
            builder.Register(c => new BaseDatabaseInstance<UserLog>(c.Resolve<SystemPersistencePlugin>())).As<IFuelDatabase<UserLog>>().SingleInstance();
            builder.Register(c => new BaseDatabaseInstance<GameProductInfo>(c.Resolve<UserPersistencePlugin>())).As<IFuelDatabase<GameProductInfo>>().SingleInstance();
            builder.RegisterType<EntitlementsDatabase>().As<IEntitlementsDatabase>().SingleInstance();
            builder.RegisterType<InstalledGamesPlugin>().As<IInstalledGamesPlugin>().SingleInstance();
            // Because of SingleInstance, the object resolved through IStartablePostContainerBuild
            // is the same one that serves IUserLogDatabase.
            builder.RegisterType<UserLogDatabase>().As<IUserLogDatabase>().As<IStartablePostContainerBuild>().SingleInstance();
        }
    }
}
