/*
 * Keeps one client running per user. The first start holds a named mutex, listens on a named pipe
 * and runs the application; a later start sends its arguments down the pipe, where the running
 * client takes them (IActivatable.Activate), and ends. ForceRun hands the arguments over the same
 * way (a restart or elevation relaunch tells the running client to shut down) and runs once that
 * client has let go of the mutex, or has not within ShutdownWait.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using Dratavo.Logging;

namespace Dratavo.Radium.Utilities
{
    /// <summary>An application that runs once and takes the arguments of later starts.</summary>
    public interface IActivatable
    {
        void Activate(ReadOnlyCollection<string> args);

        int Run();
    }

    public class SingleInstanceManager<T> where T : IActivatable, new()
    {
        private static readonly LogCategory Logger = new LogCategory("SingleInstanceManager");
        private static readonly TimeSpan ShutdownWait = TimeSpan.FromSeconds(30);
        private static readonly string Name = RadiumApp.ApplicationTitle + "-" + Environment.UserName;
        private static readonly string MutexName = @"Local\" + Name;

        public void Run(string[] args)
        {
            using (var mutex = new Mutex(true, MutexName, out var first))
            {
                if (!first)
                {
                    Logger.Info("Already running: handing the arguments over.");
                    Send(args);
                    return;
                }

                RunApplication();
            }
        }

        public static void ForceRun(string[] args)
        {
            using (var mutex = new Mutex(false, MutexName))
            {
                Send(args);
                try
                {
                    if (!mutex.WaitOne(ShutdownWait))
                    {
                        Logger.Warn("The running client did not exit; running anyway.");
                    }
                }
                catch (AbandonedMutexException)
                {
                    // The running client ended without releasing it: it is ours now.
                }

                RunApplication();
            }
        }

        private static void RunApplication()
        {
            var application = new T();
            new Thread(() => Listen(application)) { IsBackground = true, Name = "SingleInstanceListener" }.Start();
            application.Run();
        }

        private static void Listen(T application)
        {
            while (true)
            {
                try
                {
                    using (var pipe = new NamedPipeServerStream(Name, PipeDirection.In, NamedPipeServerStream.MaxAllowedServerInstances))
                    {
                        pipe.WaitForConnection();
                        var args = new StreamReader(pipe).ReadToEnd().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                        application.Activate(new ReadOnlyCollection<string>(args));
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                    Thread.Sleep(1000);
                }
            }
        }

        private static void Send(string[] args)
        {
            try
            {
                using (var pipe = new NamedPipeClientStream(".", Name, PipeDirection.Out))
                {
                    pipe.Connect(5000);
                    using (var writer = new StreamWriter(pipe))
                    {
                        writer.Write(string.Join("\n", args));
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "The running client could not be reached.");
            }
        }
    }
}
