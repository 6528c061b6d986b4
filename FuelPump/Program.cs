/*
 * FuelPump's start. A game starts it with two anonymous pipe handles, the one to read its requests
 * from and the one to write replies to. It sets up logging and the Ninject kernel, then reads
 * message after message: InitializeRequest records the game's vendor id and is answered at once,
 * ShutdownRequest or a broken pipe ends the program, and every other message goes to the
 * dispatcher, whose handlers run while the next message is read. A message no handler takes is
 * reported to the monitoring provider. The program's own metrics are sent when it ends.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

using Fuel.Messaging;

using FuelPump.Activation;
using FuelPump.Helpers;
using FuelPump.Logging;
using FuelPump.Metrics;
using FuelPump.Monitoring;

using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Layout;

using Ninject;

namespace FuelPump
{
    public class Program
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(Program));

        /// <summary>
        /// Counters for the whole run, sent when the program ends; null while no run is going on.
        /// </summary>
        public static MetricEvent Metrics { get; private set; }

        public static void Main(string[] args)
        {
            using (var kernel = new StandardKernel(new DependencyModule(), new TransportModule(args[0], args[1])))
            {
                var monitoring = kernel.Get<IMonitoringProvider>();
                try
                {
                    using (var scope = kernel.Get<MetricEventFactory>().Create())
                    {
                        // Set before logging starts, so the log uploader's first uploads are counted.
                        Metrics = scope.MetricEvent;
                        ConfigureLogging();
                        LOG.Info("FuelPump started");
                        Run(kernel, monitoring).Wait();
                        Metrics = null;
                    }
                }
                catch (Exception e)
                {
                    monitoring.LogRuntimeFailure(e);
                }
                kernel.Get<MetricQueue>().Flush().Wait();
            }
            LOG.Info("FuelPump stopped");
        }

        private static async Task Run(IKernel kernel, IMonitoringProvider monitoring)
        {
            var transport = kernel.Get<IMessageTransport>();
            var dispatcher = kernel.Get<MessageDispatcher>();

            while (true)
            {
                Message message;
                try
                {
                    message = await transport.ReadMessage(CancellationToken.None);
                }
                catch (IOException e)
                {
                    LOG.Info("The game's pipe was closed", e);
                    return;
                }

                var header = message.GetHeader();
                switch (header.MessageType)
                {
                    case Fuel.Messaging.Message.InitializeRequest:
                        var initialize = message.GetBody(new InitializeRequest());
                        LOG.InfoFormat("Game version {0}, SDK version {1}", initialize.GameVersion, initialize.SdkVersion);
                        kernel.Get<IApplicationContext>().VendorId = initialize.VendorId;
                        transport.WriteMessage(new MessageFactory<InitializeResponse>(builder =>
                        {
                            InitializeResponse.StartInitializeResponse(builder);
                            return InitializeResponse.EndInitializeResponse(builder);
                        }).CreateMessage(header.RequestId));
                        break;

                    case Fuel.Messaging.Message.ShutdownRequest:
                        LOG.Info("Shutdown requested");
                        return;

                    default:
                        var handling = dispatcher.Dispatch(message);
                        if (handling == null)
                            monitoring.LogUnhandledMessage(message);
                        else
                            handling.ContinueWith(t => monitoring.LogUnhandledHandlerException(t.Exception), TaskContinuationOptions.OnlyOnFaulted);
                        break;
                }
            }
        }

        /// <summary>
        /// One rolling log under Constants.LOG_PATH; a rolled file is named like
        /// FuelPump.log_01-02-17_1521.log, the pattern the log uploader looks for.
        /// </summary>
        private static void ConfigureLogging()
        {
            var layout = new PatternLayout("%date{yyyy-MM-dd HH:mm:ss.fff} %shortlevel [%thread] %logger - %nocolon%newline%exception");
            layout.AddConverter("shortlevel", typeof(ShortLogLevelConverter));
            layout.AddConverter("nocolon", typeof(ReplaceColonConverter));
            layout.ActivateOptions();

            var appender = new FuelRollingFileAppender
            {
                File = Path.Combine(Constants.LOG_PATH, "FuelPump.log"),
                AppendToFile = true,
                RollingStyle = RollingFileAppender.RollingMode.Date,
                DatePattern = "_MM-dd-yy_HHmm'.log'",
                StaticLogFileName = true,
                Layout = layout
            };
            appender.ActivateOptions();
            BasicConfigurator.Configure(appender);
        }
    }
}
