/*
 * Starts one STA thread that runs a WPF dispatcher for the whole app, lets callers marshal work
 * onto it, and shuts it down on Dispose or when a shutdown message arrives. Launching blocks the
 * caller until the dispatcher is pumping and its error handlers are attached, so GlobalDispatcher
 * is set by the time it returns. Invoke and InvokeAsync use GlobalDispatcher without a null check,
 * so the launch must come first.
 */
using Amazon.MCP.Common.Contracts;
using Amazon.MCP.Common.Messages;
using Serilog;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace Amazon.MCP.Plugin.UiCore
{
    public class UiCoreWpf : IUiCore, IDisposable, IStartablePostContainerBuild
    {
        #region Properties
        
        private IMessengerHub _hub;
        public Thread WpfThread { get; private set; }
        public Dispatcher GlobalDispatcher { get; private set; }
        private readonly IAppConfigPlugin _config;
        private ICrashDumper _crashDumper;

        #endregion Properties

        public UiCoreWpf(IMessengerHub hub, IAppConfigPlugin config, ICrashDumper crashDumper)
        {
            _hub = hub;
            _config = config;
            _crashDumper = crashDumper;
        }

        /// <summary>
        /// Main entry point for starting the WPF thread once the container is built.
        /// </summary>
        public void StartPostContainerBuild()
        {
            LaunchWpfThreadIfNotRunning();
        }

        /// <summary>
        /// Launches and finalizes processing dependencies to setup WPF.
        /// </summary>
        public void LaunchWpfThreadIfNotRunning()
        {
            Log.Information("UiCoreWpf.LaunchWpfThreadIfNotRunning() BEGIN");

            // WpfThread is never cleared, so after the first launch every later call does nothing,
            // even once the dispatcher has shut down.
            if (WpfThread == null)
            {
                Log.Information("UiCoreWpf.LaunchWpfThreadIfNotRunning() THREAD START");
                // Listen for a shutdown event and close things down.
                _hub.Subscribe<FuelShutdownMessage>((FuelShutdownMessage message) =>
                {
                    Log.Information($"WPF shutdown from '{message}'");
                    Environment.ExitCode = message.ExitCode;
                    // Shutting down the dispatcher makes Dispatcher.Run return, which lets the UI
                    // thread finish.
                    Dispose();
                });

                var wpfReady = new ManualResetEvent(false);
                WpfThread = new Thread(() =>
                {
                    // The timer is created on the new thread, so it belongs to that thread's
                    // dispatcher. Its zero-interval tick fires only once Dispatcher.Run below is
                    // pumping, and the tick stops the timer, so this setup runs once.
                    DispatcherTimer timer = new DispatcherTimer();
                    timer.Interval = TimeSpan.Zero;

                    timer.Tick += (obj, args) =>
                    {
                        GlobalDispatcher = Dispatcher.FromThread(WpfThread);
                        GlobalDispatcher.UnhandledException += (dSender, dArgs) =>
                        {
                            var message = $"Unhandled Base Dispatcher Exception: sender '{dSender}' detail '{dArgs.Exception}', handled: '{dArgs.Handled}'";
                            Log.Fatal(dArgs.Exception, message);
                            // Handled is left unchanged, and the log is flushed so the fatal entry
                            // reaches its sinks.
                            Log.CloseAndFlush();
                        };

                        if (_crashDumper != null)
                        {
                            GlobalDispatcher.UnhandledException += (dSender, dArgs) =>
                            {
                                _crashDumper?.InvokeExternalUnhandledException(dSender, dArgs.Exception);
                            };
                        }

                        wpfReady.Set();
                        timer.Stop();
                    };
                    
                    timer.Start();

                    Dispatcher.Run();
                });

                WpfThread.SetApartmentState(ApartmentState.STA);
                WpfThread.Name = "UiCore WPF";
                WpfThread.Start();

                Log.Information("UiCoreWpf.LaunchWpfThreadIfNotRunning() THREAD WAIT");
                // Blocks until the tick has captured GlobalDispatcher and attached the handlers.
                wpfReady.WaitOne();
                Log.Information("UiCoreWpf.LaunchWpfThreadIfNotRunning() THREAD END");
            }

            Log.Information("UiCoreWpf.LaunchWpfThreadIfNotRunning() END");
        }

        public void Invoke(Action action)
        {
            // Runs synchronously on the UI thread, and throws if called before the launch, while
            // GlobalDispatcher is still null.
            GlobalDispatcher.Invoke(action);
        }

        public async Task InvokeAsync(Action action)
        {
            // Once shutdown has begun, the action is dropped without notice and the task completes
            // at once, instead of being queued.
            if (GlobalDispatcher.HasShutdownStarted || GlobalDispatcher.HasShutdownFinished)
            {
                return;
            }

            await GlobalDispatcher.InvokeAsync(action);
        }

        public async void ClearCookies()
        {
        }

        public void Dispose()
        {
            // GlobalDispatcher is null before the launch, so disposing then does nothing.
            GlobalDispatcher?.InvokeShutdown();
        }
    }
}
