/*
 * Holds the connection choice, the serial port name and the network server port, and keeps them in
 * an XML file through XmlHelper. When reading fails, Load gives either null or the values from
 * LoadDefault, and Save creates the target folder before writing. Clone and Equals let a caller
 * edit a copy and compare it with the current settings, and equality covers all three properties.
 */
using System;
using Connectivity;
using Utilities;

namespace ApplicationSettings
{
    [Serializable]
    public sealed class ConnectionSettings : ISettings, ICloneable, IEquatable<ConnectionSettings>
    {
        public ConnectionSettings()
        {
        }

        /// <summary>
        /// LoadDefault uses this port. A default-constructed instance keeps NetworkServerPort at 0
        /// until LoadDefault is called.
        /// </summary>
        const int DefaultNetworkServerPort = 5000;

        public ConnectionType ConnectionType { get; set; }
        public string SerialPortName { get; set; }
        public int NetworkServerPort { get; set; }

        /// <summary>
        /// Any failure while reading gives null, or the default settings when loadDefaultIfFails
        /// is set.
        /// </summary>
        public static ConnectionSettings Load(string filePathName, bool loadDefaultIfFails = false)
        {
            try
            {
                return XmlHelper.XmlDeserializeFromFile<ConnectionSettings>(filePathName);
            }
            catch (Exception)
            {
                // Every exception ends here, whether the file is missing or the document is
                // malformed, so callers cannot tell these cases apart.
                if (loadDefaultIfFails)
                {
                    ConnectionSettings defSettings = new ConnectionSettings();

                    defSettings.LoadDefault();

                    return defSettings;
                }

                return null;
            }
        }

        public void LoadDefault()
        {
            ConnectionType = ConnectionType.Serial;
            SerialPortName = "COM1";
            NetworkServerPort = DefaultNetworkServerPort;
        }

        /// <summary>
        /// Creates the target directory first, so the file can be written on first save.
        /// </summary>
        public void Save(string filePathName)
        {
            string directoryPath = System.IO.Path.GetDirectoryName(filePathName);

            // A plain file name has no directory part and is saved in the current directory.
            if (directoryPath.Length != 0 && ! System.IO.Directory.Exists(directoryPath))
                System.IO.Directory.CreateDirectory(directoryPath);

            XmlHelper.XmlSerializeToFile<ConnectionSettings>(filePathName, this);
        }

        public object Clone()
        {
            // A shallow copy is enough here because the three properties are an enum, an int and
            // an immutable string, so changing the clone leaves this instance as it was.
            return this.MemberwiseClone();
        }

        public bool Equals(ConnectionSettings other)
        {
            if (other == null)
                return false;

            return this.ConnectionType == other.ConnectionType &&
                this.SerialPortName == other.SerialPortName &&
                this.NetworkServerPort == other.NetworkServerPort;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as ConnectionSettings);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
