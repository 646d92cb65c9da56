/*
 * Holds the GN protocol group and value ids for identity and device commands, and builds fresh
 * read and event packets from them. Each property calls Packet, which puts the value id as the
 * single data byte. For example, GnpIdentType is Type Read, Command GNP_IDENT, Data
 * {GNP_IDENT_TYPE}. DestinationAddress and SequenceNumber are left at 0 for the caller to set.
 */
namespace GnProtocol
{
    /// <summary>
    /// Ready-made packets. Each access returns a new packet, as callers change the one they get.
    /// </summary>
    public static class GnpCommands
    {
        public const byte GNP_IDENT = 0x02;
        public const byte GNP_DEVICE = 0x0D;

        public const byte GNP_IDENT_TYPE = 0x01;
        public const byte GNP_IDENT_ID = 0x02;
        public const byte GNP_IDENT_VERSION = 0x03;

        public const byte GNP_DEVICE_ATTACH_EVENT = 0x01;

        public static GnpPacket GnpDeviceAttachEvent
        {
            get { return Packet(GnpPacket.PacketType.Event, GNP_DEVICE, GNP_DEVICE_ATTACH_EVENT); }
        }

        public static GnpPacket GnpIdentType
        {
            get { return Packet(GnpPacket.PacketType.Read, GNP_IDENT, GNP_IDENT_TYPE); }
        }

        public static GnpPacket GnpIdentId
        {
            get { return Packet(GnpPacket.PacketType.Read, GNP_IDENT, GNP_IDENT_ID); }
        }

        public static GnpPacket GnpIdentVersion
        {
            get { return Packet(GnpPacket.PacketType.Read, GNP_IDENT, GNP_IDENT_VERSION); }
        }

        private static GnpPacket Packet(GnpPacket.PacketType type, byte command, byte id)
        {
            // Data always holds exactly one byte, the value id.
            return new GnpPacket { Type = type, Command = command, Data = new[] { id } };
        }
    }
}

namespace GnProtocol
{
    /// <summary>The phone a headset ringer setting applies to.</summary>
    public enum GnpEhookTarget : byte
    {
        GNP_PHONE_TARGET_SOFT = 0
    }
}
