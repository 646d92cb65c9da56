/*
 * Wraps the dongle's GN protocol settings and Bluetooth actions as static Read and Write methods
 * over GnpValue. These cover byte settings, on/off flags and actions that take no argument. Each
 * call addresses one unit by destinationAddress and works on one value id in the config, device or
 * Bluetooth group. Byte settings return only the first byte of GnpValue.Read's result, so an empty
 * result throws IndexOutOfRangeException.
 */
using GnProtocol;

namespace GnProtocolCommands
{
    /// <summary>The preferred softphone, by its GN protocol softphone id.</summary>
    public static class GnpConfigPreferredSoftphone
    {
        public static byte Read(IGnProtocol gnp, byte destinationAddress)
        {
            // Indexing with [0] keeps only the first returned byte and drops any bytes after it.
            return GnpValue.Read(gnp, destinationAddress, GnpValue.GNP_CONFIG, GnpValue.GNP_CONFIG_PREFERRED_SOFTPHONE)[0];
        }

        public static void Write(IGnProtocol gnp, byte destinationAddress, byte softphoneId)
        {
            // The id goes out as the single value byte and is not checked here.
            GnpValue.Write(gnp, destinationAddress, GnpValue.GNP_CONFIG, GnpValue.GNP_CONFIG_PREFERRED_SOFTPHONE, softphoneId);
        }
    }

    /// <summary>The radio power, which sets the wireless range.</summary>
    public static class GnpConfigRfPower
    {
        public static byte Read(IGnProtocol gnp, byte destinationAddress)
        {
            return GnpValue.Read(gnp, destinationAddress, GnpValue.GNP_CONFIG, GnpValue.GNP_CONFIG_RF_POWER)[0];
        }

        public static void Write(IGnProtocol gnp, byte destinationAddress, byte power)
        {
            // Any byte is passed through, since the allowed power levels are not checked here.
            GnpValue.Write(gnp, destinationAddress, GnpValue.GNP_CONFIG, GnpValue.GNP_CONFIG_RF_POWER, power);
        }
    }

    public static class GnpConfigPowersave
    {
        /// <summary>
        /// Write only; this class has no Read for the value.
        /// </summary>
        public static void Write(IGnProtocol gnp, byte destinationAddress, byte powersave)
        {
            GnpValue.Write(gnp, destinationAddress, GnpValue.GNP_CONFIG, GnpValue.GNP_CONFIG_POWERSAVE, powersave);
        }
    }

    /// <summary>Whether the dongle pairs with a headset by itself.</summary>
    public static class GnpConfigAutoPairing
    {
        public static bool Read(IGnProtocol gnp, byte destinationAddress)
        {
            return GnpValue.ReadFlag(gnp, destinationAddress, GnpValue.GNP_CONFIG, GnpValue.GNP_CONFIG_AUTO_PAIRING);
        }

        public static void Write(IGnProtocol gnp, byte destinationAddress, bool value)
        {
            GnpValue.WriteFlag(gnp, destinationAddress, GnpValue.GNP_CONFIG, GnpValue.GNP_CONFIG_AUTO_PAIRING, value);
        }
    }

    /// <summary>Whether audio played on the PC goes to the headset by itself.</summary>
    public static class GnpDeviceAutoAudioDetection
    {
        public static bool Read(IGnProtocol gnp, byte destinationAddress)
        {
            return GnpValue.ReadFlag(gnp, destinationAddress, GnpValue.GNP_DEVICE, GnpValue.GNP_DEVICE_AUTO_AUDIO_DETECTION);
        }

        public static void Write(IGnProtocol gnp, byte destinationAddress, bool value)
        {
            GnpValue.WriteFlag(gnp, destinationAddress, GnpValue.GNP_DEVICE, GnpValue.GNP_DEVICE_AUTO_AUDIO_DETECTION, value);
        }
    }

    /// <summary>Whether the audio link between the dongle and the headset is open.</summary>
    public static class GnpDeviceCommunicationLink
    {
        public static bool Read(IGnProtocol gnp, byte destinationAddress)
        {
            return GnpValue.ReadFlag(gnp, destinationAddress, GnpValue.GNP_DEVICE, GnpValue.GNP_DEVICE_COMMUNICATION_LINK);
        }

        public static void Write(IGnProtocol gnp, byte destinationAddress, bool value)
        {
            GnpValue.WriteFlag(gnp, destinationAddress, GnpValue.GNP_DEVICE, GnpValue.GNP_DEVICE_COMMUNICATION_LINK, value);
        }
    }

    public static class GnpBtEnterPairingMode
    {
        public static void Write(IGnProtocol gnp, byte destinationAddress)
        {
            // Actions send only the group and value id, with no value bytes, and return nothing
            // from the response.
            GnpValue.Write(gnp, destinationAddress, GnpValue.GNP_BT, GnpValue.GNP_BT_ENTER_PAIRING_MODE);
        }
    }

    /// <summary>Connects the dongle to the last headset it was connected to.</summary>
    public static class GnpBtConnect
    {
        public static void Write(IGnProtocol gnp, byte destinationAddress)
        {
            GnpValue.Write(gnp, destinationAddress, GnpValue.GNP_BT, GnpValue.GNP_BT_CONNECT);
        }
    }

    public static class GnpBtDisconnect
    {
        public static void Write(IGnProtocol gnp, byte destinationAddress)
        {
            GnpValue.Write(gnp, destinationAddress, GnpValue.GNP_BT, GnpValue.GNP_BT_DISCONNECT);
        }
    }
}
