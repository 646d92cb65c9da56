/*
 * The settings of an EVOLVE 65 headset: its headset, mobile phone and softphone settings and its
 * product information, read from and written to the headset over the GN protocol. The softphone
 * choice, the HID telephony and the audio name and Lync rows are there only for a headset on USB.
 * ISettingsEvolve65 serves a connected headset and ISettingsOffline a remembered one.
 */
using System.Collections.Generic;
using Autofac;
using DevicePluginInterface;
using DevicePluginInterface.Settings;
using EVOLVE65.Settings.AggregateSettings.PreferredSoftphone;
using EVOLVE65.Settings.GnpSettings.AudioName;
using EVOLVE65.Settings.GnpSettings.AudioProtection;
using EVOLVE65.Settings.GnpSettings.AutoRejectMobileCall;
using EVOLVE65.Settings.GnpSettings.BusyLight;
using EVOLVE65.Settings.GnpSettings.ButtonSounds;
using EVOLVE65.Settings.GnpSettings.EnableRingtoneInSoftphone;
using EVOLVE65.Settings.GnpSettings.FirmwareVersion;
using EVOLVE65.Settings.GnpSettings.MuteReminderTone;
using EVOLVE65.Settings.GnpSettings.PairedMobilePhone;
using EVOLVE65.Settings.GnpSettings.PairedMobilePhone2;
using EVOLVE65.Settings.GnpSettings.SkuId;
using EVOLVE65.Settings.GnpSettings.ToneSetting;
using EVOLVE65.Settings.GnpSettings.UsbAudio;
using EVOLVE65.Settings.GnpSettings.VoiceGuidance;
using EVOLVE65.Settings.HidSettings.LyncCompliant;
using EVOLVE65.Settings.HidSettings.ProprietaryTelephony;
using GnProtocol;
using PluginSettingFramework;
using UsbHidDeviceInterface;

namespace EVOLVE65.Settings
{
    /// <summary>
    /// Joins the plugin settings and softphone settings contracts; both the live and the offline
    /// interface derive from it and add nothing.
    /// </summary>
    public interface ISettingsBase : IPluginSettings, ISoftphoneSettings
    {
    }

    public interface ISettingsEvolve65 : ISettingsBase
    {
    }

    public interface ISettingsOffline : ISettingsBase
    {
    }

    public class SettingsEvolve65 : PluginSettings, ISettingsEvolve65
    {
        /// <summary>
        /// The four arrays hold the rows of the four groups that Groups() yields, each in the order
        /// it is passed to Group.
        /// </summary>
        private readonly IPluginSetting[] headsetSettings;
        private readonly IPluginSetting[] mobilePhoneSettings;
        private readonly IPluginSetting[] softphoneSettings;
        private readonly IPluginSetting[] productInfoSettings;

        /// <summary>
        /// The GN protocol settings below are built with no arguments of their own, while their
        /// constructors take an IGnProtocol and a destination address, the same two passed to the
        /// base constructor here.
        /// </summary>
        public SettingsEvolve65(DeviceIdentifier id, IUsbHidDevice usbHidDevice, IGnProtocol gnProtocol, byte gnpDestinationAddress)
            : base(IocContainer.Container, "EVOLVE 65", id, gnProtocol, gnpDestinationAddress)
        {
            headsetSettings = new IPluginSetting[]
            {
                AddGnp<IToneSetting>(),
                AddGnp<IButtonSoundsSetting>(),
                AddGnp<IAudioProtectionSetting>(),
                AddGnp<IMuteReminderToneSetting>(),
                AddGnp<IVoiceGuidanceSetting>(),
                AddGnp<IBusyLightSetting>()
            };
            mobilePhoneSettings = new IPluginSetting[]
            {
                AddGnp<IAutoRejectMobileCallSetting>(),
                AddGnp<IPairedMobilePhoneSetting>(),
                AddGnp<IPairedMobilePhone2Setting>()
            };

            // Stay null when the headset is not on USB, and are still put into the arrays below at
            // their fixed positions.
            IPluginSetting preferredSoftphone = null, audioName = null, lyncCompliant = null;
            // Tests the base class's UsbHidDeviceId, not the usbHidDevice argument.
            if (UsbHidDeviceId != null)
            {
                // Builds the preferred softphone row with the HID telephony setting as its second
                // type, for this USB device and this device's settings file name.
                preferredSoftphone = AddPreferredSoftphone<IPreferredSoftphoneSetting, IProprietaryTelephonySetting>(usbHidDevice, "EVOLVE65_DeviceSettings.xml");
                audioName = AddGnp<IAudioNameSetting>();
                // LyncCompliantSetting's constructor takes only an IUsbHidDevice, so Autofac's
                // TypedParameter supplies the usbHidDevice argument for that parameter type.
                lyncCompliant = Add<ILyncCompliantSetting>(new TypedParameter(typeof(IUsbHidDevice), usbHidDevice));
            }
            // Without USB, index 0 is null; the ringtone and USB audio rows are made in either
            // case.
            softphoneSettings = new[] { preferredSoftphone, AddGnp<IEnableRingtoneInSoftphoneSetting>(), AddGnp<IUsbAudioSetting>() };
            // Without USB, indexes 0 and 2 are null, leaving the firmware version and part number
            // rows.
            productInfoSettings = new[] { audioName, AddGnp<IFirmwareVersionSetting>(), lyncCompliant, AddGnp<ISkuIdSetting>() };
        }

        protected override IEnumerable<SettingsGroup> Groups()
        {
            // Only the Headset group passes true as the third argument.
            yield return Group(SettingsGroup.SharedGroupId0, "Headset", true, headsetSettings);
            yield return Group(SettingsGroup.SharedGroupId5, "Mobile phone", false, mobilePhoneSettings);
            yield return Group(SettingsGroup.SharedGroupId1, "Softphone (PC)", false, softphoneSettings);
            yield return Group(SettingsGroup.SharedGroupId2, "Product Information", false, productInfoSettings);
        }
    }
}
