// Stand-in for a FENDABEX routing switcher, for running and testing CydeVik without the hardware.
// It is not the device's software: it was written from the program's own client code.
using System;
using System.Net.Sockets;
using System.Threading;

namespace FendabexDevice
{
    /// <summary>
    /// Plays one routing switcher against the program's server until the connection closes.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Exit codes: 0 after the connection has closed, 1 when it could not connect, 2 on a bad
        /// command line.
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length == 1 && (args[0] == "--help" || args[0] == "-h"))
            {
                Console.WriteLine(DeviceOptions.Usage);
                return 0;
            }

            DeviceOptions options;
            try
            {
                options = DeviceOptions.Parse(args);
            }
            catch (ArgumentException e)
            {
                Console.Error.WriteLine(e.Message);
                Console.Error.WriteLine(DeviceOptions.Usage);
                return 2;
            }

            using (var device = new StandInDevice(options))
            {
                try
                {
                    device.Connect();
                }
                catch (SocketException e)
                {
                    Console.Error.WriteLine("Could not connect to {0}:{1}: {2}", options.Host, options.Port, e.Message);
                    return 1;
                }

                Console.WriteLine(
                    "Stand-in FENDABEX routing switcher (model {0}, protocol {1}, frame ID {2}, MAC {3}) connected to {4}:{5}.",
                    options.ModelId, options.ProtocolVersion, options.FrameId, BitConverter.ToString(options.Mac), options.Host, options.Port);

                Console.CancelKeyPress += (sender, e) =>
                {
                    e.Cancel = true;
                    device.Close();
                };
                device.WaitUntilClosed(Timeout.Infinite);
                Console.WriteLine("Connection closed.");
            }
            return 0;
        }
    }
}
