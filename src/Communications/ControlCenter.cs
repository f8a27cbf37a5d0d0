/*
 * Keeps the single application-wide session: one communication server chosen from the connection
 * settings, an observable list with one row per registered client, and the rows the user has
 * selected. Clients come in through RegisterClient and leave through UnregisterClient or
 * CleanupRemovePendingClients. Status updates from clients go through RefreshClient, which finds
 * the row on the UI dispatcher and raises SelectionChanged again when that row is selected. A lock
 * state or a name is written to the row, to the client and to the stored ClientInfo, and the
 * client settings file is saved straight after.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using ApplicationSettings;
using Connectivity;
using ControlPanels;

namespace Communications
{
    /// <summary>
    /// Holds the running session, the device list and the selection. The list, the selection and
    /// the events belong to the UI thread; calls from a client's monitoring thread are passed on
    /// to the UI dispatcher.
    /// </summary>
    public sealed class ControlCenter
    {
        public delegate void ClientAddedDelegate(object sender, FENDABEXClient client);
        public delegate void NameChangedDelegate(object sender, FENDABEXClient client);
        public delegate void SelectionChangedDelegate(object sender, List<StatusListItem> selectedItems);
        public delegate void InputSignalChangedDelegate(object sender, InputSignalSettingsChangedInfo info);

        public event ClientAddedDelegate ClientAdded;
        public event NameChangedDelegate NameChanged;
        public event SelectionChangedDelegate SelectionChanged;
        public event InputSignalChangedDelegate InputSignalChanged;

        /// <summary>
        /// The static initializer creates the only instance, and the constructor is private, so
        /// Instance is the only way to reach it.
        /// </summary>
        private static readonly ControlCenter instance = new ControlCenter();

        private readonly object systemSetupLock = new object();
        private FENDABEXCommServer server;
        /// <summary>
        /// This is never null, because UpdateItemSelection replaces null with an empty list, so the
        /// Contains and Remove calls on it need no check.
        /// </summary>
        private List<StatusListItem> selectedItems = new List<StatusListItem>();

        private ControlCenter()
        {
            StatusList = new ObservableCollection<StatusListItem>();
        }

        public static ControlCenter Instance
        {
            get { return instance; }
        }

        /// <summary>
        /// Taken around every change of a client's working mode and every device setup command.
        /// </summary>
        public object SystemSetupLock
        {
            get { return systemSetupLock; }
        }

        public bool IsRunning
        {
            // This is false before Start, after Stop, and also when a server object exists but
            // reports that it is not running.
            get { return server != null && server.IsRunning; }
        }

        public ObservableCollection<StatusListItem> StatusList { get; private set; }

        /// <summary>
        /// The server follows Settings.Connection. A failure to start is thrown to the caller and
        /// leaves the session stopped.
        /// </summary>
        public void Start()
        {
            // A second Start while running keeps the current server and ignores any change made to
            // Settings.Connection since the first one.
            if (IsRunning)
            {
                return;
            }

            FENDABEXCommServer newServer;
            if (Settings.Connection.ConnectionType == ConnectionType.Network)
            {
                newServer = new TCPCommServer(Settings.Connection.NetworkServerPort);
            }
            else
            {
                newServer = new SerialCommServer(Settings.Connection.SerialPortName);
            }

            // If StartService throws, newServer is never stored, and the exception reaches the
            // caller.
            newServer.StartService();
            server = newServer;
        }

        public void Stop()
        {
            if (server == null)
            {
                return;
            }

            server.StopService();
            server = null;

            // The rows refer to clients of the stopped server, so they are removed, and the empty
            // selection is announced through SelectionChanged.
            StatusList.Clear();
            UpdateItemSelection(null);
        }

        public void Take(ulong outputChFlag, int inputCh)
        {
            if (server != null)
            {
                server.Take(outputChFlag, inputCh);
            }
        }

        public void SetOutputOff(ulong outputChFlag)
        {
            if (server != null)
            {
                server.SetOutputOff(outputChFlag);
            }
        }

        public void SetFrontLockState(bool isOn)
        {
            if (server != null)
            {
                server.SetFrontLockState(isOn);
            }
        }

        /// <summary>
        /// Null when none of the selected clients belongs to the server.
        /// </summary>
        public List<FENDABEXClient> GetSelectedClients(FENDABEXCommServer server)
        {
            // The filter is on Owner, so when the selection holds clients of several servers, only
            // those of the given server come back. Example: two selected rows whose clients both
            // belong to another server give null, not an empty list.
            List<FENDABEXClient> clients = selectedItems.Select(x => x.Client).Where(x => x.Owner == server).ToList();
            return (clients.Count == 0) ? null : clients;
        }

        /// <summary>
        /// Activating the client lets it take commands and poll its status.
        /// </summary>
        public void RegisterClient(FENDABEXClient client)
        {
            client.SetActive(true);

            StatusListItem item = FindItem(client);
            // A row that already exists for this client is updated in place, so the list never
            // gets a second row for it.
            if (item == null)
            {
                StatusList.Add(new StatusListItem(client));
            }
            else
            {
                item.Update(client);
            }

            var handler = ClientAdded;
            if (handler != null)
            {
                handler(this, client);
            }
        }

        public void UnregisterClient(FENDABEXClient client)
        {
            // The client is deactivated before the lookup, so this also happens when no row is
            // found and the method returns early.
            client.SetActive(false);

            StatusListItem item = FindItem(client);
            if (item == null)
            {
                return;
            }

            StatusList.Remove(item);
            // SelectionChanged is raised only when the removed row was part of the selection.
            if (selectedItems.Remove(item))
            {
                OnSelectionChanged();
            }
        }

        public void UpdateItemSelection(List<StatusListItem> selectedItems)
        {
            // The caller's list itself is kept, not a copy, so later changes to that list change
            // the selection without raising an event.
            this.selectedItems = selectedItems ?? new List<StatusListItem>();
            OnSelectionChanged();
        }

        /// <summary>
        /// With alsoFromStatusList, the rows of clients that are no longer registered go too.
        /// </summary>
        public void CleanupRemovePendingClients(bool alsoFromStatusList)
        {
            if (server != null)
            {
                server.CleanupRemovePendingClients();
            }

            if (!alsoFromStatusList)
            {
                return;
            }

            // ToList takes a snapshot first, because removing from StatusList while enumerating it
            // would throw. Unlike UnregisterClient, removing rows from the selection here raises
            // no SelectionChanged.
            foreach (StatusListItem item in StatusList.Where(x => !x.Client.IsActive).ToList())
            {
                StatusList.Remove(item);
                selectedItems.Remove(item);
            }
        }

        public void UpdateClientSettings(FENDABEXClient client)
        {
            // Each of these Update methods does the same thing: any kind of change refreshes the
            // client's row through RefreshClient.
            RefreshClient(client);
        }

        public void UpdateOutputChannelSettings(FENDABEXClient client)
        {
            RefreshClient(client);
        }

        public void UpdateNetworkSettings(FENDABEXClient client)
        {
            RefreshClient(client);
        }

        public void UpdateSystemStatus(FENDABEXClient client)
        {
            RefreshClient(client);
        }

        public void UpdateOutputFormatSettings(FENDABEXClient client)
        {
            RefreshClient(client);
        }

        public void UpdateInputSignalStatus(FENDABEXClient client, InputSignalSettingsChangedInfo info)
        {
            // This is sent to the UI thread because the list and the selection belong to it. The
            // event fires only for a registered client whose row is selected, and the handler is
            // read inside the queued action.
            Application.Current.Dispatcher.BeginInvoke((Action)(() =>
            {
                StatusListItem item = FindItem(client);
                var handler = InputSignalChanged;
                if (item != null && selectedItems.Contains(item) && handler != null)
                {
                    handler(this, info);
                }
            }));
        }

        public void SetLockState(StatusListItem item, bool isLocked)
        {
            SetLockState(new List<StatusListItem>() { item }, isLocked);
        }

        /// <summary>
        /// The selection is announced again, so the control panel can disable a locked device's
        /// channels.
        /// </summary>
        public void SetLockState(List<StatusListItem> items, bool isLocked)
        {
            // The row, the client and the stored ClientInfo are all set while holding the settings
            // lock. The file is saved below, after the lock is released.
            lock (Settings.ClientSettings.LockObj)
            {
                foreach (StatusListItem item in items)
                {
                    item.IsLocked = isLocked;
                    item.Client.IsLocked = isLocked;
                    FindClientInfo(item.Client).IsLocked = isLocked;
                }
            }
            Settings.ClientSettings.Save(PathInfo.ClientSettingsPath);

            OnSelectionChanged();
        }

        /// <summary>
        /// An empty name stands for the default name of the device's frame ID.
        /// </summary>
        public void UpdateName(StatusListItem item, string name)
        {
            FENDABEXClient client = item.Client;
            // The stored ClientInfo.Name below gets the name exactly as given, so an empty name is
            // stored as empty and not as the default alias shown here.
            client.Alias = string.IsNullOrEmpty(name) ? FENDABEXClient.GetDefaultClientName(client.FrameId.Value) : name;
            item.Name = client.Alias;

            lock (Settings.ClientSettings.LockObj)
            {
                FindClientInfo(client).Name = name;
            }
            Settings.ClientSettings.Save(PathInfo.ClientSettingsPath);

            var handler = NameChanged;
            if (handler != null)
            {
                handler(this, client);
            }
        }

        private StatusListItem FindItem(FENDABEXClient client)
        {
            return StatusList.FirstOrDefault(x => x.Client == client);
        }

        /// <summary>
        /// Identify stores every identified device, so the entry is normally there. Callers hold
        /// ClientSettings.LockObj.
        /// </summary>
        private static ClientInfo FindClientInfo(FENDABEXClient client)
        {
            // Entries are matched by MAC address. When no entry exists, a new one holding only the
            // MAC is appended, so the caller's change still has an entry to go into.
            int index = Settings.ClientSettings.FindIndex(client.MacAddress);
            if (index >= 0)
            {
                return Settings.ClientSettings.GetAt(index);
            }

            ClientInfo clientInfo = new ClientInfo();
            clientInfo.MacAddress = client.MacAddress.ToString();
            Settings.ClientSettings.Add(clientInfo);
            return clientInfo;
        }

        /// <summary>
        /// Runs on the UI dispatcher. A selected client's panels are refreshed through
        /// SelectionChanged.
        /// </summary>
        private void RefreshClient(FENDABEXClient client)
        {
            // Clients call this from their monitoring threads. BeginInvoke queues the work and
            // returns at once, so the row is refreshed later on the UI thread.
            Application.Current.Dispatcher.BeginInvoke((Action)(() =>
            {
                StatusListItem item = FindItem(client);
                // A client that was unregistered before the queued action ran has no row and is
                // ignored.
                if (item == null)
                {
                    return;
                }

                item.Update(client);
                if (selectedItems.Contains(item))
                {
                    OnSelectionChanged();
                }
            }));
        }

        private void OnSelectionChanged()
        {
            var handler = SelectionChanged;
            if (handler != null)
            {
                // Handlers get the live selection list, not a copy, so they see any later changes
                // to it.
                handler(this, selectedItems);
            }
        }
    }
}
