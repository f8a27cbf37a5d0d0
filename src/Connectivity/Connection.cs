/*
 * Abstract base for byte-stream connections: subclasses implement Open, Close, Read, Write and the
 * timeouts, while this class holds the shared state they report through (open flag, error message,
 * name, owner) and the receive buffer sized by ReadBufferSize. Incoming data goes to subscribers
 * through OnPacketReceived, which subclasses call with the filled buffer and the number of valid
 * bytes.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Connectivity
{
    /// <summary>
    /// Defines an interface for protocol communication.
    /// </summary>
    public abstract class Connection : IDisposable
    {
		#region NESTED TYPE

        /// <summary>
        /// Subscribers get the buffer and a count; only the first count bytes are valid data for
        /// this notification.
        /// </summary>
        public delegate void PacketReceivedDelegate(object sender, byte[] buffer, int count);

		#endregion
		
		#region MEMBER VARIABLES

        /// <summary>
        /// Nullable, but the only constructor always assigns a value.
        /// </summary>
        private readonly ConnectionType? type;

        private bool disposed;

        private bool isOpen;
        
		#endregion
		
		#region EVENT

        public event PacketReceivedDelegate PacketReceived;

		#endregion
		
		#region MEMBER FUNCTIONS

        public Connection(ConnectionType type, object owner)
        {
            this.type = type;
            this.Owner = owner;
        }

        /// <summary>
        /// The finalizer passes false, so overrides skip releasing managed objects on this path.
        /// </summary>
        ~Connection()
        {
            Dispose(false);
        }
        
        public abstract bool Open(object param = null);

        public abstract void Close();
        
        public abstract int Read(byte[] buffer, int offset, int count);

        public abstract bool Write(byte[] buffer, int offset, int count);

        public abstract int ReadTimeout { get; set; }

        public abstract int WriteTimeout { get; set; }
		
		#endregion
		
		#region PROPERTIES

        private object lockObj = new object();        
        /// <summary>
        /// Exposed for callers that need to lock around a sequence of operations on this
        /// connection; this class itself never locks on it.
        /// </summary>
        public object LockObj
        {
            get { return lockObj; }
        }

        public object Owner { get; protected set; }

        public ConnectionType? Type
        {
            get { return this.type; }
        }

        /// <summary>
        /// By default this reports the same flag as IsOpen; subclasses may override it.
        /// </summary>
        public virtual bool IsConnected
        {
            get { return this.isOpen; }
        }

        public string ErrorMessage { get; protected set; }

        public string Name { get; protected set; }

        public virtual int ReadBufferSize
        {
            get { return ReadBuffer == null ? 0 : ReadBuffer.Length; }
            // Throws while open or for a size of zero or less; the same size keeps the existing
            // array, and any other size allocates a new zeroed one, so setting 256 and then 512
            // replaces the buffer.
            set
            {
                try
                {
                    if (IsOpen)
                        throw new InvalidOperationException();
                    if (value <= 0)
                        throw new ArgumentOutOfRangeException();
                    if (ReadBuffer != null && ReadBuffer.Length == value)
                        return;
                    ReadBuffer = new byte[value];
                }
                catch (Exception)
                {
                    throw;
                }
            }
        }

        protected byte[] ReadBuffer { get; set; }

        public virtual bool IsOpen
        {
            get { return this.isOpen; }
            protected set { this.isOpen = value; }
        }

		#endregion
        
		#region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

		#endregion
		#region OtherMember Functions

        /// <summary>
        /// Only records disposal; the flag makes repeated calls harmless, and overrides call this
        /// after releasing their own resources.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                this.disposed = true;
            }
        }

        protected virtual void OnPacketReceived(object sender, byte[] buffer, int count)
        {
            var handler = PacketReceived;
            if (handler == null) return;
            var delegates = handler.GetInvocationList();
            if(delegates == null || delegates.Length == 0)
                return;
			// A single handler runs directly on the caller's thread.
			if(delegates.Length == 1)
			{
				handler.Invoke(sender, buffer, count);
				return;
			}
			// With two or more handlers, each runs in parallel on the same buffer, so none may
			// modify it and their order is not fixed; ForEach returns only after all have
			// finished.
			Parallel.ForEach(delegates.Cast<PacketReceivedDelegate>(), 
				delegate(PacketReceivedDelegate myEvent){ myEvent.Invoke(sender, buffer, count);});
		}
		#endregion
	}
}
