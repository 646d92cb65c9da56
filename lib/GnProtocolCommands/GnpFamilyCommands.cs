using GnProtocol;

namespace GnProtocolCommands
{
    /// <summary>A one-byte configuration value of the headset and speakerphone families.</summary>
    public abstract class GnpConfigByte
    {
        protected static byte Read(IGnProtocol gnp, byte destinationAddress, byte id)
        {
            return GnpValue.Read(gnp, destinationAddress, GnpValue.GNP_CONFIG, id)[0];
        }

        protected static void Write(IGnProtocol gnp, byte destinationAddress, byte id, byte value)
        {
            GnpValue.Write(gnp, destinationAddress, GnpValue.GNP_CONFIG, id, value);
        }
    }

    /// <summary>Whether the headset's busy light shows that the user is on a call; not 0 is on.</summary>
    public class GnpConfigBusyLight : GnpConfigByte
    {
        public static byte Read(IGnProtocol gnp, byte destinationAddress) => Read(gnp, destinationAddress, GnpValue.GNP_CONFIG_BUSY_LIGHT);
        public static void Write(IGnProtocol gnp, byte destinationAddress, byte value) => Write(gnp, destinationAddress, GnpValue.GNP_CONFIG_BUSY_LIGHT, value);
    }

    /// <summary>Whether a mobile call that comes in during another call is rejected; not 0 is on.</summary>
    public class GnpConfigAutoRejectMobileCall : GnpConfigByte
    {
        public static byte Read(IGnProtocol gnp, byte destinationAddress) => Read(gnp, destinationAddress, GnpValue.GNP_CONFIG_AUTO_REJECT_MOBILE_CALL);
        public static void Write(IGnProtocol gnp, byte destinationAddress, byte value) => Write(gnp, destinationAddress, GnpValue.GNP_CONFIG_AUTO_REJECT_MOBILE_CALL, value);
    }

    /// <summary>The language of the voice prompts, by its number.</summary>
    public class GnpConfigVoicePromptLanguage : GnpConfigByte
    {
        public static byte Read(IGnProtocol gnp, byte destinationAddress) => Read(gnp, destinationAddress, GnpValue.GNP_CONFIG_VOICE_PROMPT_LANGUAGE);
        public static void Write(IGnProtocol gnp, byte destinationAddress, byte value) => Write(gnp, destinationAddress, GnpValue.GNP_CONFIG_VOICE_PROMPT_LANGUAGE, value);
    }

    /// <summary>Whether the headset takes audio over its USB cable; not 0 is on.</summary>
    public class GnpConfigUsbAudio : GnpConfigByte
    {
        public static byte Read(IGnProtocol gnp, byte destinationAddress) => Read(gnp, destinationAddress, GnpValue.GNP_CONFIG_USB_AUDIO);
        public static void Write(IGnProtocol gnp, byte destinationAddress, byte value) => Write(gnp, destinationAddress, GnpValue.GNP_CONFIG_USB_AUDIO, value);
    }

    public class GnpConfigCallAssist : GnpConfigByte
    {
        public static byte Read(IGnProtocol gnp, byte destinationAddress) => Read(gnp, destinationAddress, GnpValue.GNP_CONFIG_CALL_ASSIST);
        public static void Write(IGnProtocol gnp, byte destinationAddress, byte value) => Write(gnp, destinationAddress, GnpValue.GNP_CONFIG_CALL_ASSIST, value);
    }

    public class GnpConfigIntelligentVolumeControl : GnpConfigByte
    {
        public static byte Read(IGnProtocol gnp, byte destinationAddress) => Read(gnp, destinationAddress, GnpValue.GNP_CONFIG_INTELLIGENT_VOLUME_CONTROL);
        public static void Write(IGnProtocol gnp, byte destinationAddress, byte value) => Write(gnp, destinationAddress, GnpValue.GNP_CONFIG_INTELLIGENT_VOLUME_CONTROL, value);
    }

    public class GnpConfigPowerNap : GnpConfigByte
    {
        public static byte Read(IGnProtocol gnp, byte destinationAddress) => Read(gnp, destinationAddress, GnpValue.GNP_CONFIG_POWER_NAP);
        public static void Write(IGnProtocol gnp, byte destinationAddress, byte value) => Write(gnp, destinationAddress, GnpValue.GNP_CONFIG_POWER_NAP, value);
    }

    /// <summary>What the speakerphone's programmable button does, by its number.</summary>
    public class GnpConfigButtonConfiguration : GnpConfigByte
    {
        public static byte Read(IGnProtocol gnp, byte destinationAddress) => Read(gnp, destinationAddress, GnpValue.GNP_CONFIG_BUTTON_CONFIGURATION);
        public static void Write(IGnProtocol gnp, byte destinationAddress, byte value) => Write(gnp, destinationAddress, GnpValue.GNP_CONFIG_BUTTON_CONFIGURATION, value);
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
