using GnProtocol;

namespace GnProtocolCommands
{
    /// <summary>Whether the headset's busy light shows that the user is on a call; not 0 is on.</summary>
    public static class GnpConfigBusyLight
    {
        public static byte Read(IGnProtocol gnp, byte destinationAddress)
        {
            return GnpValue.Read(gnp, destinationAddress, GnpValue.GNP_CONFIG, GnpValue.GNP_CONFIG_BUSY_LIGHT)[0];
        }

        public static void Write(IGnProtocol gnp, byte destinationAddress, byte value)
        {
            GnpValue.Write(gnp, destinationAddress, GnpValue.GNP_CONFIG, GnpValue.GNP_CONFIG_BUSY_LIGHT, value);
        }
    }

    /// <summary>Whether a mobile call that comes in during another call is rejected; not 0 is on.</summary>
    public static class GnpConfigAutoRejectMobileCall
    {
        public static byte Read(IGnProtocol gnp, byte destinationAddress)
        {
            return GnpValue.Read(gnp, destinationAddress, GnpValue.GNP_CONFIG, GnpValue.GNP_CONFIG_AUTO_REJECT_MOBILE_CALL)[0];
        }

        public static void Write(IGnProtocol gnp, byte destinationAddress, byte value)
        {
            GnpValue.Write(gnp, destinationAddress, GnpValue.GNP_CONFIG, GnpValue.GNP_CONFIG_AUTO_REJECT_MOBILE_CALL, value);
        }
    }

    /// <summary>The language of the voice prompts, by its number.</summary>
    public static class GnpConfigVoicePromptLanguage
    {
        public static byte Read(IGnProtocol gnp, byte destinationAddress)
        {
            return GnpValue.Read(gnp, destinationAddress, GnpValue.GNP_CONFIG, GnpValue.GNP_CONFIG_VOICE_PROMPT_LANGUAGE)[0];
        }

        public static void Write(IGnProtocol gnp, byte destinationAddress, byte value)
        {
            GnpValue.Write(gnp, destinationAddress, GnpValue.GNP_CONFIG, GnpValue.GNP_CONFIG_VOICE_PROMPT_LANGUAGE, value);
        }
    }

    /// <summary>Whether the headset takes audio over its USB cable; not 0 is on.</summary>
    public static class GnpConfigUsbAudio
    {
        public static byte Read(IGnProtocol gnp, byte destinationAddress)
        {
            return GnpValue.Read(gnp, destinationAddress, GnpValue.GNP_CONFIG, GnpValue.GNP_CONFIG_USB_AUDIO)[0];
        }

        public static void Write(IGnProtocol gnp, byte destinationAddress, byte value)
        {
            GnpValue.Write(gnp, destinationAddress, GnpValue.GNP_CONFIG, GnpValue.GNP_CONFIG_USB_AUDIO, value);
        }
    }

    /// <summary>Whether an incoming call is answered when the user puts the headset on; not 0 is on.</summary>
    public static class GnpConfigCallAssist
    {
        public static byte Read(IGnProtocol gnp, byte destinationAddress)
        {
            return GnpValue.Read(gnp, destinationAddress, GnpValue.GNP_CONFIG, GnpValue.GNP_CONFIG_CALL_ASSIST)[0];
        }

        public static void Write(IGnProtocol gnp, byte destinationAddress, byte value)
        {
            GnpValue.Write(gnp, destinationAddress, GnpValue.GNP_CONFIG, GnpValue.GNP_CONFIG_CALL_ASSIST, value);
        }
    }

    /// <summary>Whether the headset adjusts its volume to the noise around the user; not 0 is on.</summary>
    public static class GnpConfigIntelligentVolumeControl
    {
        public static byte Read(IGnProtocol gnp, byte destinationAddress)
        {
            return GnpValue.Read(gnp, destinationAddress, GnpValue.GNP_CONFIG, GnpValue.GNP_CONFIG_INTELLIGENT_VOLUME_CONTROL)[0];
        }

        public static void Write(IGnProtocol gnp, byte destinationAddress, byte value)
        {
            GnpValue.Write(gnp, destinationAddress, GnpValue.GNP_CONFIG, GnpValue.GNP_CONFIG_INTELLIGENT_VOLUME_CONTROL, value);
        }
    }

    /// <summary>Whether the headset saves power while it lies still; not 0 is on.</summary>
    public static class GnpConfigPowerNap
    {
        public static byte Read(IGnProtocol gnp, byte destinationAddress)
        {
            return GnpValue.Read(gnp, destinationAddress, GnpValue.GNP_CONFIG, GnpValue.GNP_CONFIG_POWER_NAP)[0];
        }

        public static void Write(IGnProtocol gnp, byte destinationAddress, byte value)
        {
            GnpValue.Write(gnp, destinationAddress, GnpValue.GNP_CONFIG, GnpValue.GNP_CONFIG_POWER_NAP, value);
        }
    }

    /// <summary>What the speakerphone's programmable button does, by its number.</summary>
    public static class GnpConfigButtonConfiguration
    {
        public static byte Read(IGnProtocol gnp, byte destinationAddress)
        {
            return GnpValue.Read(gnp, destinationAddress, GnpValue.GNP_CONFIG, GnpValue.GNP_CONFIG_BUTTON_CONFIGURATION)[0];
        }

        public static void Write(IGnProtocol gnp, byte destinationAddress, byte value)
        {
            GnpValue.Write(gnp, destinationAddress, GnpValue.GNP_CONFIG, GnpValue.GNP_CONFIG_BUTTON_CONFIGURATION, value);
        }
    }

    /// <summary>The number the speakerphone's button dials when it is set to speed dial.</summary>
    public static class GnpConfigSpeedDialNumber
    {
        public static string Read(IGnProtocol gnp, byte destinationAddress)
        {
            return GnpValue.ReadText(gnp, destinationAddress, GnpValue.GNP_CONFIG, GnpValue.GNP_CONFIG_SPEED_DIAL_NUMBER);
        }

        public static void Write(IGnProtocol gnp, byte destinationAddress, string number)
        {
            GnpValue.WriteText(gnp, destinationAddress, GnpValue.GNP_CONFIG, GnpValue.GNP_CONFIG_SPEED_DIAL_NUMBER, number);
        }
    }

    /// <summary>The name of a paired mobile phone: index 0 the first, 1 the second.</summary>
    public static class GnpBtRemoteName
    {
        public static string Read(IGnProtocol gnp, byte destinationAddress, int index)
        {
            return GnpValue.ReadText(gnp, destinationAddress, GnpValue.GNP_BT, (byte)(GnpValue.GNP_BT_REMOTE_NAME + index));
        }
    }
}
