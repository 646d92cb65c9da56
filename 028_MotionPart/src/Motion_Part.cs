/*
 * Decides whether a device identifier belongs to this headset family and, if it does, builds the
 * device plug-in through a lazily created Autofac container. The host's MEF import finds
 * FamilyFactory, asks CanCreateInstance, then calls CreateInstance. CreateInstance runs the same
 * check again and resolves IDevicePlugin, passing the identifier as a typed constructor argument
 * so Autofac can wire PluginDevice to the registered settings, USB HID, protocol, work queue and
 * logger services. The container is a static shared by every factory call, and it is built on
 * first access unless one was assigned before that.
 */
using Autofac;
using DeviceFamilyFactoryPartInterface;
using DevicePluginInterface;
using GnProtocol;
using PluginHelpers;
using Motion_Part.Settings;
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
using System.ComponentModel.Composition;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using UsbHidDeviceInterface;

namespace Motion_Part
{
    /// <summary>
    /// Holds the one Autofac container that every plug-in is resolved from.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public static class IocContainer
    {
        private static IContainer container;

        public static IContainer Container
        {
            get
            {
                // The container is built only while the field is null, so a container assigned
                // through the setter beforehand is used as it is and none of the registrations
                // below apply.
                if (container == null)
                {
                    var builder = new ContainerBuilder();

                    // ExternallyOwned means the container never disposes the plug-ins, HID devices
                    // or protocol objects it creates, so whoever receives them must. Registrations
                    // with no lifetime give a new instance on every resolve.
                    builder.RegisterType<PluginDevice>().As<IDevicePlugin>().ExternallyOwned();
                    builder.RegisterType<SettingsMotion>().As<ISettingsMotion>();
                    builder.RegisterType<SettingsOffline>().As<ISettingsOffline>();
                    builder.RegisterType<UsbHidDevice.UsbHidDevice>().As<IUsbHidDevice>().ExternallyOwned();
                    builder.RegisterType<GnProtocolOverUsbHid.GnProtocolOverUsbHid>().As<IGnProtocol>().ExternallyOwned();

                    builder.RegisterType<WorkQueue>().As<IWorkQueue>();
                    // SingleInstance makes one logger that is shared by every resolved object.
                    builder.RegisterType<LoggerWrapper>().As<ILogger>().SingleInstance();
                    builder.RegisterType<SoundProfileSetting>().As<ISoundProfileSetting>();
                    builder.RegisterType<AudioProtectionSetting>().As<IAudioProtectionSetting>();
                    builder.RegisterType<MuteReminderToneSetting>().As<IMuteReminderToneSetting>();
                    builder.RegisterType<VoiceGuidanceSetting>().As<IVoiceGuidanceSetting>();
                    builder.RegisterType<VoiceGuidanceLanguageSetting>().As<IVoiceGuidanceLanguageSetting>();
                    builder.RegisterType<AutoRejectMobileCallSetting>().As<IAutoRejectMobileCallSetting>();
                    builder.RegisterType<BusyLightSetting>().As<IBusyLightSetting>();
                    builder.RegisterType<CallAssistSetting>().As<ICallAssistSetting>();
                    builder.RegisterType<IntelligentVolumeControlSetting>().As<IIntelligentVolumeControlSetting>();
                    builder.RegisterType<PowerNapSetting>().As<IPowerNapSetting>();
                    builder.RegisterType<FirmwareVersionSetting>().As<IFirmwareVersionSetting>();
                    builder.RegisterType<SkuIdSetting>().As<ISkuIdSetting>();

                    builder.RegisterType<SettingsProtectionHelper>().As<ISettingsProtectionHelper>();

                    // Assigns through the property setter, which stores the container in the
                    // field, so later reads skip the build.
                    Container = builder.Build();

                }
                return container;
            }

            set
            {
                container = value;
            }

        }
    }
    [Export(typeof(IDeviceFamilyFactoryPart))]
    internal class FamilyFactory : IDeviceFamilyFactoryPart
    {
        public bool CanCreateInstance(DeviceIdentifier deviceId)
        {
            // A USB identifier qualifies only with vendor 0x0B0E and product 0x094A or 0x094B. Any
            // other product breaks out of the switch and falls through to the later type checks.
            if (deviceId is UsbDeviceIdentifier usbDeviceIdentifier && usbDeviceIdentifier.VendorId == 0x0B0E)
            {
                switch (usbDeviceIdentifier.ProductId)
                {
                    case 0x094A:
                        return true;
                    case 0x094B:
                        return true;
                    default:
                        break;
                }
            }

            if (deviceId is OfflineDeviceIdentifier)
            {
                var offlineDevice = deviceId as OfflineDeviceIdentifier;

                // Offline codes are nullable, so both must be present before Value is read.
                // Offline, only product 0x094B is accepted, not 0x094A.
                if (offlineDevice.VendorId != null &&
                    offlineDevice.ProductId != null &&
                    offlineDevice.VendorId.Value == 0x0B0E &&
                    offlineDevice.ProductId.Value == 0x094B)
                {
                    return true;
                }

                // An offline identifier without vendor or product codes can still match on its
                // type codes. For example, VendorId null, MajorType 0x01 and SubType 0x12 returns
                // true.
                if (offlineDevice.MajorType != null &&
                    offlineDevice.SubType != null &&
                    offlineDevice.MajorType.Value == 0x01 &&
                    offlineDevice.SubType.Value == 0x12)
                {
                    return true;
                }

                return false;
            }


            if (deviceId is ChildDeviceIdentifier)
            {
                var childDeviceIdentifier = deviceId as ChildDeviceIdentifier;

                // Comparing a nullable to a constant is false when it is null, so the null tests
                // only make explicit what the comparisons already enforce.
                if (childDeviceIdentifier.ChildDeviceMajorType != null &&
                    childDeviceIdentifier.ChildDeviceMajorType == 0x01 &&
                    childDeviceIdentifier.ChildDeviceSubType != null &&
                    childDeviceIdentifier.ChildDeviceSubType == 0x12)
                {
                    return true;
                }

            }

            return false;
        }

        public IDevicePlugin CreateInstance(DeviceIdentifier deviceId)
        {
            // Any identifier that CanCreateInstance rejects gets null here, so callers may skip
            // the separate check.
            if (!CanCreateInstance(deviceId))
            {
                return null;
            }
            IDevicePlugin instance = null;

            // The UsbHid test comes before the general USB test, so an identifier that passes both
            // is resolved with the UsbHid parameter.
            if (deviceId is UsbHidDeviceIdentifier)
            {
                var usbHidDeviceIdentifier = (UsbHidDeviceIdentifier)deviceId;
                // The TypedParameter makes Autofac hand this identifier to the PluginDevice
                // constructor parameter declared with the given type. The container fills every
                // other parameter from the registrations.
                instance = IocContainer.Container.Resolve<IDevicePlugin>(new TypedParameter(typeof(UsbHidDeviceIdentifierEx.UsbHidDeviceIdentifierEx), usbHidDeviceIdentifier));
            }
            else if (deviceId is UsbDeviceIdentifier)
            {
                var usbDeviceIdentifier = (UsbDeviceIdentifier)deviceId;
                instance = IocContainer.Container.Resolve<IDevicePlugin>(new TypedParameter(typeof(UsbDeviceIdentifier), usbDeviceIdentifier));
            }
            else if (deviceId is ChildDeviceIdentifier)
            {
                var childDeviceIdentifier = (ChildDeviceIdentifierEx.ChildDeviceIdentifierEx)deviceId;
                instance = IocContainer.Container.Resolve<IDevicePlugin>(new TypedParameter(typeof(ChildDeviceIdentifierEx.ChildDeviceIdentifierEx), childDeviceIdentifier));
            }
            else if (deviceId is OfflineDeviceIdentifier)
            {
                var offlineDeviceIdentifier = (OfflineDeviceIdentifier)deviceId;
                instance = IocContainer.Container.Resolve<IDevicePlugin>(new TypedParameter(typeof(OfflineDeviceIdentifier), offlineDeviceIdentifier));
            }

            // Stays null if the identifier matches none of the four types.
            return instance;
        }

        public System.Version Version
        {
            get
            {
                // Reports the version of the assembly this factory is compiled into.
                return Assembly.GetExecutingAssembly().GetName().Version;
            }
        }

        public System.Guid Id
        {
            // A fixed identity for the factory. A new Guid is built on each call, but it always
            // has the same value.
            get { return new System.Guid("67A525D2-46DC-40CC-8991-DE9139C810CF"); }
        }
    }
}
