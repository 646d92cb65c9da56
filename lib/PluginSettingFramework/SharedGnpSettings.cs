/*
 * The GN protocol settings that several families share, with their descriptors, parameter ids and
 * device values. A family's setting class derives from one of these in the namespace its plug-in
 * names; deviceKind ("headset", "speakerphone") goes into the help texts.
 */
using System;
using GnProtocol;
using GnProtocolCommands;

namespace PluginSettingFramework
{
    /// <summary>
    /// The parameter id 0xFA9 is 4009 in decimal, which is in SettingsProtectionHelper's
    /// password-protected list, so this setting is locked while the device has a password.
    /// </summary>
    public abstract class VoiceGuidanceSettingBase : GnpBoolSetting
    {
        /// <summary>
        /// deviceKind is spliced into the help text; for example, "speakerphone" gives "...speech
        /// based information about speakerphone state...".
        /// </summary>
        protected VoiceGuidanceSettingBase(IGnProtocol gnProtocol, byte gnpDestinationAddress, string deviceKind)
            : base(gnProtocol, gnpDestinationAddress, 0xFA9, new Guid("EE99CC80-820A-48CA-8BE6-5C07B5A60FFF"), "Voice guidance",
                "Voice guidance provides speech based information about " + deviceKind + " state and can guide you through e.g. Bluetooth pairing.")
        {
        }

        /// <summary>
        /// The voice-prompts command is used for both the read and the write, and it carries the
        /// value as a bool, so no byte mapping happens here.
        /// </summary>
        protected override bool ReadFromDevice() => GnpConfigHsVoicePrompts.Read(GnProtocol, GnpDestinationAddress);

        protected override void WriteToDevice(bool value) => GnpConfigHsVoicePrompts.Write(GnProtocol, GnpDestinationAddress, value);
    }

    /// <summary>On writes 0x14, off 0x00; any other byte read back is on.</summary>
    public abstract class MuteReminderToneSettingBase : GnpBoolSetting
    {
        protected MuteReminderToneSettingBase(IGnProtocol gnProtocol, byte gnpDestinationAddress)
            : base(gnProtocol, gnpDestinationAddress, 5051, new Guid("8FE70A01-BF23-4F1F-A7B1-BA4E51E7B854"), "Mute reminder tone",
                "When enabled, a reminder tone will be played periodically when the microphone is muted.")
        {
        }

        /// <summary>
        /// Any nonzero interval counts as on. For example, a device that reports 0x05 reads as
        /// true, and writing true back then stores 0x14 (20), so any other interval is replaced by
        /// that one.
        /// </summary>
        protected override bool ReadFromDevice() => GnpConfigMuteReminderInterval.Read(GnProtocol, GnpDestinationAddress) > 0;

        /// <summary>
        /// On sends 0x14 and off sends 0x00; no other interval can be written through this setting.
        /// </summary>
        protected override void WriteToDevice(bool value) => GnpConfigMuteReminderInterval.Write(GnProtocol, GnpDestinationAddress, value ? (byte)0x14 : (byte)0x00);
    }

    public abstract class AutoRejectMobileCallSettingBase : GnpBoolSetting
    {
        protected AutoRejectMobileCallSettingBase(IGnProtocol gnProtocol, byte gnpDestinationAddress)
            : base(gnProtocol, gnpDestinationAddress, 4013, new Guid("191E77BF-AEDE-480E-A036-5245A618EDFD"), "Auto reject mobile call",
                "When enabled, an incoming mobile phone call is rejected while you are on another call.")
        {
        }

        /// <summary>
        /// Any nonzero byte read back counts as on; a write sends exactly 1 or 0.
        /// </summary>
        protected override bool ReadFromDevice() => GnpConfigAutoRejectMobileCall.Read(GnProtocol, GnpDestinationAddress) > 0;

        protected override void WriteToDevice(bool value) => GnpConfigAutoRejectMobileCall.Write(GnProtocol, GnpDestinationAddress, value ? (byte)1 : (byte)0);
    }

    public abstract class BusyLightSettingBase : GnpBoolSetting
    {
        protected BusyLightSettingBase(IGnProtocol gnProtocol, byte gnpDestinationAddress)
            : base(gnProtocol, gnpDestinationAddress, 4008, new Guid("F37F2179-91D4-41A6-93CC-8973DDCE92BA"), "Busy light",
                "When enabled, the busy light shows others that you are on a call.")
        {
        }

        /// <summary>
        /// Busy light uses the same mapping as auto reject: it reads nonzero as on and writes 1 or
        /// 0.
        /// </summary>
        protected override bool ReadFromDevice() => GnpConfigBusyLight.Read(GnProtocol, GnpDestinationAddress) > 0;

        protected override void WriteToDevice(bool value) => GnpConfigBusyLight.Write(GnProtocol, GnpDestinationAddress, value ? (byte)1 : (byte)0);
    }

    /// <summary>The tone of all sounds, sent as its place in the list: Normal 0, Bass 1, Treble 2.</summary>
    public abstract class SoundModeSettingBase : GnpListSetting
    {
        /// <summary>
        /// Unlike the other shared settings, the id and name come from the family's subclass.
        /// Families can therefore show parameter 5009 under their own descriptor while sharing the
        /// command and the three tones.
        /// </summary>
        protected SoundModeSettingBase(IGnProtocol gnProtocol, byte gnpDestinationAddress, Guid id, string name)
            : base(gnProtocol, gnpDestinationAddress, 5009, id, name, "Select an audio preference for all sounds.",
                new[] { "Normal", "Bass", "Treble" }, new byte[] { 0, 1, 2 })
        {
        }

        protected override byte ReadFromDevice() => GnpConfigSoundMode.Read(GnProtocol, GnpDestinationAddress);

        protected override void WriteToDevice(byte value) => GnpConfigSoundMode.Write(GnProtocol, GnpDestinationAddress, value);
    }

    /// <summary>SafeTone: the entries are sent as 0, 3 and 5.</summary>
    public abstract class AudioProtectionSettingBase : GnpListSetting
    {
        /// <summary>
        /// The display names and the byte array are paired by position, so the second entry,
        /// IntelliTone, is sent as 3. The two arrays must keep the same length and order.
        /// </summary>
        protected AudioProtectionSettingBase(IGnProtocol gnProtocol, byte gnpDestinationAddress)
            : base(gnProtocol, gnpDestinationAddress, 5004, new Guid("C6C4B882-1DC6-4FAA-8D27-B6ED726548C3"), "Audio protection (SafeTone)",
                "The headset will always protect you against sound spikes. You can select to also let the headset auto adjust the volume level, to limit your daily exposure to audio.",
                new[] { "Basic PeakStop protection against sound spikes", "IntelliTone average daily audio exposure", "Australian acoustic safety guideline (G.616)" },
                new byte[] { 0, 3, 5 })
        {
        }

        protected override byte ReadFromDevice() => GnpConfigIntellitoneLevel.Read(GnProtocol, GnpDestinationAddress);

        protected override void WriteToDevice(byte value) => GnpConfigIntellitoneLevel.Write(GnProtocol, GnpDestinationAddress, value);
    }

    /// <summary>The language of the voice guidance, sent as its place in the list.</summary>
    public abstract class VoiceGuidanceLanguageSettingBase : GnpListSetting
    {
        /// <summary>
        /// The seven languages map to bytes 0 through 6, so a new language needs both a name and
        /// its byte at the same position.
        /// </summary>
        protected VoiceGuidanceLanguageSettingBase(IGnProtocol gnProtocol, byte gnpDestinationAddress)
            : base(gnProtocol, gnpDestinationAddress, 5023, new Guid("AEF5B58C-3336-411C-90BC-9949A4EB2079"), "Voice guidance language",
                "The language the voice guidance speaks.",
                new[] { "English", "German", "French", "Spanish", "Italian", "Japanese", "Chinese" }, new byte[] { 0, 1, 2, 3, 4, 5, 6 })
        {
        }

        protected override byte ReadFromDevice() => GnpConfigVoicePromptLanguage.Read(GnProtocol, GnpDestinationAddress);

        protected override void WriteToDevice(byte value) => GnpConfigVoicePromptLanguage.Write(GnProtocol, GnpDestinationAddress, value);
    }

    public abstract class FirmwareVersionSettingBase : GnpStaticTextSetting
    {
        /// <summary>
        /// "None" is passed in the same place as the part number's default text, so it shows until
        /// the first read.
        /// </summary>
        protected FirmwareVersionSettingBase(IGnProtocol gnProtocol, byte gnpDestinationAddress)
            : base(gnProtocol, gnpDestinationAddress, new Guid("B5C7596C-3DB8-4AFC-9092-182FD511267C"), "Firmware version",
                "The current firmware version in this device.", "None")
        {
        }

        protected override string ReadFromDevice() => GnpIdentVersion.Read(GnProtocol, GnpDestinationAddress).ToString(3);
    }

    /// <summary>The part number; N/A until the first read, and for an empty answer.</summary>
    public abstract class SkuIdSettingBase : GnpStaticTextSetting
    {
        private const string DEFAULT_VALUE = "N/A";

        protected SkuIdSettingBase(IGnProtocol gnProtocol, byte gnpDestinationAddress)
            : base(gnProtocol, gnpDestinationAddress, new Guid("4B207E46-6B0F-4B83-9920-1D7C20011F19"), "Part number", "Stock keeping unit number.", DEFAULT_VALUE)
        {
        }

        protected override string ReadFromDevice()
        {
            var skuId = GnpConfigSkuId.Read(GnProtocol, GnpDestinationAddress);
            // A null answer and an empty answer both fall back to "N/A", so the field is never
            // blank.
            return string.IsNullOrEmpty(skuId) ? DEFAULT_VALUE : skuId;
        }
    }

    public abstract class AudioNameSettingBase : GnpStaticTextSetting
    {
        /// <summary>
        /// deviceKind appears twice in the help text; for example, "headset" gives "The headset
        /// name used in Windows applications. Make sure your softphone is using this headset name."
        /// </summary>
        protected AudioNameSettingBase(IGnProtocol gnProtocol, byte gnpDestinationAddress, string deviceKind)
            : base(gnProtocol, gnpDestinationAddress, new Guid("11E92897-C2A1-4090-9B62-F51DBCC5228C"), "Windows audio device name (USB)",
                "The " + deviceKind + " name used in Windows applications. Make sure your softphone is using this " + deviceKind + " name.", "None")
        {
        }

        /// <summary>
        /// This is the same read that the PluginSettings constructor uses for AudioName. The
        /// constructor logs and swallows a failure, but here the exception leaves this method.
        /// </summary>
        protected override string ReadFromDevice() => GnpIdentAudioName.Read(GnProtocol, GnpDestinationAddress);
    }
}
