using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Communications;
using FendabexDevice;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CydeVik.Tests
{
    /// <summary>
    /// A FENDABEXClient over a TCP connection accepted from the stand-in device on 127.0.0.1, made
    /// as TCPCommServer makes it. The session does ControlCenter.RegisterClient's part: it
    /// activates the client once the client is identified.
    /// </summary>
    internal sealed class DeviceSession : IDisposable
    {
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly ManualResetEventSlim identified = new ManualResetEventSlim();

        public DeviceSession(DeviceOptions options)
        {
            listener.Start();
            options.Host = "127.0.0.1";
            options.Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            Device = new StandInDevice(options);
            Device.Connect();

            Client = new FENDABEXClient(listener.AcceptTcpClient(), new TCPCommServer(options.Port));
            Client.Identified += sender =>
            {
                Client.SetActive(true);
                identified.Set();
            };
            Assert.True(Client.Connect());
            Assert.True(identified.Wait(10000), "The device was not identified.");
        }

        public StandInDevice Device { get; private set; }

        public FENDABEXClient Client { get; private set; }

        public void Dispose()
        {
            Client.Disconnect();
            Client.Dispose();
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
