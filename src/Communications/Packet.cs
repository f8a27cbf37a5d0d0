/*
 * Holds a byte array plus a count of how many leading bytes are in use. DataLength can never
 * exceed the array length. BufferSize resizes the array with Array.Resize, which keeps the
 * existing bytes up to the new size. PacketPool and SendPacket build on this class.
 */
using System;

namespace Communications
{
    public class Packet : ICloneable
    {
        private byte[] buffer;
        private int dataLength;

        public Packet(int bufferSize)
            : this(bufferSize, bufferSize)
        {
        }

        /// <summary>
        /// Wraps the given array without copying it. With a null array BufferSize is 0, so a
        /// dataLength above 0 throws.
        /// </summary>
        public Packet(byte[] buffer, int dataLength)
        {
            this.buffer = buffer;
            this.DataLength = dataLength;
        }

        /// <summary>
        /// BufferSize is set first because the DataLength setter checks against it.
        /// </summary>
        protected Packet(int bufferSize, int dataLength)
        {
            this.BufferSize = bufferSize;
            this.DataLength = dataLength;
        }

        public int BufferSize
        {
            get
            {
                if (this.buffer == null)
                {
                    return 0;
                }
                return this.buffer.Length;
            }
            set
            {
                if (value <= 0)
                {
                    throw new ArgumentOutOfRangeException("BufferSize", "Buffer size should be greater than 0!");
                }
                // Setting the current size again keeps the same array instead of allocating a new
                // one.
                if (this.buffer != null && this.buffer.Length == value)
                {
                    return;
                }

                Array.Resize(ref this.buffer, value);
            }
        }

        public byte[] Buffer
        {
            get
            {
                return this.buffer;
            }
        }

        public int DataLength
        {
            get
            {
                return this.dataLength;
            }
            set
            {
                if (value > this.BufferSize)
                {
                    throw new ArgumentOutOfRangeException("DataLength", "length value should be less than or equal to the buffer size!");
                }
                this.dataLength = value;
            }
        }

        public virtual byte this[int index]
        {
            get
            {
                return this.buffer[index];
            }
            set
            {
                this.buffer[index] = value;
            }
        }

        object ICloneable.Clone()
        {
            return Clone();
        }

        public virtual object Clone()
        {
            // The clone receives the same array reference, so the clone and the original share
            // their bytes.
            return new Packet(this.buffer, this.dataLength);
        }

        public virtual void Empty()
        {
            this.DataLength = 0;
        }
    }
}
