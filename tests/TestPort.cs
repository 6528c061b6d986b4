using System;
using System.Net;
using System.Net.Sockets;

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Method)]
    internal sealed class ModuleInitializerAttribute : Attribute
    {
    }
}

namespace Tests
{
    internal static class TestPort
    {
        /// <summary>
        /// The tests' stand-in server, and the programs they start, use a free port of their own,
        /// so that a stand-in server already running here is left alone.
        /// </summary>
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void UseAFreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Environment.SetEnvironmentVariable("STANDIN_SERVER_URL", $"http://127.0.0.1:{port}/");
            // The plug-ins wait on tasks from pool threads; on a machine of two cores the pool
            // would start the threads they wait for only slowly.
            System.Threading.ThreadPool.SetMinThreads(32, 32);
        }
    }
}
