/*
 * xUnit collection fixture shared by the "server" tests, with test parallelization turned off for
 * the whole assembly. The constructor stops any running EI server processes and reserves a free
 * loopback port. Setup and NewEI build a Params document from UserPath and that port, and Dispose
 * stops the server again.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using cyredex;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace cyredex.Tests
{
    [CollectionDefinition("server")]
    public class ServerCollection : ICollectionFixture<ServerFixture> { }

    /// <summary>
    /// Setup for the tests: UserPath is the stand-in's folder and EiPort a free port; the library
    /// starts the stand-in itself, and the fixture stops it at the end.
    /// </summary>
    public class ServerFixture : IDisposable
    {
        /// <summary>
        /// UserPath is read from the AssemblyMetadata attribute keyed "UserPath", and First throws
        /// if the assembly lacks it.
        /// </summary>
        internal static readonly string UserPath = typeof(ServerFixture).Assembly
            .GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "UserPath").Value;
        internal readonly int Port;

        public ServerFixture()
        {
            Stop();
            // Binding port 0 lets the system choose a free port. The listener is stopped at once
            // so the port is open for the server to bind.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
        }

        internal string Setup(string extraParams = "")
        {
            // extraParams is inserted as raw text inside the Params element, so it must consist of
            // well-formed attributes.
            return $"<Document><Params UserPath=\"{UserPath}\" EiPort=\"{Port}\" StoreName=\"Test Store\" {extraParams} /></Document>";
        }

        internal EasyIntegrator NewEI(string extraParams = "")
        {
            var ei = new EasyIntegrator();
            Assert.True(ei.LoadSetup(Setup(extraParams)));
            return ei;
        }

        internal static Process[] Servers()
        {
            return Process.GetProcessesByName(Proxy.EISERVER);
        }

        internal static void Stop()
        {
            new EasyIntegrator().StopEIServer();
            // Waits up to five seconds (50 × 100 ms) for every process named Proxy.EISERVER to
            // exit.
            for (int i = 0; i < 50 && Servers().Length > 0; i++)
                Thread.Sleep(100);
        }

        public void Dispose()
        {
            Stop();
        }
    }
}
