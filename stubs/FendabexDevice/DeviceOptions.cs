// Stand-in for a FENDABEX routing switcher, for running and testing CydeVik without the hardware.
// It is not the device's software: it was written from the program's own client code.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace FendabexDevice
{
    /// <summary>
    /// What the stand-in plays: which device it is, what its inputs carry, which update files it
    /// holds and where the program's server is.
    /// </summary>
    public sealed class DeviceOptions
    {
        #region Options

        /// <summary>
        /// Host of the program's server. Also the first server IP the device reports, when it is
        /// an IP address.
        /// </summary>
        public string Host = "127.0.0.1";

        /// <summary>
        /// Port of the program's server. Also the first server port the device reports.
        /// </summary>
        public int Port = 5000;

        /// <summary>
        /// The device's own frame ID, put in [3] of every reply.
        /// </summary>
        public byte FrameId = 0;

        /// <summary>
        /// The model it plays. Its protocol version, SDI and HDMI inputs and monitor output follow
        /// from it, as the program's FENDABEXProfile has them.
        /// </summary>
        public byte ModelId = 1;

        public byte[] Mac = { 0x02, 0x00, 0x00, 0x00, 0x00, 0x01 };

        /// <summary>
        /// Device input -> signal type (0 SD, 1 480p, 2 HD, 3 3G). Inputs not listed carry no
        /// signal.
        /// </summary>
        public Dictionary<int, byte> Signals;

        /// <summary>
        /// Device inputs whose HDCP flag is on.
        /// </summary>
        public HashSet<int> HdcpInputs;

        /// <summary>
        /// Whether a reference signal is present (reported in the status reply).
        /// </summary>
        public bool ReferenceSignal;

        /// <summary>
        /// Version of the firmware update file it holds; null means no firmware update file.
        /// </summary>
        public Version UpdateFirmware;

        /// <summary>
        /// Version of the PLD update file it holds; null means no PLD update file.
        /// </summary>
        public byte? UpdatePld;

        /// <summary>
        /// How long an update runs, from the start command to the restart. The default leaves the
        /// last 10% (Booting) and the 10% before it (PLDUpdateEnded) long enough for the program's
        /// 500 ms PLD polling to see one of them before the connection drops.
        /// </summary>
        public int UpdateMilliseconds = 5000;

        #endregion

        #region Command line

        public const string Usage =
            "FendabexDevice [--host H] [--port N] [--frame N] [--model N] [--mac 02:00:00:00:00:01]\n" +
            "               [--signal 0,1:3,9] [--hdcp 9] [--reference] [--update-fw 2.1]\n" +
            "               [--update-pld 0x18] [--update-ms N]\n" +
            "  --model   model ID; its protocol, SDI and HDMI inputs and monitor output follow from it\n" +
            "  --signal  device inputs carrying a signal, each N (HD) or N:TYPE (0 SD, 1 480p, 2 HD, 3 3G)\n" +
            "  --hdcp    device inputs whose HDCP flag is on\n" +
            "  --update-fw / --update-pld  versions of the update files it holds (none by default)\n" +
            "  --update-pld  N is decimal, 0xN hex; the program shows PLD versions in hex: 0x18 (24) shows as 18\n" +
            "It connects to the server again about once a second whenever the connection is down,\n" +
            "and after an update it restarts as a unit does; Ctrl+C stops it.";

        /// <summary>
        /// Reads the command line. Throws ArgumentException on an unknown option or a bad value.
        /// </summary>
        public static DeviceOptions Parse(string[] args)
        {
            var options = new DeviceOptions();
            for (int i = 0; i < args.Length; i++)
            {
                string name = args[i];
                if (name == "--reference")
                {
                    options.ReferenceSignal = true;
                    continue;
                }
                if (i + 1 >= args.Length)
                {
                    throw new ArgumentException(string.Format("{0} needs a value, or is unknown.", name));
                }
                string value = args[++i];

                switch (name)
                {
                    case "--host":
                        options.Host = value;
                        break;
                    case "--port":
                        options.Port = ParseInt(name, value, 1, 65535);
                        break;
                    case "--frame":
                        options.FrameId = (byte)ParseInt(name, value, 0, 15);
                        break;
                    case "--model":
                        options.ModelId = (byte)ParseInt(name, value, 0, 255);
                        break;
                    case "--mac":
                        options.Mac = ParseMac(value);
                        break;
                    case "--signal":
                        options.Signals = new Dictionary<int, byte>();
                        foreach (string item in SplitList(value))
                        {
                            string[] parts = item.Split(':');
                            int input = ParseInt(name, parts[0], 0, 15);
                            byte type = 2;
                            if (parts.Length > 2)
                            {
                                throw new ArgumentException(string.Format("{0}: bad entry '{1}'.", name, item));
                            }
                            if (parts.Length == 2)
                            {
                                type = (byte)ParseInt(name, parts[1], 0, 254);
                            }
                            options.Signals[input] = type;
                        }
                        break;
                    case "--hdcp":
                        options.HdcpInputs = new HashSet<int>();
                        foreach (string item in SplitList(value))
                        {
                            options.HdcpInputs.Add(ParseInt(name, item, 0, 15));
                        }
                        break;
                    case "--update-fw":
                        Version version;
                        if (!Version.TryParse(value, out version) || version.Major > 255 || version.Minor > 255)
                        {
                            throw new ArgumentException(string.Format("{0}: '{1}' is not a version like 2.1.", name, value));
                        }
                        options.UpdateFirmware = new Version(version.Major, version.Minor);
                        break;
                    case "--update-pld":
                        options.UpdatePld = (byte)ParseInt(name, value, 0, 255);
                        break;
                    case "--update-ms":
                        options.UpdateMilliseconds = ParseInt(name, value, 0, 600000);
                        break;
                    default:
                        throw new ArgumentException(string.Format("Unknown option {0}.", name));
                }
            }
            return options;
        }

        /// <summary>
        /// Decimal, or hexadecimal with a 0x prefix, within min..max.
        /// </summary>
        private static int ParseInt(string name, string text, int min, int max)
        {
            int value;
            bool ok;
            if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            {
                ok = int.TryParse(text.Substring(2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out value);
            }
            else
            {
                ok = int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
            }
            if (!ok || value < min || value > max)
            {
                throw new ArgumentException(string.Format("{0}: '{1}' is not a number from {2} to {3}.", name, text, min, max));
            }
            return value;
        }

        /// <summary>
        /// Six hex bytes separated by ':' or '-'.
        /// </summary>
        private static byte[] ParseMac(string text)
        {
            string[] parts = text.Split(':', '-');
            if (parts.Length != 6)
            {
                throw new ArgumentException(string.Format("--mac: '{0}' is not six bytes like 02:00:00:00:00:01.", text));
            }
            var mac = new byte[6];
            for (int i = 0; i < 6; i++)
            {
                if (!byte.TryParse(parts[i], NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out mac[i]))
                {
                    throw new ArgumentException(string.Format("--mac: '{0}' is not six bytes like 02:00:00:00:00:01.", text));
                }
            }
            return mac;
        }

        private static string[] SplitList(string text)
        {
            return text.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
        }

        #endregion
    }
}
