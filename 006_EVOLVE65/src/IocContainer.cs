/*
 * Holds one process-wide Autofac container that maps this plug-in's interfaces to concrete types:
 * the device plug-in, online and offline settings, USB HID transport, protocol, settings
 * persistence, work queue, logger and each individual setting. The container is built on the first
 * read of Container and reused afterwards, and the setter lets callers swap in another one.
 * Nothing is constructed until a type is resolved, and Autofac then fills constructor parameters
 * from these same registrations.
 */
using Autofac;
using PluginHelpers;

using GnProtocol;
using GnProtocolOverUsbHid;

using EVOLVE65.Settings;
using EVOLVE65.Settings.AggregateSettings.PreferredSoftphone;
using EVOLVE65.Settings.GnpSettings.AudioName;
using EVOLVE65.Settings.GnpSettings.AudioProtection;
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
using PluginSettingFramework;
using EVOLVE65.Settings.HidSettings.ProprietaryTelephony;
using EVOLVE65.Settings.GnpSettings.AutoRejectMobileCall;

using SettingsPersister;

using System.Diagnostics.CodeAnalysis;

using UsbHidDeviceInterface;
using UsbHidDevice;

namespace EVOLVE65
{
    /// <summary>
    /// Coverage tools skip this class.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public static class IocContainer
    {
        /// <summary>
        /// Null until the first read of Container, or after a caller assigns null; in either case
        /// the next read builds a fresh container.
        /// </summary>
        private static IContainer container = null;

        public static IContainer Container
        {
            get
            {
                if (container == null)
                {
                    // Each RegisterType/As pair exposes the concrete type only through the named
                    // interface, so resolving the concrete class itself would fail.
                    ContainerBuilder iocBuilder = new ContainerBuilder();

                    // ExternallyOwned means the container never disposes these instances; whoever
                    // resolves a plug-in, HID device or protocol object must release it.
                    iocBuilder.RegisterType<EVOLVE65.PluginDevice>()
                              .As<DevicePluginInterface.IDevicePlugin>()
                              .ExternallyOwned();

                    // Registrations without a lifetime use Autofac's default of one new instance
                    // per resolve, so two resolves of ISettingsEvolve65 yield two separate
                    // objects.
                    iocBuilder.RegisterType<EVOLVE65.Settings.SettingsEvolve65>()
                              .As<EVOLVE65.Settings.ISettingsEvolve65>();
                    
                    iocBuilder.RegisterType<EVOLVE65.Settings.SettingsOffline>()
                              .As<EVOLVE65.Settings.ISettingsOffline>();

                    iocBuilder.RegisterType<UsbHidDevice.UsbHidDevice>()
                              .As<IUsbHidDevice>()
                              .ExternallyOwned();

                    iocBuilder.RegisterType<GnProtocolOverUsbHid.GnProtocolOverUsbHid>()
                              .As<GnProtocol.IGnProtocol>()
                              .ExternallyOwned();

                    iocBuilder.RegisterType<SettingsPersister.SettingsPersister>()
                              .As<SettingsPersister.ISettingsPersister>();

                    iocBuilder.RegisterType<PluginHelpers.WorkQueue>()
                              .As<IWorkQueue>();

                    // Unlike the other registrations, every resolve of ILogger from this container
                    // returns the same LoggerWrapper.
                    iocBuilder.RegisterType<PluginHelpers.LoggerWrapper>()
                              .As<ILogger>()
                              .SingleInstance(); // Singleton instance.

                    // Each setting interface below also gets a new instance per resolve.
                    iocBuilder.RegisterType<AudioNameSetting>().As<IAudioNameSetting>();

                    iocBuilder.RegisterType<FirmwareVersionSetting>().As<IFirmwareVersionSetting>();
                    
                    iocBuilder.RegisterType<SkuIdSetting>().As<ISkuIdSetting>();

                    iocBuilder.RegisterType<VoiceGuidanceSetting>().As<IVoiceGuidanceSetting>();

                    iocBuilder.RegisterType<ButtonSoundsSetting>().As<IButtonSoundsSetting>();

                    iocBuilder.RegisterType<ToneSetting>().As<IToneSetting>();

                    iocBuilder.RegisterType<AudioProtectionSetting>().As<IAudioProtectionSetting>();

                    iocBuilder.RegisterType<MuteReminderToneSetting>().As<IMuteReminderToneSetting>();

                    iocBuilder.RegisterType<BusyLightSetting>().As<IBusyLightSetting>();

                    iocBuilder.RegisterType<AutoRejectMobileCallSetting>().As<IAutoRejectMobileCallSetting>();

                    iocBuilder.RegisterType<LyncCompliantSetting>().As<ILyncCompliantSetting>();

                    iocBuilder.RegisterType<PairedMobilePhoneSetting>().As<IPairedMobilePhoneSetting>();

                    iocBuilder.RegisterType<PairedMobilePhone2Setting>().As<IPairedMobilePhone2Setting>();

                    iocBuilder.RegisterType<UsbAudioSetting>().As<IUsbAudioSetting>();

                    iocBuilder.RegisterType<ProprietaryTelephonySetting>().As<IProprietaryTelephonySetting>();

                    iocBuilder.RegisterType<PreferredSoftphoneSetting>().As<IPreferredSoftphoneSetting>();

                    iocBuilder.RegisterType<EnableRingtoneInSoftphoneSetting>().As<IEnableRingtoneInSoftphoneSetting>();

                    iocBuilder.RegisterType<SettingsProtectionHelper>().As<ISettingsProtectionHelper>();

                    // A builder may be built only once; the result is cached in the field so later
                    // reads skip all registration.
                    container = iocBuilder.Build();
                }

                return container;
            }

            set
            {
                // Replaces the cached container; later reads return a non-null value as is,
                // without any of the registrations above.
                container = value;
            }
        }
    }
}
