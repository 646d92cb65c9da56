/*
 * Holds the single Autofac container that maps each plug-in service interface to its
 * implementation for this family. The container is built lazily on the first read of Container.
 * FamilyFactory resolves IDevicePlugin from it, so every dependency that plug-in's construction
 * asks for must be registered here. The setter can replace the whole container with another one.
 */
using System.Diagnostics.CodeAnalysis;
using Autofac;
using DevicePluginInterface;
using GnProtocol;
using GnProtocolOverUsbHid;
using SettingsPersister;
using UsbHidDeviceInterface;
using UsbHidDevice;
using PluginHelpers;
using SPEAK510Family.Settings;
using SPEAK510Family.Settings.GnpSettings.AudioName;
using SPEAK510Family.Settings.GnpSettings.BluetoothName;
using SPEAK510Family.Settings.GnpSettings.FirmwareVersion;
using SPEAK510Family.Settings.GnpSettings.SkuId;
using SPEAK510Family.Settings.GnpSettings.VoiceGuidance;
using SPEAK510Family.Settings.GnpSettings.ButtonConfiguration;
using SPEAK510Family.Settings.GnpSettings.SpeedDialNumber;
using SPEAK510Family.Settings.HidSettings.ClearPairingList;
using SPEAK510Family.Settings.HidSettings.LyncCompliant;
using SPEAK510Family.Settings.HidSettings.ProprietaryTelephony;
using SPEAK510Family.Settings.AggregateSettings.PreferredSoftphone;
using PluginSettingFramework;

namespace SPEAK510Family
{
    [ExcludeFromCodeCoverage]
    public static class IocContainer
    {
        /// <summary>
        /// Null until the first read of Container, or after null is assigned through the setter; in
        /// either case the next read builds it again.
        /// </summary>
        private static IContainer container;

        public static IContainer Container
        {
            get
            {
                if (container == null)
                {
                    var builder = new ContainerBuilder();
                    // Registrations without a lifetime modifier give a new instance on each
                    // resolve. ExternallyOwned means the container never disposes the plug-in, USB
                    // HID device or protocol objects it creates, so whoever resolves them owns
                    // their lifetime.
                    builder.RegisterType<PluginDevice>().As<IDevicePlugin>().ExternallyOwned();
                    builder.RegisterType<SettingsSpeak510>().As<ISettingsSpeak510>();
                    builder.RegisterType<SettingsUnsupportedVersions>().As<ISettingsUnsupportedVersions>();
                    builder.RegisterType<SettingsOffline>().As<ISettingsOffline>();
                    builder.RegisterType<UsbHidDevice.UsbHidDevice>().As<IUsbHidDevice>().ExternallyOwned();
                    builder.RegisterType<GnProtocolOverUsbHid.GnProtocolOverUsbHid>().As<IGnProtocol>().ExternallyOwned();
                    builder.RegisterType<SettingsPersister.SettingsPersister>().As<ISettingsPersister>();
                    builder.RegisterType<WorkQueue>().As<IWorkQueue>();
                    // SingleInstance makes one LoggerWrapper that is shared by every component
                    // resolved from this container.
                    builder.RegisterType<LoggerWrapper>().As<ILogger>().SingleInstance();
                    builder.RegisterType<AudioNameSetting>().As<IAudioNameSetting>();
                    builder.RegisterType<BluetoothNameSetting>().As<IBluetoothNameSetting>();
                    builder.RegisterType<FirmwareVersionSetting>().As<IFirmwareVersionSetting>();

                    builder.RegisterType<SkuIdSetting>().As<ISkuIdSetting>();
                    builder.RegisterType<VoiceGuidanceSetting>().As<IVoiceGuidanceSetting>();
                    builder.RegisterType<ButtonConfigurationSetting>().As<IButtonConfigurationSetting>();
                    builder.RegisterType<SpeedDialNumberSetting>().As<ISpeedDialNumberSetting>();

                    builder.RegisterType<ClearPairingListSetting>().As<IClearPairingListSetting>();
                    builder.RegisterType<LyncCompliantSetting>().As<ILyncCompliantSetting>();
                    builder.RegisterType<ProprietaryTelephonySetting>().As<IProprietaryTelephonySetting>();

                    builder.RegisterType<PreferredSoftphoneSetting>().As<IPreferredSoftphoneSetting>();

                    builder.RegisterType<SettingsProtectionHelper>().As<ISettingsProtectionHelper>();

                    // A new setting type needs its registration above this call. If an interface
                    // that a constructor asks for is not registered, resolution fails with an
                    // exception.
                    container = builder.Build();
                }
                return container;
            }
            // Replaces the container outright, with no merging of registrations; assigning null
            // makes the next read build the default container again.
            set { container = value; }
        }
    }
}
