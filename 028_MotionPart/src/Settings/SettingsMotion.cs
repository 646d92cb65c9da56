/*
 * The settings of a MOTION headset: its headset settings, those of its motion sensor, and its
 * product information, read from and written to the headset over the GN protocol. ISettingsMotion
 * serves a connected headset and ISettingsOffline a remembered one; this headset has no softphone
 * settings.
 */
using System.Collections.Generic;
using DevicePluginInterface;
using DevicePluginInterface.Settings;
using GnProtocol;
using Motion_Part.Settings.GnpSettings.AudioProtection;
using Motion_Part.Settings.GnpSettings.AutoRejectMobileCall;
using Motion_Part.Settings.GnpSettings.BusyLight;
using Motion_Part.Settings.GnpSettings.CallAssist;
using Motion_Part.Settings.GnpSettings.FirmwareVersion;
using Motion_Part.Settings.GnpSettings.IntelligentVolumeControl;
using Motion_Part.Settings.GnpSettings.MuteReminderTone;
using Motion_Part.Settings.GnpSettings.PowerNap;
using Motion_Part.Settings.GnpSettings.SkuId;
using Motion_Part.Settings.GnpSettings.SoundProfile;
using Motion_Part.Settings.GnpSettings.VoiceGuidance;
using Motion_Part.Settings.GnpSettings.VoiceGuidanceLanguage;
using PluginSettingFramework;

namespace Motion_Part.Settings
{
    /// <summary>
    /// Common type of the connected and offline settings, so either can stand where an
    /// ISettingsBase is expected.
    /// </summary>
    public interface ISettingsBase : IPluginSettings
    {
    }

    /// <summary>
    /// PluginDevice.CreateSettings resolves this interface with a DeviceIdentifier, an IGnProtocol
    /// and a byte, the three values SettingsMotion's constructor takes.
    /// </summary>
    public interface ISettingsMotion : ISettingsBase
    {
    }

    /// <summary>
    /// Resolved by PluginDevice.CreateOfflineSettings; SettingsOffline implements it with no
    /// settings.
    /// </summary>
    public interface ISettingsOffline : ISettingsBase
    {
    }

    public class SettingsMotion : PluginSettings, ISettingsMotion
    {
        /// <summary>
        /// The ten settings of the Headset group, in the order they are handed to Group.
        /// </summary>
        private readonly IPluginSetting[] headsetSettings;
        private readonly IPluginSetting[] productInfoSettings;

        /// <summary>
        /// Passes "MOTION" and the plug-in's container to PluginSettings together with the device's
        /// id, protocol and address.
        /// </summary>
        public SettingsMotion(DeviceIdentifier id, IGnProtocol gnProtocol, byte gnpDestinationAddress)
            : base(IocContainer.Container, "MOTION", id, gnProtocol, gnpDestinationAddress)
        {
            // Each AddGnp call names a setting by its interface and yields the setting itself,
            // which goes into the array.
            headsetSettings = new IPluginSetting[]
            {
                AddGnp<ISoundProfileSetting>(),
                AddGnp<IAudioProtectionSetting>(),
                AddGnp<IMuteReminderToneSetting>(),
                AddGnp<IVoiceGuidanceSetting>(),
                AddGnp<IVoiceGuidanceLanguageSetting>(),
                AddGnp<IAutoRejectMobileCallSetting>(),
                AddGnp<IBusyLightSetting>(),
                AddGnp<ICallAssistSetting>(),
                AddGnp<IIntelligentVolumeControlSetting>(),
                AddGnp<IPowerNapSetting>()
            };
            productInfoSettings = new IPluginSetting[] { AddGnp<IFirmwareVersionSetting>(), AddGnp<ISkuIdSetting>() };
        }

        /// <summary>
        /// Yields two groups, Headset with shared id 0 and Product Information with shared id 2;
        /// the third Group argument is true for the first and false for the second.
        /// </summary>
        protected override IEnumerable<SettingsGroup> Groups()
        {
            yield return Group(SettingsGroup.SharedGroupId0, "Headset", true, headsetSettings);
            yield return Group(SettingsGroup.SharedGroupId2, "Product Information", false, productInfoSettings);
        }
    }
}
