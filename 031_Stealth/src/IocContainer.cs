/*
 * Holds one process-wide Autofac container that wires together the device plugin, its USB HID
 * transport and protocol, the settings objects and their helpers. The container is built lazily on
 * the first read of Container, and every plugin that FamilyFactory creates is resolved through it.
 */
using System.Diagnostics.CodeAnalysis;

using Autofac;
using Autofac.Builder;

using GnProtocol;

using GnProtocolOverUsbHid;

using PluginHelpers;
using Stealth.Settings;
using Stealth.Settings.GnpSettings.AudioProtection;
using Stealth.Settings.GnpSettings.AutoRejectMobileCall;
using Stealth.Settings.GnpSettings.FirmwareVersion;
using Stealth.Settings.GnpSettings.MuteReminderTone;
using Stealth.Settings.GnpSettings.SkuId;
using Stealth.Settings.GnpSettings.SoundProfile;
using Stealth.Settings.GnpSettings.VoiceGuidance;
using Stealth.Settings.GnpSettings.VoiceGuidanceLanguage;
using PluginSettingFramework;

using UsbHidDevice;

using UsbHidDeviceInterface;

namespace Stealth
{
    [ExcludeFromCodeCoverage]
    public static class IocContainer
    {
        private static IContainer container;

        public static IContainer Container
        {
            get
            {
                // The container is built only while the field is null. Assigning null through the
                // setter therefore makes the next read build a fresh one.
                if(container == null)
                {
                    var builder = new ContainerBuilder();
                    // Registrations without a lifetime default to a new instance per resolve.
                    // ExternallyOwned means the container never disposes these objects, so
                    // disposing them falls to whoever resolved them.
                    builder.RegisterType<PluginDevice>().As<DevicePluginInterface.IDevicePlugin>().ExternallyOwned();
                    builder.RegisterType<SettingsStealth>().As<ISettingsStealth>();
                    builder.RegisterType<SettingsOffline>().As<ISettingsOffline>();
                    builder.RegisterType<UsbHidDevice.UsbHidDevice>().As<IUsbHidDevice>().ExternallyOwned();
                    builder.RegisterType<GnProtocolOverUsbHid.GnProtocolOverUsbHid>().As<IGnProtocol>().ExternallyOwned();
                    builder.RegisterType<WorkQueue>().As<IWorkQueue>();
                    // The logger is the exception: one shared instance serves every component
                    // resolved from this container.
                    builder.RegisterType<LoggerWrapper>().As<ILogger>().SingleInstance();
                    builder.RegisterType<SoundProfileSetting>().As<ISoundProfileSetting>();
                    builder.RegisterType<AudioProtectionSetting>().As<IAudioProtectionSetting>();
                    builder.RegisterType<MuteReminderToneSetting>().As<IMuteReminderToneSetting>();
                    builder.RegisterType<VoiceGuidanceSetting>().As<IVoiceGuidanceSetting>();
                    builder.RegisterType<VoiceGuidanceLanguageSetting>().As<IVoiceGuidanceLanguageSetting>();
                    builder.RegisterType<AutoRejectMobileCallSetting>().As<IAutoRejectMobileCallSetting>();
                    builder.RegisterType<FirmwareVersionSetting>().As<IFirmwareVersionSetting>();
                    builder.RegisterType<SkuIdSetting>().As<ISkuIdSetting>();
                    builder.RegisterType<SettingsProtectionHelper>().As<ISettingsProtectionHelper>();

                    container = builder.Build();
                }

                return container;
            }

            // A container assigned here is used as it is, without any of the registrations above.
            set => container = value;
        }
    }
}
