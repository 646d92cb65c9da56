/*
 * Typed reads and writes for six one-byte settings of the GNP_CONFIG command, with one static
 * class per value id. Each Read asks GnpValue.Read for the value and keeps its first byte. Each
 * Write hands the byte to GnpValue.Write, which sends the id and then the byte, and waits for the
 * device's response. No class keeps state, so the calls can be made in any order and on any
 * address.
 */
using GnProtocol;

namespace GnProtocolCommands
{
    /// <summary>The tone of all sounds: 0 normal, 1 bass, 2 treble.</summary>
    public static class GnpConfigSoundMode
    {
        public static byte Read(IGnProtocol gnp, byte destinationAddress)
        {
            // GnpValue.Read has already dropped the echoed id, so index 0 is the setting itself;
            // any further bytes are ignored.
            return GnpValue.Read(gnp, destinationAddress, GnpValue.GNP_CONFIG, GnpValue.GNP_CONFIG_SOUND_MODE)[0];
        }

        public static void Write(IGnProtocol gnp, byte destinationAddress, byte value)
        {
            // The byte goes in as the params value, so the packet data is {id, value}: bass is
            // sent as {0x0C, 1}.
            GnpValue.Write(gnp, destinationAddress, GnpValue.GNP_CONFIG, GnpValue.GNP_CONFIG_SOUND_MODE, value);
        }
    }

    /// <summary>Whether the headset plays sounds for its buttons and status; not 0 is on.</summary>
    public static class GnpConfigButtonSounds
    {
        public static byte Read(IGnProtocol gnp, byte destinationAddress)
        {
            return GnpValue.Read(gnp, destinationAddress, GnpValue.GNP_CONFIG, GnpValue.GNP_CONFIG_BUTTON_SOUNDS)[0];
        }

        public static void Write(IGnProtocol gnp, byte destinationAddress, byte value)
        {
            // Any non-zero byte turns the sounds on. Write sends the byte as given, not normalized
            // to 1.
            GnpValue.Write(gnp, destinationAddress, GnpValue.GNP_CONFIG, GnpValue.GNP_CONFIG_BUTTON_SOUNDS, value);
        }
    }

    /// <summary>The audio protection level (SafeTone).</summary>
    public static class GnpConfigIntellitoneLevel
    {
        public static byte Read(IGnProtocol gnp, byte destinationAddress)
        {
            return GnpValue.Read(gnp, destinationAddress, GnpValue.GNP_CONFIG, GnpValue.GNP_CONFIG_INTELLITONE_LEVEL)[0];
        }

        public static void Write(IGnProtocol gnp, byte destinationAddress, byte value)
        {
            // The level byte is sent unchecked; its range is left to the device.
            GnpValue.Write(gnp, destinationAddress, GnpValue.GNP_CONFIG, GnpValue.GNP_CONFIG_INTELLITONE_LEVEL, value);
        }
    }

    /// <summary>How often the mute reminder tone plays; 0 is off.</summary>
    public static class GnpConfigMuteReminderInterval
    {
        public static byte Read(IGnProtocol gnp, byte destinationAddress)
        {
            // Reading 0 means the reminder is off.
            return GnpValue.Read(gnp, destinationAddress, GnpValue.GNP_CONFIG, GnpValue.GNP_CONFIG_MUTE_REMINDER_INTERVAL)[0];
        }

        public static void Write(IGnProtocol gnp, byte destinationAddress, byte value)
        {
            // Writing 0 turns the reminder off.
            GnpValue.Write(gnp, destinationAddress, GnpValue.GNP_CONFIG, GnpValue.GNP_CONFIG_MUTE_REMINDER_INTERVAL, value);
        }
    }

    /// <summary>Whether audio is optimized for music outside calls; not 0 is on.</summary>
    public static class GNPConfigMusicMode
    {
        public static byte Read(IGnProtocol gnp, byte destinationAddress)
        {
            return GnpValue.Read(gnp, destinationAddress, GnpValue.GNP_CONFIG, GnpValue.GNP_CONFIG_MUSIC_MODE)[0];
        }

        public static void Write(IGnProtocol gnp, byte destinationAddress, byte value)
        {
            // The value id is 0x10, the same number as a GNP_DEVICE id, but the GNP_CONFIG command
            // keeps them apart.
            GnpValue.Write(gnp, destinationAddress, GnpValue.GNP_CONFIG, GnpValue.GNP_CONFIG_MUSIC_MODE, value);
        }
    }

    /// <summary>Whether the headset's buttons control the softphone; not 0 is on.</summary>
    public static class GnpConfigSoftphoneIntegration
    {
        public static byte Read(IGnProtocol gnp, byte destinationAddress)
        {
            return GnpValue.Read(gnp, destinationAddress, GnpValue.GNP_CONFIG, GnpValue.GNP_CONFIG_SOFTPHONE_INTEGRATION)[0];
        }

        public static void Write(IGnProtocol gnp, byte destinationAddress, byte value)
        {
            // Ends once the device has answered the write.
            GnpValue.Write(gnp, destinationAddress, GnpValue.GNP_CONFIG, GnpValue.GNP_CONFIG_SOFTPHONE_INTEGRATION, value);
        }
    }
}
