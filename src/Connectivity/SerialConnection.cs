/*
 * Wraps System.IO.Ports.SerialPort as a Connection. Line settings (port name, baud rate, data
 * bits, stop bits, parity, handshake, timeouts, buffer size) pass straight through to the port but
 * may only be changed while the connection is closed. Open needs ReadBufferSize to have been set
 * first; after that the port's DataReceived event drains pending bytes into the shared ReadBuffer
 * in chunks and hands each chunk to subscribers via OnPacketReceived. Read and Write report
 * failure through a return value and ErrorMessage instead of throwing.
 */
using System;
using System.IO.Ports;
using System.Linq;

namespace Connectivity

{
    /// <summary>
    /// Defines a class that supports the serial communications that is linked by the cable.
    /// </summary>
    public class SerialConnection : Connection
    {
		#region MEMBER VARIABLES
        
        /// <summary>
        /// Kept separate from the base class flag so this class releases its port once while still
        /// calling the base Dispose each time.
        /// </summary>
        private bool disposed;

        private SerialPort serialPort;
        
		#endregion

		#region MEMBER FUNCTIONS
        
		/// <summary>
		/// The port is created unopened with default settings; the handlers are attached once here
		/// and stay attached for the object's lifetime.
		/// </summary>
		public SerialConnection(object owner) : base(ConnectionType.Serial, owner)
        {
            this.serialPort = new SerialPort();
            this.serialPort.DataReceived += new SerialDataReceivedEventHandler(DataReceivedEventHandler);
            this.serialPort.ErrorReceived += new SerialErrorReceivedEventHandler(ErrorReceivedEventHandler);
            this.serialPort.PinChanged += new SerialPinChangedEventHandler(PinChangedEventHandler);
        }

        public override bool Open(object param = null)
        {
            // Opening again is a no-op that reports success.
            if (IsOpen)
                return true;

            ErrorMessage = string.Empty;
            
            try
            {
                // Without a receive buffer incoming data could not be stored, so this fails before
                // the port is opened; set ReadBufferSize beforehand.
                if(ReadBuffer == null)
                    throw new ArgumentOutOfRangeException();

                this.serialPort.Open();
                // Drops any bytes left in the driver buffers, so the first packet starts with
                // fresh data.
                this.serialPort.DiscardInBuffer();
                this.serialPort.DiscardOutBuffer();
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.Message;
                // Failure leaves IsOpen false, and the reason is kept in ErrorMessage.
                return false;
            }

            IsOpen = true;

            return true;
        }

        public override void Close()
        {
            // Closing an already closed connection still clears IsOpen without touching the port.
            if (this.serialPort.IsOpen)
            {
                try
                {
                    // Errors while discarding are ignored so that the port still gets closed.
                    this.serialPort.DiscardInBuffer();
                    this.serialPort.DiscardOutBuffer();
                }
                catch (Exception) { }
                
                this.serialPort.Close();
            }
            
            IsOpen = false;
        }

        /// <summary>
        /// Returns the number of bytes read, or -1 on any exception (including a read timeout),
        /// with the message kept in ErrorMessage.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            int byteCount;

            try
            {                
                byteCount = this.serialPort.Read(buffer, offset, count);
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.Message;
                return -1;
            }

            return byteCount;
        }

        /// <summary>
        /// Returns false with ErrorMessage set on any exception, for example a write timeout; true
        /// means the bytes were handed to the port.
        /// </summary>
        public override bool Write(byte[] buffer, int offset, int count)
        {
            try
            {
                this.serialPort.Write(buffer, offset, count);
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.Message;
                return false;
            }

            return true;
        }

        protected override void Dispose(bool disposing)
        {
            if(!this.disposed)
            {
                // The finalizer passes false, so the port is only disposed through an explicit
                // Dispose call.
                if (disposing)
                {
                    if (this.serialPort != null)
                    {
                        this.serialPort.Dispose();
                        this.serialPort = null;
                    }
                }                

                this.disposed = true;
            }

            base.Dispose(disposing);
        }
		#endregion
		#region Member Functions
		/// <summary>
		/// Raised by SerialPort on its own thread, not the UI thread. It drains the bytes available
		/// on entry in chunks no larger than ReadBuffer: with 300 bytes waiting and a 128-byte
		/// buffer, reads ask for 128, 128, then 44, and the loop subtracts what each read actually
		/// returned.
		/// </summary>
		private void DataReceivedEventHandler(object sender, SerialDataReceivedEventArgs e)
        {
            SerialPort port = (SerialPort)sender;

            // Read from port
            int count;
            int maxByte = this.ReadBuffer.Length;
            int totalByte = port.BytesToRead;
            while (totalByte != 0)
            {
                int transferByte = totalByte > maxByte ? maxByte : totalByte;
                // Each chunk overwrites ReadBuffer from offset 0, so subscribers that keep the
                // data must copy it before returning.
                count = Read(this.ReadBuffer, 0, transferByte);

                // A failed read ends draining, and the remaining bytes stay unread.
                if(count < 0)
                    return;

                OnPacketReceived(this, this.ReadBuffer, count);

                totalByte -= count;
            }
        }

        private void ErrorReceivedEventHandler(object sender, SerialErrorReceivedEventArgs e)
        {

        }

        private void PinChangedEventHandler(object sender, SerialPinChangedEventArgs e)
        {

        }
		#endregion
		#region PROPERTIES

        /// <summary>
        /// Name follows the name the port reports, so callers can identify the connection.
        /// </summary>
        public string PortName
        {
            get { return this.serialPort.PortName; }
            set
            {
                try
                {
                    // Throwing while open keeps the active port's settings fixed; the same check
                    // guards each setting below.
                    if (IsOpen)
                        throw new System.InvalidOperationException();
                    this.serialPort.PortName = value;
                    Name = this.serialPort.PortName;
                }
                catch (Exception)
                {
                    throw;
                }
            }
        }
		public int BaudRate
        {
            get { return this.serialPort.BaudRate; }
            set
            {
                try
                {
                    if (IsOpen)
                        throw new System.InvalidOperationException();
                    this.serialPort.BaudRate = value;

                }
                catch (Exception)
                {
                    throw;
                }
            }
        }
        
		public int DataBits
        {
            get { return this.serialPort.DataBits; }
            set
            {
                try
                {
                    if (IsOpen)
                        throw new System.InvalidOperationException();
                    this.serialPort.DataBits = value;

                }
                catch (Exception)
                {
                    throw;
                }
            }
        }

		public StopBits StopBits
        {
            get { return this.serialPort.StopBits; }
            set
            {
                try
                {
                    if (IsOpen)
                        throw new System.InvalidOperationException();
                    this.serialPort.StopBits = value;

                }
                catch (Exception)
                {
                    throw;
                }
            }
        }
        
		public Parity Parity
        {
            get { return this.serialPort.Parity; }
            set
            {
                try
                {
                    if (IsOpen)
                        throw new System.InvalidOperationException();
                    this.serialPort.Parity = value;

                }
                catch (Exception)
                {
                    throw;
                }
            }
        }
        
		public Handshake Handshake
        {
            get { return this.serialPort.Handshake; }
            set
            {
                try
                {
                    if (IsOpen)
                        throw new System.InvalidOperationException();
                    this.serialPort.Handshake = value;
                }
                catch (Exception)
                {
                    throw;
                }
            }
        }

        public override int ReadTimeout
        {
            get { return this.serialPort.ReadTimeout; }
            set
            {
                try
                {
                    if (IsOpen)
                        throw new System.InvalidOperationException();
                    this.serialPort.ReadTimeout = value;
                }
                catch (Exception)
                {
                    throw;
                }
            }
        }

        public override int WriteTimeout
        {
            get { return this.serialPort.WriteTimeout; }
            set
            {
                try
                {
                    if (IsOpen)
                        throw new System.InvalidOperationException();
                    this.serialPort.WriteTimeout = value;
                }
                catch (Exception)
                {
                    throw;
                }
            }
        }

        public override int ReadBufferSize
        {
            get { return base.ReadBufferSize; }
            set
            {
                try
                {
                    // The base setter rejects sizes of zero or less, and changes while open,
                    // before the port is touched.
                    base.ReadBufferSize = value;
                    // Resizing ReadBuffer causes an exception, unless SerialPort.ReadBufferSize is resized.
                    if(value > this.serialPort.ReadBufferSize)
                        this.serialPort.ReadBufferSize = value;
                }
                catch (Exception)
                {
                    throw;
                }
            }
        }
		#endregion
    }
}
