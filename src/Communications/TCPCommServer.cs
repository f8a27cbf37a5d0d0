/*
 * Runs the comm server over TCP. StartService opens a listener on all local addresses and starts a
 * thread that wraps each accepted connection in a FENDABEXClient, adding it under SyncRoot. Take,
 * SetOutputOff and SetFrontLockState send a command in parallel to the clients ControlCenter
 * reports as selected for this server. StopService stops listening, waits for the thread and
 * removes all clients.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace Communications
{
    /// <summary>
    /// Accepts TCP connections on a dedicated thread and wraps each one in a FENDABEXClient.
    /// </summary>
    public class TCPCommServer : FENDABEXCommServer
    {
        private System.Threading.Thread serverThread;
        private System.Net.Sockets.TcpListener listener;
        /// <summary>
        /// volatile so the accept thread sees the value StopService writes.
        /// </summary>
        private volatile bool shouldStopServerThread;

        public TCPCommServer(int serverPort)
        {
            this.ServerPort = serverPort;
        }

        public int ServerPort
        {
            get;
            private set;
        }

        public override void StartService()
        {
            if (this.IsRunning == true)
            {
                return;
            }

            try
            {
                this.listener = new TcpListener(IPAddress.Any, this.ServerPort);
                // MaxClients serves as the pending-connection backlog, not as a cap on connected
                // clients.
                this.listener.Start(MaxClients);
                this.serverThread = new Thread(ServerProc);
                this.shouldStopServerThread = false;
                this.serverThread.Start();
            }
            catch (Exception)
            {
                // StopService undoes whatever was created before the exception is rethrown, so
                // IsRunning stays false.
                this.StopService();
                throw;
            }
            this.IsRunning = true;
        }

        public override void StopService()
        {
            if (this.listener != null)
            {
                // Stopping the listener makes the blocked AcceptTcpClient throw. The thread then
                // cycles through its catch every 10 ms until it sees the flag set below, and Join
                // waits for that.
                this.listener.Stop();
            }

            if (this.serverThread != null)
            {
                if (this.serverThread.IsAlive == true)
                {
                    this.shouldStopServerThread = true;
                    this.serverThread.Join();
                }

                this.serverThread = null;
            }

            // This runs after the accept thread has ended, so no client is added while the list is
            // emptied.
            this.RemoveAllClients();
            this.listener = null;
            this.IsRunning = false;
        }

        public override void Take(ulong outputChFlag, int inputCh)
        {
            // Parallel.ForEach returns only after every client is handled, so SyncRoot stays held
            // for the whole send. A null selection sends nothing, and unidentified or locked
            // clients are skipped.
            lock (this.SyncRoot)
            {
                List<FENDABEXClient> selectedClients = ControlCenter.Instance.GetSelectedClients(this);
                if (selectedClients == null)
                {
                    return;
                }
                Parallel.ForEach(selectedClients, (client) =>
                {
                    if (client.IsIdentified == false || client.IsLocked == true)
                    {
                        return;

                    }
                    client.SetOutputChannel(outputChFlag, inputCh);
                });
            }
        }

        public override void SetFrontLockState(bool isOn)
        {
            lock (this.SyncRoot)
            {
                List<FENDABEXClient> selectedClients = ControlCenter.Instance.GetSelectedClients(this);
                if (selectedClients == null)
                {
                    return;
                }
                Parallel.ForEach(selectedClients, (client) =>
                {
                    // Devices without front-lock support are also skipped.
                    if (client.IsIdentified == false || client.IsLocked == true || client.IsFrontLockSupported == false)
                    {
                        return;
                    }
                    client.SetFrontLockState(isOn);
                });
            }
        }

        public override void SetOutputOff(ulong outputChFlag)
        {
            lock (this.SyncRoot)
            {
                List<FENDABEXClient> selectedClients = ControlCenter.Instance.GetSelectedClients(this);
                if (selectedClients == null)
                {
                    return;
                }
                Parallel.ForEach(selectedClients, (client) =>
                {
                    if (client.IsIdentified == false || client.IsLocked == true)
                    {
                        return;
                    }
                    // Turning an output off is sent as routing the profile's DisconnectedInputChId
                    // to the flagged outputs.
                    client.SetOutputChannel(outputChFlag, client.Profile.DisconnectedInputChId);
                });
            }
        }

        private void ServerProc()
        {
            while (this.shouldStopServerThread == false)
            {
                try
                {
                    TcpClient incomingConnection = this.listener.AcceptTcpClient();
                    lock (this.SyncRoot)
                    {
                        // AddClient connects the client while SyncRoot is held.
                        this.AddClient(new FENDABEXClient(incomingConnection, this));
                    }
                }
                catch (Exception e)
                {
                    // Any accept or setup error is written to the console, and the loop retries
                    // after 10 ms instead of ending.
                    Console.WriteLine(e.ToString());
                    Thread.Sleep(10);
                }
            }
        }
    }
}
