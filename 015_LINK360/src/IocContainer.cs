/*
 * Builds one Autofac container the first time the static Container property is read, mapping each
 * interface the plugin needs to a concrete device, USB HID, GN protocol, persistence, logging,
 * work queue or settings type. Later reads return that same container. The setter lets tests
 * install their own container, which is then returned without any building.
 */
using System.Diagnostics.CodeAnalysis;
using Autofac;

using PluginHelpers;
using LINK360.Settings;
using LINK360.Settings.AggregateSettings.PreferredSoftphone;
using LINK360.Settings.GnpSettings.AudioName;
using LINK360.Settings.GnpSettings.FirmwareVersion;
using LINK360.Settings.GnpSettings.PcAudio;
using LINK360.Settings.GnpSettings.RingtoneInHeadset;
using LINK360.Settings.GnpSettings.WirelessRange;
using LINK360.Settings.HidSettings.LyncCompliant;
using LINK360.Settings.HidSettings.ProprietaryTelephony;
using LINK360.Settings.PcSettings;
using LINK360.Settings.SettingsProtection;

using UsbHidDevice;
using UsbHidDeviceInterface;

using GnProtocol;
using GnProtocolOverUsbHid;

using SettingsPersister;

namespace LINK360
{
    [ExcludeFromCodeCoverage] // No reason to cover access to IoC static property that can be set in test.
    public abstract class IocContainer
    {
        public static IContainer Container
        {
            get
            {
                // A container that was built or assigned earlier is reused; only a null field
                // leads to a new build.
                if (container == null)
                {
                    var builder = new ContainerBuilder();

                    // ExternallyOwned tells Autofac not to dispose these instances when the
                    // container or scope is disposed, so whoever resolves them must dispose them.
                    // The same holds for the HID device and the GN protocol below.
                    builder.RegisterType<PluginDevice>().As<DevicePluginInterface.IDevicePlugin>().ExternallyOwned();
                    // With no lifetime given, Autofac's default applies: each resolve creates a
                    // new instance.
                    builder.RegisterType<SettingsLink360>().As<ISettingsLink360>();
                    builder.RegisterType<SettingsLink360ValuePack1>().As<ISettingsLink360ValuePack1>();
                    builder.RegisterType<SettingsOffline>().As<ISettingsOffline>();
                    builder.RegisterType<UsbHidDevice.UsbHidDevice>().As<IUsbHidDevice>().ExternallyOwned();
                    builder.RegisterType<GnProtocolOverUsbHid.GnProtocolOverUsbHid>().As<IGnProtocol>().ExternallyOwned();
                    builder.RegisterType<SettingsPersister.SettingsPersister>().As<ISettingsPersister>();
                    builder.RegisterType<LoggerWrapper>().As<ILogger>();
                    builder.RegisterType<WorkQueue>().As<IWorkQueue>();
                    builder.RegisterType<AudioNameSetting>().As<IAudioNameSetting>();
                    builder.RegisterType<PcAudioSetting>().As<IPcAudioSetting>();
                    builder.RegisterType<EnableCommunicationLinkControlSetting>().As<IEnableCommunicationLinkControlSetting>();
                    builder.RegisterType<FirmwareVersionSetting>().As<IFirmwareVersionSetting>();
                    builder.RegisterType<LyncCompliantSetting>().As<ILyncCompliantSetting>();
                    builder.RegisterType<ProprietaryTelephonySetting>().As<IProprietaryTelephonySetting>();
                    builder.RegisterType<PreferredSoftphoneSetting>().As<IPreferredSoftphoneSetting>();
                    builder.RegisterType<PreferredSoftphoneSettingValuePack1>().As<IPreferredSoftphoneSettingValuePack1>();
                    builder.RegisterType<WirelessRangeSetting>().As<IWirelessRangeSetting>();
                    builder.RegisterType<RingtoneInHeadsetSetting>().As<IRingtoneInHeadsetSetting>();
                    builder.RegisterType<SettingsProtectionHelper>().As<ISettingsProtectionHelper>();

                    // Build freezes the registrations; any type added after this point needs a new
                    // builder and container.
                    container = builder.Build();
                }

                return container;
            }

            // Assigning null makes the next read rebuild the default registrations.
            set { container = value; }
        }

        /// <summary>
        /// Static, so one container is shared by all callers in the process.
        /// </summary>
        private static IContainer container;
    }
}
