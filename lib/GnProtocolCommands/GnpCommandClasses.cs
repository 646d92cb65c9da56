/*
 * Wraps single GN protocol values of the identity, config, device and Bluetooth production test
 * groups as static Read and Write methods. Each method takes the protocol and the destination
 * address of the unit to talk to. All but the attach event hand a group id and a value id, plus
 * any argument bytes, to GnpValue. The attach event instead takes a packet from GnpCommands and
 * sends it without waiting for a response. The identity reads mix group ids from GnpValue with
 * value ids from GnpCommands.
 */
using System;
using GnProtocol;

namespace GnProtocolCommands
{
    public static class GnpIdentId
    {
        /// <summary>The device's identity text (its serial number).</summary>
        public static string Read(IGnProtocol gnp, byte destinationAddress)
        {
            return GnpValue.ReadText(gnp, destinationAddress, GnpValue.GNP_IDENT, GnpCommands.GNP_IDENT_ID);
        }
    }

    public static class GnpIdentVersion
    {
        public static Version Read(IGnProtocol gnp, byte destinationAddress)
        {
            // The identity text is parsed by System.Version, so "1.2.3" gives 1.2.3. Text that is
            // not two to four dot-separated numbers throws.
            return new Version(GnpValue.ReadText(gnp, destinationAddress, GnpValue.GNP_IDENT, GnpCommands.GNP_IDENT_VERSION));
        }
    }

    public static class GnpIdentAudioName
    {
        /// <summary>The name the device has as an audio device on the PC.</summary>
        public static string Read(IGnProtocol gnp, byte destinationAddress)
        {
            // The value id comes from GnpValue, while the other identity reads take theirs from
            // GnpCommands.
            return GnpValue.ReadText(gnp, destinationAddress, GnpValue.GNP_IDENT, GnpValue.GNP_IDENT_AUDIO_NAME);
        }
    }

    public static class GnpConfigHsVoicePrompts
    {
        public static bool Read(IGnProtocol gnp, byte destinationAddress)
        {
            return GnpValue.ReadFlag(gnp, destinationAddress, GnpValue.GNP_CONFIG, GnpValue.GNP_CONFIG_HS_VOICE_PROMPTS);
        }

        public static void Write(IGnProtocol gnp, byte destinationAddress, bool value)
        {
            GnpValue.WriteFlag(gnp, destinationAddress, GnpValue.GNP_CONFIG, GnpValue.GNP_CONFIG_HS_VOICE_PROMPTS, value);
        }
    }

    public static class GnpConfigHsRinger
    {
        /// <summary>The ringer of the given phone: the target, then the ringer flag.</summary>
        public static byte[] Read(IGnProtocol gnp, byte destinationAddress, GnpEhookTarget target)
        {
            // The target goes out as an extra argument byte after the value id. The returned bytes
            // come back whole, without the flag picked out.
            return GnpValue.Read(gnp, destinationAddress, GnpValue.GNP_CONFIG, GnpValue.GNP_CONFIG_HS_RINGER, (byte)target);
        }

        public static void Write(IGnProtocol gnp, byte destinationAddress, GnpEhookTarget target, byte value)
        {
            // The target byte is sent before the value byte.
            GnpValue.Write(gnp, destinationAddress, GnpValue.GNP_CONFIG, GnpValue.GNP_CONFIG_HS_RINGER, (byte)target, value);
        }
    }

    public static class GnpConfigBluetoothName
    {
        public static string Read(IGnProtocol gnp, byte destinationAddress)
        {
            return GnpValue.ReadText(gnp, destinationAddress, GnpValue.GNP_CONFIG, GnpValue.GNP_CONFIG_BLUETOOTH_NAME);
        }

        public static void Write(IGnProtocol gnp, byte destinationAddress, string name)
        {
            GnpValue.WriteText(gnp, destinationAddress, GnpValue.GNP_CONFIG, GnpValue.GNP_CONFIG_BLUETOOTH_NAME, name);
        }
    }

    /// <summary>Whether the device's Bluetooth radio is on.</summary>
    public static class GnpConfigRadio
    {
        public static bool Read(IGnProtocol gnp, byte destinationAddress)
        {
            return GnpValue.ReadFlag(gnp, destinationAddress, GnpValue.GNP_CONFIG, GnpValue.GNP_CONFIG_RADIO);
        }

        public static void Write(IGnProtocol gnp, byte destinationAddress, bool value)
        {
            GnpValue.WriteFlag(gnp, destinationAddress, GnpValue.GNP_CONFIG, GnpValue.GNP_CONFIG_RADIO, value);
        }
    }

    public static class GnpConfigLoginPassword
    {
        /// <summary>The password bytes; all zero when no password is set.</summary>
        public static byte[] Read(IGnProtocol gnp, byte destinationAddress)
        {
            return GnpValue.Read(gnp, destinationAddress, GnpValue.GNP_CONFIG, GnpValue.GNP_CONFIG_LOGIN_PASSWORD);
        }

        public static void Clear(IGnProtocol gnp, byte destinationAddress)
        {
            // new byte[4] is zero-filled by the runtime, so this writes four zero bytes.
            GnpValue.Write(gnp, destinationAddress, GnpValue.GNP_CONFIG, GnpValue.GNP_CONFIG_LOGIN_PASSWORD, new byte[4]);
        }
    }

    /// <summary>The factory reset: Write starts it, Read tells whether it is done.</summary>
    public static class GnpConfigSetdefault
    {
        public static bool Read(IGnProtocol gnp, byte destinationAddress)
        {
            return GnpValue.ReadFlag(gnp, destinationAddress, GnpValue.GNP_CONFIG, GnpValue.GNP_CONFIG_SETDEFAULT);
        }

        public static void Write(IGnProtocol gnp, byte destinationAddress)
        {
            // No value bytes follow the value id.
            GnpValue.Write(gnp, destinationAddress, GnpValue.GNP_CONFIG, GnpValue.GNP_CONFIG_SETDEFAULT);
        }
    }

    public static class GnpConfigSkuId
    {
        public static string Read(IGnProtocol gnp, byte destinationAddress)
        {
            return GnpValue.ReadText(gnp, destinationAddress, GnpValue.GNP_CONFIG, GnpValue.GNP_CONFIG_SKU_ID);
        }
    }

    /// <summary>Asks to enter configuration mode; true when the device grants it.</summary>
    public static class GnpDeviceGetConfigModePermission
    {
        public static bool Read(IGnProtocol gnp, byte destinationAddress)
        {
            return GnpValue.ReadFlag(gnp, destinationAddress, GnpValue.GNP_DEVICE, GnpValue.GNP_DEVICE_GET_CONFIG_MODE_PERMISSION);
        }
    }

    public static class GnpDeviceEndConfigMode
    {
        public static void Write(IGnProtocol gnp, byte destinationAddress)
        {
            // Carries no value bytes, only the group and value id.
            GnpValue.Write(gnp, destinationAddress, GnpValue.GNP_DEVICE, GnpValue.GNP_DEVICE_END_CONFIG_MODE);
        }
    }

    /// <summary>Tells the device that the host is attached.</summary>
    public static class GnpDeviceAttachEvent
    {
        public static void SendEvent(IGnProtocol gnp, byte destinationAddress)
        {
            // GnpCommands returns a new packet on each access, so setting its address here changes
            // no other caller's packet.
            var attachEvent = GnpCommands.GnpDeviceAttachEvent;
            attachEvent.DestinationAddress = destinationAddress;
            // Sent with SendGnProtocolPacket, so no response is awaited.
            gnp.SendGnProtocolPacket(attachEvent);
        }
    }

    /// <summary>Clears the device's list of paired Bluetooth devices.</summary>
    public static class GnpBtProdTestPairingListResetCmd
    {
        public static void Write(IGnProtocol gnp, byte destinationAddress)
        {
            // Uses the Bluetooth production test group, not the Bluetooth group that the
            // pairing-mode and connect commands use.
            GnpValue.Write(gnp, destinationAddress, GnpValue.GNP_BT_PROD_TEST, GnpValue.GNP_BT_PROD_TEST_PAIRING_LIST_RESET);
        }
    }
}
