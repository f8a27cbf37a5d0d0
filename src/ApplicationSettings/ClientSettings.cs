using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Xml.Serialization;
using Utilities;

namespace ApplicationSettings
{
    /// <summary>
    /// What is kept of a device between sessions, found again by its MAC address.
    /// </summary>
    [Serializable]
    public class ClientInfo
    {
        /// <summary>
        /// PhysicalAddress.ToString form, e.g. "001A2B3C4D5E".
        /// </summary>
        public string MacAddress { get; set; }

        /// <summary>
        /// Null or empty stands for the default name of the device's frame ID.
        /// </summary>
        public string Name { get; set; }

        public bool IsLocked { get; set; }
    }

    /// <summary>
    /// Callers hold LockObj while they look up and change the list, since devices are identified
    /// on their monitoring threads.
    /// </summary>
    [Serializable]
    public sealed class ClientSettings : ISettings
    {
        private object lockObj = new object();

        public ClientSettings()
            : this(null)
        {
        }

        public ClientSettings(List<ClientInfo> clients)
        {
            Clients = clients ?? new List<ClientInfo>();
        }

        [XmlIgnore]
        public object LockObj
        {
            get { return lockObj; }
        }

        public List<ClientInfo> Clients { get; set; }

        /// <summary>
        /// Any failure while reading gives null, or the default settings when loadDefaultIfFails
        /// is set.
        /// </summary>
        public static ClientSettings Load(string filePathName, bool loadDefaultIfFails = false)
        {
            try
            {
                return XmlHelper.XmlDeserializeFromFile<ClientSettings>(filePathName);
            }
            catch (Exception)
            {
                if (loadDefaultIfFails)
                {
                    ClientSettings defSettings = new ClientSettings(null);

                    defSettings.LoadDefault();

                    return defSettings;
                }

                return null;
            }
        }

        public void LoadDefault()
        {
            Clients = new List<ClientInfo>();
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

            lock (LockObj)
            {
                XmlHelper.XmlSerializeToFile<ClientSettings>(filePathName, this);
            }
        }

        /// <summary>
        /// Returns -1 when no stored device has this MAC address.
        /// </summary>
        public int FindIndex(PhysicalAddress macAddress)
        {
            string mac = macAddress.ToString();
            return Clients.FindIndex(x => string.Equals(x.MacAddress, mac, StringComparison.OrdinalIgnoreCase));
        }

        public ClientInfo GetAt(int index)
        {
            return Clients[index];
        }

        public void RemoveAt(int index)
        {
            Clients.RemoveAt(index);
        }

        public void Add(ClientInfo clientInfo)
        {
            Clients.Add(clientInfo);
        }
    }
}
