// Stand-in for a FENDABEX routing switcher, for running and testing CydeVik without the hardware.
// It is not the device's software: it was written from the program's own client code.
using System;
using System.Threading;

namespace FendabexDevice
{
    /// <summary>
    /// Plays one routing switcher against the program's server until Ctrl+C. Like a unit, it
    /// connects again about once a second while it has no connection.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Exit codes: 0 after Ctrl+C, 2 on a bad command line.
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
                Console.WriteLine(
                    "Stand-in FENDABEX routing switcher (model {0}, frame ID {1}, MAC {2}) for {3}:{4}. Ctrl+C stops it.",
                    options.ModelId, options.FrameId, BitConverter.ToString(options.Mac), options.Host, options.Port);

                Console.CancelKeyPress += (sender, e) =>
                {
                    e.Cancel = true;
                    device.Close();
                };
                device.Start();
                device.WaitUntilClosed(Timeout.Infinite);
            }
            return 0;
        }
    }
}
