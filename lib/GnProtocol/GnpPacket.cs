using System;

namespace GnProtocol
{
    /// <summary>
    /// One GN protocol packet. On the wire: address, type, command, sequence number, data length,
    /// data. For a read the first data byte names the value; a response repeats it before the value.
    /// </summary>
    public class GnpPacket
    {
        public enum PacketType : byte
        {
            Read = 1,
            Write = 2,
            Event = 3,
            Request = 4,
            Response = 5,
            GnpRead = Read,
            GnpWrite = Write,
            GnpEvent = Event
        }

        private const int HeaderLength = 5;

        public GnpPacket()
        {
            Data = new byte[0];
        }

        /// <summary>The unit addressed by a request, or the unit that sent a response or an event.</summary>
        public byte DestinationAddress { get; set; }
        public PacketType Type { get; set; }
        public byte Command { get; set; }
        public byte SequenceNumber { get; set; }
        public byte[] Data { get; set; }

        public byte[] Serialize()
        {
            var data = Data ?? new byte[0];
            if (data.Length > byte.MaxValue)
            {
                throw new ArgumentException("GN protocol data is limited to 255 bytes");
            }
            var bytes = new byte[HeaderLength + data.Length];
            bytes[0] = DestinationAddress;
            bytes[1] = (byte)Type;
            bytes[2] = Command;
            bytes[3] = SequenceNumber;
            bytes[4] = (byte)data.Length;
            Array.Copy(data, 0, bytes, HeaderLength, data.Length);
            return bytes;
        }

        public static GnpPacket Deserialize(byte[] bytes)
        {
            if (bytes == null || bytes.Length < HeaderLength || bytes.Length < HeaderLength + bytes[4])
            {
                throw new FormatException("Truncated GN protocol packet");
            }
            var data = new byte[bytes[4]];
            Array.Copy(bytes, HeaderLength, data, 0, data.Length);
            return new GnpPacket
            {
                DestinationAddress = bytes[0],
                Type = (PacketType)bytes[1],
                Command = bytes[2],
                SequenceNumber = bytes[3],
                Data = data
            };
        }
    }
}
