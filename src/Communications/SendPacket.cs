/*
 * A Packet that also carries a reply handler delegate and a free-form Param object. Clone copies
 * the handler onto a packet that shares the same buffer.
 */
using System;

namespace Communications
{
    public class SendPacket : Packet
    {
        public delegate bool ReplyHandlerDelegate(object data);

        public SendPacket(int bufferSize)
            : this(bufferSize, bufferSize)
        {
        }

        public SendPacket(byte[] buffer, int dataLength)
            : base(buffer, dataLength)
        {
        }

        protected SendPacket(int bufferSize, int dataLength)
            : base(bufferSize, dataLength)
        {
            this.BufferSize = bufferSize;
            this.DataLength = dataLength;
        }

        public ReplyHandlerDelegate ReplyHandler { get; set; }
        public object Param { get; set; }

        public override object Clone()
        {
            return new SendPacket(this.Buffer, this.DataLength) { ReplyHandler = this.ReplyHandler };
        }
    }
}
