/*
 * Opens one serial port with fixed settings and creates a client for each allowed frame id, with
 * every client sharing that connection. It also rebuilds packets from the incoming bytes and
 * passes them to MessageReceived subscribers. StartService builds the connection, clients and
 * subscription, and StopService tears them down; StopService is also the cleanup path when a start
 * fails. Take, SetFrontLockState and SetOutputOff send commands to the clients the control center
 * reports as selected for this server, holding SyncRoot. The identification and
 * communication-error callbacks are queued onto the WPF dispatcher, where they change the control
 * center's registrations under the same lock.
 */
namespace Communications
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Threading;
    using System.Timers;
    using System.IO.Ports;
    using Utilities;

    public class SerialCommServer : FENDABEXCommServer
    {
        #region events

        /// <summary>
        /// Handlers return a bool, but OnMessageReceived ignores every return value.
        /// </summary>
        public delegate bool MessageReceivedDelegate(Packet message);
        public event MessageReceivedDelegate MessageReceived;

        #endregion // events

        #region fields

        private Connectivity.SerialConnection connection;
        /// <summary>
        /// One buffer collects bytes across calls to ReceivedPacketHandler, so a packet split over
        /// two reads is completed on the next read.
        /// </summary>
        private PacketPool packetPool = new PacketPool(FENDABEXClient.DefaultPacketPoolSize);
        /// <summary>
        /// The same helper instance is passed to every client created in StartService, so all
        /// clients share it.
        /// </summary>
        private FENDABEXCommHelper clientCommHelper = new FENDABEXCommHelper(FENDABEXClient.MaxClients);
        
        #endregion // fields

        #region constructors

        public SerialCommServer(string portName)
        {
            PortName = portName;
        }

        #endregion // constructors

        #region properties

        public string PortName { get; private set; }

        #endregion // properties

        #region methods
        #region FENDABEXCommServer implementation

        public override void StartService()
        {
            // A second call while running does nothing; IsRunning only becomes true after every
            // step below has succeeded.
            if (IsRunning)
            {
                return;
            }

            try
            {
                // The port is fixed at 115200 baud, 8 data bits, no parity, one stop bit, no
                // handshake and a 4096-byte read buffer, all set before Open.
                connection = new Connectivity.SerialConnection(this);
                connection.PortName = PortName;
                connection.BaudRate = 115200;
                connection.DataBits = 8;
                connection.StopBits = StopBits.One;
                connection.Parity = Parity.None;
                connection.Handshake = Handshake.None;
                connection.ReadBufferSize = 4096;
                // Open reports failure by returning false, so its ErrorMessage is turned into an
                // exception to reach the cleanup in the catch block.
                if (!connection.Open(null))
                {
                    throw new Exception(connection.ErrorMessage);
                }

                // Both ends of the range are included. An id is skipped only when the user filter
                // flag is on and a filter list exists that lacks the id; with the flag on but a
                // null list, every id gets a client.
                for (int fid = FENDABEXClient.FrameIdRange.Min; fid <= FENDABEXClient.FrameIdRange.Max; ++fid)
                {
                    if (ApplicationSettings.Settings.FIDFilter.UserFrameIdFilter &&
                        ApplicationSettings.Settings.FIDFilter.Filter != null &&
                        !ApplicationSettings.Settings.FIDFilter.Filter.Contains(fid))
                    {
                        continue;
                    }

                    FENDABEXClient client = new FENDABEXClient(connection, this, (byte)fid, clientCommHelper);
                    client.MinTimeIntervalBetweenMessages = 50;
                    AddClient(client);
                }
                
                // Packets are dispatched only after all clients have been added.
                connection.PacketReceived += ReceivedPacketHandler;
                
                IsRunning = true;
            }
            catch (Exception)
            {
                // StopService copes with a partly built state, where the connection may be null,
                // closed or open. The bare throw then keeps the original exception and stack.
                StopService();
                throw;
            }
        }

        public override void StopService()
        {
            RemoveAllClients();

            if (connection != null)
            {
                // Unsubscribing before closing stops read callbacks from arriving on a connection
                // that is being torn down.
                connection.PacketReceived -= ReceivedPacketHandler;

                // Closing under LockObj keeps Close from running while other code holds that lock
                // on the connection.
                lock (connection.LockObj)
                {
                    connection.Close();
                }

                connection.Dispose();
                connection = null;
            }

            IsRunning = false;
            // Blocks the caller for one second on every stop, including the stop made by a failed
            // start.
            System.Threading.Thread.Sleep(1000);
        }

        public override void Take(ulong outputChFlag, int inputCh)
        {
            lock (this.SyncRoot)
            {
                List<FENDABEXClient> clients = ControlCenter.Instance.GetSelectedClients(this);

                // A null selection means there is nothing to command, and the method returns
                // quietly.
                if (clients == null)
                {
                    return;
                }

                foreach (FENDABEXClient client in clients)
                {
                    // Identified, unlocked clients receive the command; all others in the
                    // selection are skipped.
                    if (client.IsIdentified && !client.IsLocked)
                    {
                        client.SetOutputChannel(outputChFlag, inputCh);
                    }
                }
            }
        }

        public override void SetFrontLockState(bool isOn)
        {
            lock (this.SyncRoot)
            {
                List<FENDABEXClient> clients = ControlCenter.Instance.GetSelectedClients(this);

                if (clients == null)
                {
                    return;
                }

                foreach (FENDABEXClient client in clients)
                {
                    if (client.IsIdentified && !client.IsLocked && client.IsFrontLockSupported)
                    {
                        client.SetFrontLockState(isOn);
                    }
                }
            }
        }

        public override void SetOutputOff(ulong outputChFlag)
        {
            lock (this.SyncRoot)
            {
                List<FENDABEXClient> clients = ControlCenter.Instance.GetSelectedClients(this);

                if (clients == null)
                {
                    return;
                }

                foreach (FENDABEXClient client in clients)
                {
                    if (client.IsIdentified && !client.IsLocked)
                    {
                        // "Off" routes the flagged outputs to each client's own disconnected-input
                        // id, which comes from that client's profile.
                        client.SetOutputChannel(outputChFlag, client.Profile.DisconnectedInputChId);
                    }
                }
            }
        }

        protected override void Client_Identified(object sender)
        {
            // BeginInvoke queues the work on the UI thread and returns at once, so the client's
            // state may have changed by the time the delegate runs.
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)delegate()
            {
                lock (this.SyncRoot)
                {
                    FENDABEXClient client = sender as FENDABEXClient;

                    CleanupRemovePendingClients(false);

                    // A match is any other client with the same frame id, or one that IsIdentical
                    // judges to be the same device.
                    IEnumerable<FENDABEXClient> identicalClients = Clients.Where(x => x != client &&
                            (FENDABEXClient.IsIdenticalFrameId(x, client) ||
                            FENDABEXClient.IsIdentical(x, client)));
                    
                    if (identicalClients.Count() > 0)
                    {
                        // Only the first match is unregistered and has its WorkingMode copied; any
                        // further matches stay registered.
                        FENDABEXClient oldClient = identicalClients.First();

                        // Unregisters the client from the control center because
                        // it is an identical client of the being identifying.
                        ControlCenter.Instance.UnregisterClient(oldClient);
                        
                        // Copies some properties that is not identified yet.
                        lock (ControlCenter.Instance.SystemSetupLock)
                        {
                            client.WorkingMode = oldClient.WorkingMode;
                        }
                    }

                    // Registers the client to the control center because
                    // new device is identified.
                    ControlCenter.Instance.RegisterClient(client);
                }
            });
        }

        protected override void Client_CommunicationErrorDetected(object sender)
        {
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)delegate()
            {
                lock (this.SyncRoot)
                {
                    // The sender must be a FENDABEXClient. Errors from a client that is no longer
                    // active are ignored.
                    FENDABEXClient client = sender as FENDABEXClient;

                    if (!client.IsActive)
                    {
                        return;
                    }

                    ControlCenter.Instance.UnregisterClient(client);
                }
            });    
        }
        
        #endregion // FENDABEXCommServer implementation

        #region main method for connection
        protected void OnMessageReceived(Packet packet) 
        {
            // Copying to a local keeps the delegate from turning null if a handler unsubscribes
            // between the check and the call.
            MessageReceivedDelegate myEvent = MessageReceived;
            Delegate[] delegates = (myEvent != null) ? myEvent.GetInvocationList() : null;

            if (delegates == null || delegates.Length == 0)
            {
                return;
            }

            // A lone handler runs directly on the reading thread. With several handlers,
            // Parallel.ForEach runs them concurrently on the same packet and returns only when all
            // have finished.
            if (delegates.Length == 1)
            {
                myEvent(packet);
            }
            else
            {
                // With more than one subscriber, each handler is invoked in parallel.
                System.Threading.Tasks.Parallel.ForEach(delegates.Cast<MessageReceivedDelegate>(), handler => handler(packet));
            }
        }

        protected void ReceivedPacketHandler(object sender, byte[] buffer, int count)
        {
            // Feeds one byte at a time. When ParsePacket returns false the byte broke framing, and
            // the partial packet is discarded. When it returns true, the packet is either complete
            // (IsValid) or still being gathered.
            for (int index = 0; index < count; ++index)
            {
                if (!FENDABEXClient.ParsePacket(packetPool, buffer[index]))
                {
                    packetPool.Empty();
                }
                else if (packetPool.IsValid)
                {
                    // Handlers receive the shared pool itself, which is emptied right after they
                    // return, so they must not keep a reference to it.
                    OnMessageReceived(packetPool);
                    packetPool.Empty();
                }
            }
        }
        #endregion // main method for connection
        #endregion // methods
    }
}
