using System;
using System.Net.Sockets;
using System.Threading;

namespace Connectivity
{
    /// <summary>
    /// Defines a class that supports the network communications over a TCP connection that was
    /// accepted by the server.
    /// </summary>
    public class TCPConnection : Connection
    {
		#region MEMBER VARIABLES

        private bool disposed;

        private TcpClient tcpClient;

        private Thread receiveThread;

        private volatile bool shouldStopReceiveThread;

        /// <summary>
        /// Cleared once the peer closes the connection or a read or write fails.
        /// </summary>
        private volatile bool isAlive;

		#endregion

		#region MEMBER FUNCTIONS

        public TCPConnection(TcpClient tcpClient, object owner) : base(ConnectionType.Network, owner)
        {
            this.tcpClient = tcpClient;
            Name = tcpClient.Client.RemoteEndPoint == null ? string.Empty : tcpClient.Client.RemoteEndPoint.ToString();
        }

        public override bool Open(object param = null)
        {
            if (IsOpen)
                return true;

            ErrorMessage = string.Empty;

            try
            {
                // ReadBufferSize must be set before opening, as for SerialConnection.
                if (ReadBuffer == null)
                    throw new ArgumentOutOfRangeException();
                if (!this.tcpClient.Connected)
                    throw new InvalidOperationException("The connection is closed.");

                this.isAlive = true;
                this.shouldStopReceiveThread = false;
                this.receiveThread = new Thread(ReceiveProc);
                this.receiveThread.IsBackground = true;
                this.receiveThread.Start();
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.Message;
                return false;
            }

            IsOpen = true;

            return true;
        }

        /// <summary>
        /// Closing the socket ends the blocking read, so the receiving thread can be joined.
        /// </summary>
        public override void Close()
        {
            this.shouldStopReceiveThread = true;
            this.isAlive = false;
            // Shutting down first wakes a read that is blocked on the socket.
            try
            {
                this.tcpClient.Client.Shutdown(SocketShutdown.Both);
            }
            catch (Exception) { }
            this.tcpClient.Close();

            if (this.receiveThread != null)
            {
                if (this.receiveThread != Thread.CurrentThread)
                    this.receiveThread.Join();
                this.receiveThread = null;
            }

            IsOpen = false;
        }

        /// <summary>
        /// Returns the number of bytes read, which can be fewer than count and is 0 once the peer
        /// has closed the connection. A failure, including a timeout, returns -1 and sets
        /// ErrorMessage.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            int byteCount;

            try
            {
                byteCount = this.tcpClient.GetStream().Read(buffer, offset, count);
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.Message;
                this.isAlive = false;
                return -1;
            }

            if (byteCount == 0)
                this.isAlive = false;

            return byteCount;
        }

        /// <summary>
        /// Returns false and sets ErrorMessage on failure, including a write timeout.
        /// </summary>
        public override bool Write(byte[] buffer, int offset, int count)
        {
            try
            {
                this.tcpClient.GetStream().Write(buffer, offset, count);
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.Message;
                this.isAlive = false;
                return false;
            }

            return true;
        }

        protected override void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                if (disposing)
                {
                    Close();
                }

                this.disposed = true;
            }

            base.Dispose(disposing);
        }
		#endregion

		#region Member Functions
        /// <summary>
        /// Reads into ReadBuffer until the connection ends. Every chunk reuses ReadBuffer, so
        /// subscribers must copy the data before returning.
        /// </summary>
        private void ReceiveProc()
        {
            while (!this.shouldStopReceiveThread)
            {
                int count = Read(this.ReadBuffer, 0, this.ReadBuffer.Length);
                if (count <= 0)
                    return;

                OnPacketReceived(this, this.ReadBuffer, count);
            }
        }
		#endregion

		#region PROPERTIES

        public override bool IsConnected
        {
            get { return IsOpen && this.isAlive; }
        }

        public override int ReadTimeout
        {
            get { return this.tcpClient.ReceiveTimeout; }
            set { this.tcpClient.ReceiveTimeout = value; }
        }

        public override int WriteTimeout
        {
            get { return this.tcpClient.SendTimeout; }
            set { this.tcpClient.SendTimeout = value; }
        }
		#endregion
    }
}
