/*
 * Collects bytes one at a time into a fixed buffer. DataLength always equals CurrentPosition, Push
 * fails once the buffer is full, ShiftLeft drops the oldest byte, and Empty resets the collection.
 */
namespace Communications
{
    public class PacketPool : Packet
    {
        /// <summary>
        /// Starts empty: the buffer has its full size but DataLength is 0.
        /// </summary>
        public PacketPool(int bufferSize)
            : base(bufferSize, 0)
        {
        }

        public int CurrentPosition { get; private set; }
        public bool IsValid { get; set; }

        public bool IsFull
        {
            get
            {
                if (CurrentPosition!= BufferSize)
                {
                    return false;
                }
                return true;
            }
        }

        public bool Push(byte data)
        {
            if (IsFull)
            {
                return false;
            }
            this[this.CurrentPosition] = data;
            // Advances the write position and keeps DataLength equal to it. With BufferSize 4, a
            // fifth Push returns false.
            this.DataLength = ++this.CurrentPosition;
            return true;
        }

        /// <summary>
        /// Removes the first byte and moves the rest one slot left, zeroing the freed last slot.
        /// For example [A,B,C] with length 3 becomes [B,C,0] with length 2.
        /// </summary>
        public void ShiftLeft()
        {
            if (this.DataLength == 1)
            {
                this[0] = 0;
            }
            else
            {
                for (int i = 1; i < this.DataLength; i++)
                {
                    this[i - 1] = this[i];
                }
                this[this.DataLength - 1] = 0;
            }
            this.CurrentPosition -= 1;
            this.DataLength -= 1;
        }

        public override void Empty()
        {
            this.CurrentPosition = 0;
            this.DataLength = 0;
            this.IsValid = false;
        }
    }
}
