using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Communications;
using FendabexDevice;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CydeVik.Tests
{
    /// <summary>
    /// A FENDABEXClient over a TCP connection accepted from the stand-in device on 127.0.0.1, made
    /// as TCPCommServer makes it. The session does ControlCenter.RegisterClient's part: it
    /// activates the client once the client is identified, and sets the given working mode then,
    /// before the status monitoring goes on, as the Device Settings window sets SystemSetup before
    /// it is used.
    /// </summary>
    internal sealed class DeviceSession : IDisposable
    {
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly List<FENDABEXClient> clients = new List<FENDABEXClient>();
        private readonly TCPCommServer server;
        private readonly WorkingMode workingMode;

        public DeviceSession(DeviceOptions options, WorkingMode workingMode = WorkingMode.Idle)
        {
            this.workingMode = workingMode;
            listener.Start();
            options.Host = "127.0.0.1";
            options.Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            server = new TCPCommServer(options.Port);
            Device = new StandInDevice(options);
            Device.Start();
            Client = Accept();
        }

        public StandInDevice Device { get; private set; }

        public FENDABEXClient Client { get; private set; }

        /// <summary>
        /// Takes the device's next connection and waits until its client is identified.
        /// </summary>
        public FENDABEXClient Accept()
        {
            Task<TcpClient> accept = listener.AcceptTcpClientAsync();
            Assert.True(accept.Wait(10000), "The device did not connect.");
            var client = new FENDABEXClient(accept.Result, server);
            clients.Add(client);
            var identified = new ManualResetEventSlim();
            client.Identified += sender =>
            {
                client.WorkingMode = workingMode;
                client.SetActive(true);
                identified.Set();
            };
            Assert.True(client.Connect());
            Assert.True(identified.Wait(10000), "The device was not identified.");
            return client;
        }

        public void Dispose()
        {
            foreach (FENDABEXClient client in clients)
            {
                client.Disconnect();
                client.Dispose();
            }
            Device.Dispose();
            listener.Stop();
        }

        public static void WaitUntil(Func<bool> condition, string what, int milliseconds = 5000)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.ElapsedMilliseconds < milliseconds, "Timed out waiting for " + what);
                Thread.Sleep(20);
            }
        }
    }
}
