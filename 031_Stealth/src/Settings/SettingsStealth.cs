/*
 * The settings of a STEALTH headset: its headset settings and its product information, read from
 * and written to the headset over the GN protocol. ISettingsStealth serves a connected headset and
 * ISettingsOffline a remembered one; this headset has no softphone settings.
 */
using System.Collections.Generic;
using DevicePluginInterface;
using DevicePluginInterface.Settings;
using GnProtocol;
using PluginSettingFramework;
using Stealth.Settings.GnpSettings.AudioProtection;
using Stealth.Settings.GnpSettings.AutoRejectMobileCall;
using Stealth.Settings.GnpSettings.FirmwareVersion;
using Stealth.Settings.GnpSettings.MuteReminderTone;
using Stealth.Settings.GnpSettings.SkuId;
using Stealth.Settings.GnpSettings.SoundProfile;
using Stealth.Settings.GnpSettings.VoiceGuidance;
using Stealth.Settings.GnpSettings.VoiceGuidanceLanguage;

namespace Stealth.Settings
{
    /// <summary>
    /// The connected and offline settings share this base; unlike the SPEAK510Family ISettingsBase,
    /// it adds no softphone or BluetoothName members.
    /// </summary>
    public interface ISettingsBase : IPluginSettings
    {
    }

    public interface ISettingsStealth : ISettingsBase
    {
    }

    public interface ISettingsOffline : ISettingsBase
    {
    }

    public class SettingsStealth : PluginSettings, ISettingsStealth
    {
        private readonly IPluginSetting[] headsetSettings;
        private readonly IPluginSetting[] productInfoSettings;

        /// <summary>
        /// This constructor gets no IUsbHidDevice, so every setting is added through AddGnp with no
        /// USB condition, unlike in SettingsSpeak510.
        /// </summary>
        public SettingsStealth(DeviceIdentifier id, IGnProtocol gnProtocol, byte gnpDestinationAddress)
            : base(IocContainer.Container, "STEALTH", id, gnProtocol, gnpDestinationAddress)
        {
            // These six rows are passed to the Headset group in this order.
            headsetSettings = new IPluginSetting[]
            {
                AddGnp<ISoundProfileSetting>(),
                AddGnp<IAudioProtectionSetting>(),
                AddGnp<IMuteReminderToneSetting>(),
                AddGnp<IVoiceGuidanceSetting>(),
                AddGnp<IVoiceGuidanceLanguageSetting>(),
                AddGnp<IAutoRejectMobileCallSetting>()
            };
            // The firmware version and part number are only shown, never set.
            productInfoSettings = new IPluginSetting[] { AddGnp<IFirmwareVersionSetting>(), AddGnp<ISkuIdSetting>() };
        }

        protected override IEnumerable<SettingsGroup> Groups()
        {
            // Headset opens expanded and Product Information does not; both use the same shared
            // ids as SettingsSpeak510's Speakerphone and Product Information groups.
            yield return Group(SettingsGroup.SharedGroupId0, "Headset", true, headsetSettings);
            yield return Group(SettingsGroup.SharedGroupId2, "Product Information", false, productInfoSettings);
        }
    }
}
