/*
 * Base for servers that keep a list of FENDABEXClient connections and keep the ControlCenter
 * registry in step with it. AddClient subscribes to a client's events and connects it. The
 * Identified, error and device-ID handlers then run on the WPF dispatcher under SyncRoot to
 * register, replace or drop clients. A client that is busy when it must go is disconnected but
 * stays in Clients and in a pending list until CleanupRemovePendingClients finds it idle.
 * Subclasses supply the transport and output commands and lock SyncRoot around their own use of
 * Clients.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace Communications
{
    public abstract class FENDABEXCommServer
    {
        /// <summary>
        /// Pending clients stay in this list until cleanup or RemoveAllClients takes them out.
        /// </summary>
        private List<FENDABEXClient> clients = new List<FENDABEXClient>();
        private List<FENDABEXClient> removePendingClients = new List<FENDABEXClient>();
        private object syncRoot = new Object();

        public const int MaxClients = 100;

        public FENDABEXCommServer()
        {
        }

        public bool IsRunning
        {
            get;
            protected set;
        }

        protected List<FENDABEXClient> Clients
        {
            get
            {
                return this.clients;
            }
        }

        protected object SyncRoot
        {
            get
            {
                return this.syncRoot;
            }
        }

        /// <summary>
        /// Walks the pending list backwards. Each idle client, or every client when removeAll is
        /// true, is removed from Clients and disposed; busy ones move into a fresh list that
        /// replaces the old one. Example: pending A (busy) and B (idle) leave B disposed and only A
        /// pending. It takes no lock itself; the handlers here call it inside SyncRoot.
        /// </summary>
        public virtual void CleanupRemovePendingClients(bool removeAll = false)
        {
            List<FENDABEXClient> remainedPendingClients = new List<FENDABEXClient>();
            for (int i = this.removePendingClients.Count - 1; i >= 0; i--)
            {
                FENDABEXClient pendingClient = this.removePendingClients[i];
                if (removeAll == true || pendingClient.IsBusy == false)
                {
                    this.Clients.Remove(pendingClient);
                    pendingClient.Dispose();
                }
                else
                {
                    remainedPendingClients.Add(pendingClient);
                }
            }
            this.removePendingClients.Clear();
            this.removePendingClients = remainedPendingClients;
        }

        public abstract void StartService();

        public abstract void StopService();

        public abstract void Take(ulong outputChFlag, int inputCh);

        public abstract void SetOutputOff(ulong outputChFlag);

        public abstract void SetFrontLockState(bool isOn);

        /// <summary>
        /// InitClient runs first, so a client is subscribed and connected before it appears in
        /// Clients.
        /// </summary>
        protected virtual void AddClient(FENDABEXClient client)
        {
            this.InitClient(client);
            this.Clients.Add(client);
        }

        protected virtual void RemoveClient(FENDABEXClient client)
        {
            this.Clients.Remove(client);
            this.DeinitClient(client);
        }

        protected virtual void InitClient(FENDABEXClient client)
        {
            client.Identified += Client_Identified;
            client.SettingsChanged += Client_SettingsChanged;
            client.CommunicationErrorDetected += Client_CommunicationErrorDetected;
            client.DeviceIdChanged += Client_DeviceIdChanged;
            client.Connect();
        }


        /// <summary>
        /// With dispose false, the client is disconnected but not disposed; the pending list relies
        /// on this until cleanup disposes it. The 500 ms pause runs on the calling thread, which
        /// for the handlers below is the dispatcher thread holding SyncRoot.
        /// </summary>
        protected virtual void DeinitClient(FENDABEXClient client, bool dispose = true)
        {
            client.Identified -= Client_Identified;
            client.SettingsChanged -= Client_SettingsChanged;
            client.CommunicationErrorDetected -= Client_CommunicationErrorDetected;
            client.DeviceIdChanged -= Client_DeviceIdChanged;
            Thread.Sleep(500);

            client.Disconnect();
            if (dispose == true)
            {
                client.Dispose();
            }
        }

        protected virtual void RemoveAllClients()
        {
            // Clients are deinitialised in parallel, so their 500 ms waits can overlap. Pending
            // clients are still in Clients and are covered here too before both lists are emptied.
            Parallel.ForEach(this.Clients, (client) =>
            {
                this.DeinitClient(client);
            });
            this.Clients.Clear();
            this.removePendingClients.Clear();
        }

        /// <summary>
        /// A client that is already pending is ignored, so it is not deinitialised twice.
        /// </summary>
        protected virtual void AddToRemovePendingList(FENDABEXClient client)
        {
            IEnumerable<FENDABEXClient> findClients = 
                from x in this.removePendingClients
                where x == client
                select x;

            if (findClients.Count() != 0)
            {
                return;
            }
            this.DeinitClient(client, false);
            this.removePendingClients.Add(client);
        }

        protected virtual void Client_Identified(object sender)
        {
            // The event may be raised off the UI thread. The work is queued to the application
            // dispatcher and runs later under SyncRoot, the lock the subclass also takes when it
            // adds clients.
            Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, (Action)(() =>
            {
                lock (this.SyncRoot)
                {
                    FENDABEXClient client = sender as FENDABEXClient;
                    // Cleaning up first drops finished pending clients; busy ones that stay pending
                    // are skipped below, so only a registered duplicate is matched.
                    this.CleanupRemovePendingClients();

                    // A duplicate is another non-pending client that FENDABEXClient.IsIdentical
                    // matches with the new one; only the first match is replaced.
                    IEnumerable<FENDABEXClient> duplicatedClients =
                        from x in this.Clients
                        where x != client && !this.removePendingClients.Contains(x) && FENDABEXClient.IsIdentical(x, client)
                        select x;

                    if (duplicatedClients.Count() != 0)
                    {
                        FENDABEXClient duplicatedClient = duplicatedClients.First();
                        // Unregister it before deleting...
                        ControlCenter.Instance.UnregisterClient(duplicatedClient);
                        // SystemSetupLock is taken inside SyncRoot here. The new client takes over
                        // the old one's WorkingMode; the old one is then pended if busy, or
                        // removed and disposed.
                        lock (ControlCenter.Instance.SystemSetupLock)
                        {
                            client.WorkingMode = duplicatedClient.WorkingMode;
                            if (duplicatedClient.IsBusy == true)
                            {
                                this.AddToRemovePendingList(duplicatedClient);
                            }
                            else
                            {
                                this.RemoveClient(duplicatedClient);
                            }
                        }
                    }
                    // The new client is registered whether or not it replaced one. The second
                    // cleanup disposes any pending client that has become idle.
                    ControlCenter.Instance.RegisterClient(client);
                    this.CleanupRemovePendingClients();
                }
            }));
        }


        protected virtual void Client_CommunicationErrorDetected(object sender)
        {
            Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, (Action)(() =>
            {
                lock (this.SyncRoot)
                {
                    FENDABEXClient client = sender as FENDABEXClient;
                    // Unregistered first, then dropped like a replaced duplicate: pended while
                    // busy, otherwise removed and disposed.
                    ControlCenter.Instance.UnregisterClient(client);

                    if (client.IsBusy == true)
                    {
                        this.AddToRemovePendingList(client);
                    }
                    else
                    {
                        this.RemoveClient(client);
                    }
                    this.CleanupRemovePendingClients();
                }
            }));
        }

        protected virtual void Client_DeviceIdChanged(object sender)
        {
            // A device-ID change is treated as a communication error: the client is unregistered
            // and dropped.
            this.Client_CommunicationErrorDetected(sender);
        }

        protected virtual void Client_SettingsChanged(object sender, ClientSettingsChangedEventArgs e)
        {
            // Unlike the other handlers, this runs on the raising thread without the dispatcher or
            // SyncRoot. For Input, e.Data becomes null if it is not an
            // InputSignalSettingsChangedInfo; unknown kinds are ignored.
            switch (e.ChangedSettings)
            {
                case ClientSettingsChangedEventArgs.Settings.All:
                    ControlCenter.Instance.UpdateClientSettings(sender as FENDABEXClient);
                    break;
                case ClientSettingsChangedEventArgs.Settings.Input:
                    ControlCenter.Instance.UpdateInputSignalStatus(sender as FENDABEXClient, e.Data as InputSignalSettingsChangedInfo);
                    break;
                case ClientSettingsChangedEventArgs.Settings.Output:
                    ControlCenter.Instance.UpdateOutputChannelSettings(sender as FENDABEXClient);
                    break;
                case ClientSettingsChangedEventArgs.Settings.Network:
                    ControlCenter.Instance.UpdateNetworkSettings(sender as FENDABEXClient);
                    break;
                case ClientSettingsChangedEventArgs.Settings.System:
                    ControlCenter.Instance.UpdateSystemStatus(sender as FENDABEXClient);
                    break;
                case ClientSettingsChangedEventArgs.Settings.OutputFormat:
                    ControlCenter.Instance.UpdateOutputFormatSettings(sender as FENDABEXClient);
                    break;
                default:
                    break;
            }
        }
    }
}
