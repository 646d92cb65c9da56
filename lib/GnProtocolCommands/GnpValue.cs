/*
 * Builds and sends the read and write packets for one value of a GN protocol command over any
 * IGnProtocol, and names the commands and value ids they use. Every call waits for the device's
 * response. Reads strip the echoed value id, so callers see only the value. The flag and text
 * helpers convert between that value and a bool or a UTF-8 text.
 */
using System;
using System.Linq;
using System.Text;
using GnProtocol;

namespace GnProtocolCommands
{
    /// <summary>
    /// The command numbers and value ids of the GN protocol, and the reads and writes of one value:
    /// a read sends the value id and gets it back before the value; a write sends the id and the
    /// value. Flags are one byte (not 0 is on), texts a length byte and the text.
    /// </summary>
    public static class GnpValue
    {
        public const byte GNP_IDENT = GnpCommands.GNP_IDENT;
        public const byte GNP_CONFIG = 0x03;
        public const byte GNP_DEVICE = GnpCommands.GNP_DEVICE;
        public const byte GNP_BT_PROD_TEST = 0x0E;
        public const byte GNP_BT = 0x0F;

        public const byte GNP_IDENT_AUDIO_NAME = 0x05;

        /// <summary>
        /// Value ids are scoped to their command: 0x10 is MUSIC_MODE under GNP_CONFIG but
        /// GET_CONFIG_MODE_PERMISSION under GNP_DEVICE. An id means nothing without its command.
        /// </summary>
        public const byte GNP_CONFIG_HS_VOICE_PROMPTS = 0x01;
        public const byte GNP_CONFIG_HS_RINGER = 0x02;
        public const byte GNP_CONFIG_BLUETOOTH_NAME = 0x03;
        public const byte GNP_CONFIG_RADIO = 0x04;
        public const byte GNP_CONFIG_LOGIN_PASSWORD = 0x05;
        public const byte GNP_CONFIG_SETDEFAULT = 0x06;
        public const byte GNP_CONFIG_SKU_ID = 0x07;
        public const byte GNP_CONFIG_PREFERRED_SOFTPHONE = 0x08;
        public const byte GNP_CONFIG_RF_POWER = 0x09;
        public const byte GNP_CONFIG_POWERSAVE = 0x0A;
        public const byte GNP_CONFIG_AUTO_PAIRING = 0x0B;
        public const byte GNP_CONFIG_SOUND_MODE = 0x0C;
        public const byte GNP_CONFIG_BUTTON_SOUNDS = 0x0D;
        public const byte GNP_CONFIG_INTELLITONE_LEVEL = 0x0E;
        public const byte GNP_CONFIG_MUTE_REMINDER_INTERVAL = 0x0F;
        public const byte GNP_CONFIG_MUSIC_MODE = 0x10;
        public const byte GNP_CONFIG_SOFTPHONE_INTEGRATION = 0x11;

        public const byte GNP_DEVICE_GET_CONFIG_MODE_PERMISSION = 0x10;
        public const byte GNP_DEVICE_END_CONFIG_MODE = 0x11;
        public const byte GNP_DEVICE_AUTO_AUDIO_DETECTION = 0x12;
        public const byte GNP_DEVICE_COMMUNICATION_LINK = 0x13;

        public const byte GNP_BT_ENTER_PAIRING_MODE = 0x01;
        public const byte GNP_BT_CONNECT = 0x03;
        public const byte GNP_BT_DISCONNECT = 0x04;

        public const byte GNP_BT_PROD_TEST_PAIRING_LIST_RESET = 0x01;

        // The headset and speakerphone families' own values.
        public const byte GNP_CONFIG_BUSY_LIGHT = 0x20;
        public const byte GNP_CONFIG_AUTO_REJECT_MOBILE_CALL = 0x21;
        public const byte GNP_CONFIG_VOICE_PROMPT_LANGUAGE = 0x22;
        public const byte GNP_CONFIG_USB_AUDIO = 0x23;
        public const byte GNP_CONFIG_CALL_ASSIST = 0x24;
        public const byte GNP_CONFIG_INTELLIGENT_VOLUME_CONTROL = 0x25;
        public const byte GNP_CONFIG_POWER_NAP = 0x26;
        public const byte GNP_CONFIG_BUTTON_CONFIGURATION = 0x27;
        public const byte GNP_CONFIG_SPEED_DIAL_NUMBER = 0x28;
        /// <summary>The name of the first paired mobile phone; the second follows it.</summary>
        public const byte GNP_BT_REMOTE_NAME = 0x05;

        /// <summary>The value as the device answers it, after the value id.</summary>
        public static byte[] Read(IGnProtocol gnp, byte destinationAddress, byte command, byte id, params byte[] arguments)
        {
            // The packet data is the id followed by any arguments. Id 0x0C with no arguments sends
            // {0x0C}, and with argument 2 it sends {0x0C, 2}.
            var response = gnp.SendGnProtocolPacketAndWaitForResponse(new GnpPacket
            {
                DestinationAddress = destinationAddress,
                Type = GnpPacket.PacketType.Read,
                Command = command,
                Data = new[] { id }.Concat(arguments).ToArray()
            });
            // The response data starts with the echoed id. Skip(1) drops it, so {0x0C, 0x01}
            // yields {0x01}, and a response of only the id yields an empty array.
            return response.Data.Skip(1).ToArray();
        }

        public static bool ReadFlag(IGnProtocol gnp, byte destinationAddress, byte command, byte id)
        {
            // Any non-zero first byte counts as on, so 2 reads as true.
            return Read(gnp, destinationAddress, command, id)[0] != 0;
        }

        public static string ReadText(IGnProtocol gnp, byte destinationAddress, byte command, byte id)
        {
            var value = Read(gnp, destinationAddress, command, id);
            // The whole value goes to the deserializer from offset 0, with its length byte
            // included.
            return GnpDataSerializer.DeserializeUtf8String(value, 0, true);
        }

        public static void Write(IGnProtocol gnp, byte destinationAddress, byte command, byte id, params byte[] value)
        {
            // The response is not examined; the call only returns once it arrives, or fails with
            // the exception the channel throws.
            gnp.SendGnProtocolPacketAndWaitForResponse(new GnpPacket
            {
                DestinationAddress = destinationAddress,
                Type = GnpPacket.PacketType.Write,
                Command = command,
                Data = new[] { id }.Concat(value).ToArray()
            });
        }

        public static void WriteFlag(IGnProtocol gnp, byte destinationAddress, byte command, byte id, bool value)
        {
            // true is sent as 1 and false as 0, which ReadFlag reads back as the same bool.
            Write(gnp, destinationAddress, command, id, value ? (byte)1 : (byte)0);
        }

        /// <summary>Writes a text, its length byte first.</summary>
        public static void WriteText(IGnProtocol gnp, byte destinationAddress, byte command, byte id, string text)
        {
            // The length byte counts UTF-8 bytes, not characters: "é" is one character but two
            // bytes, so the data is {id, 2, 0xC3, 0xA9}.
            var bytes = Encoding.UTF8.GetBytes(text);
            Write(gnp, destinationAddress, command, id, new[] { (byte)bytes.Length }.Concat(bytes).ToArray());
        }
    }
}
