using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

// The tests change the working folder and use ports: they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DoubleDataGenerate.Tests
{
    /// <summary>
    /// Each test runs in a new temporary working folder.
    /// </summary>
    public class WorkFolder : IDisposable
    {
        readonly string oldFolder = Environment.CurrentDirectory;
        protected readonly string folder = Directory.CreateTempSubdirectory("ddgen").FullName;

        // Each running DDGen holds a pool thread in its loop; the servers and clients of a test
        // share the pool with them.
        static WorkFolder() => ThreadPool.SetMinThreads(32, 32);

        public WorkFolder()
        {
            Environment.CurrentDirectory = folder;
        }

        public virtual void Dispose()
        {
            Environment.CurrentDirectory = oldFolder;
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// A port of 127.0.0.1 that nothing listens on now.
        /// </summary>
        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static void WaitFor(Func<bool> done, int seconds = 10)
        {
            for (int i = 0; i < seconds * 10 && !done(); i++)
                Thread.Sleep(100);
            Assert.True(done());
        }
    }
}
