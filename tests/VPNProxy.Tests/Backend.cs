using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using ApiServer;
using VPNProxy.Properties;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VPNProxy.Tests
{
    /// <summary>
    /// The stand-in backend on a loopback port, shared by the tests, and the program's host setting.
    /// </summary>
    static class Backend
    {
        private static BackendServer server;
        private static string host;

        public static BackendServer Start()
        {
            if (server == null)
            {
                int port = FreePort();
                server = new BackendServer();
                server.Start(port);
                host = $"http://127.0.0.1:{port}";
            }
            Settings.Default.ApiHost = host;
            return server;
        }

        /// <summary>
        /// Points the program at a port where nothing listens.
        /// </summary>
        public static void Absent()
        {
            Settings.Default.ApiHost = $"http://127.0.0.1:{FreePort()}";
        }

        public static async Task<T> Within<T>(Task<T> task, int seconds = 20)
        {
            Assert.Same(task, await Task.WhenAny(task, Task.Delay(seconds * 1000)));
            return await task;
        }

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
