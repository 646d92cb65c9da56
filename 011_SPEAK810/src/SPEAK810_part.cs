/*
 * Decides which attached or remembered devices this plug-in handles and builds a device object for
 * each of them. The host finds FamilyFactory through MEF and first asks CanCreateInstance, which
 * matches a fixed vendor and product ID list or a major/sub type pair. CreateInstance then has the
 * shared Autofac container resolve IDevicePlugin with the identifier as a typed parameter, so
 * Autofac picks the PluginDevice constructor for that identifier type. IocContainer builds the
 * container on first use and holds it for every later resolution in the process.
 */
using Autofac;
using Autofac.Builder;
using ChildDeviceIdentifierEx;
using DeviceFamilyFactoryPartInterface;
using DevicePluginInterface;
using GnProtocol;
using GnProtocolOverUsbHid;
using SettingsPersister;
using PluginHelpers;
using SPEAK810.Settings;
using SPEAK810.Settings.AggregateSettings.PreferredSoftphone;
using SPEAK810.Settings.GnpSettings.AudioName;
using SPEAK810.Settings.GnpSettings.BluetoothName;
using SPEAK810.Settings.GnpSettings.BluetoothSupport;
using SPEAK810.Settings.GnpSettings.ClearPairingList;
using SPEAK810.Settings.GnpSettings.EnableRingtoneInSoftphone;
using SPEAK810.Settings.GnpSettings.FirmwareVersion;
using SPEAK810.Settings.GnpSettings.SkuId;
using SPEAK810.Settings.GnpSettings.VoiceGuidance;
using SPEAK810.Settings.HidSettings.LyncCompliant;
using SPEAK810.Settings.HidSettings.ProprietaryTelephony;
using SPEAK810.Settings.SettingsProtection;
using System;
using System.ComponentModel.Composition;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using UsbDeviceInfo;
using UsbHidDeviceInterface;
using UsbHidDeviceIdentifierEx;

namespace SPEAK810
{
    /// <summary>
    /// The MEF export makes this class discoverable as an IDeviceFamilyFactoryPart without the host
    /// referencing the type directly.
    /// </summary>
    [Export(typeof (IDeviceFamilyFactoryPart))]
    public class FamilyFactory : IDeviceFamilyFactoryPart
    {
        /// <summary>
        /// Returns true on the first rule that matches. A USB identifier with vendor 0x0B0E and
        /// product 0x2544 returns true at once. An offline identifier with no vendor ID but
        /// MajorType 0x8 and SubType 0x4 skips the ID switch and matches on its type pair. Anything
        /// else falls through to false.
        /// </summary>
        public bool CanCreateInstance(DeviceIdentifier deviceId)
        {
            var usbDeviceId = deviceId as UsbDeviceIdentifier;
            // The null-conditional operator makes this compare a null int? with 0x0B0E when
            // deviceId is not a UsbDeviceIdentifier. That comparison is false, so non-USB
            // identifiers skip the switch without a separate null check.
            if (usbDeviceId?.VendorId == 0x0B0E)
                switch (usbDeviceId.ProductId)
                {
                    case 0x0971:
                    case 0x2544:
                    case 0x2546:
                        return true;
                }
            var offlineId = deviceId as OfflineDeviceIdentifier;
            if (offlineId != null)
            {
                if (offlineId.VendorId != null && offlineId.ProductId != null)
                    if (offlineId.VendorId.Value == 0x0B0E)
                        switch (offlineId.ProductId.Value)
                        {
                            case 0x0971:
                            case 0x2544:
                            case 0x2546:
                                return true;
                        }
                // This is a second, independent way for an offline record to match. It is checked
                // even when the vendor and product IDs are present but did not match.
                if (offlineId.MajorType != null && offlineId.MajorType == 0x8)
                    if (offlineId.SubType != null && offlineId.SubType == 0x4)
                        return true;
            }
            // Child identifiers carry no vendor or product ID of their own here, so only the
            // major/sub type pair is checked.
            var childDeviceIdentifier = deviceId as ChildDeviceIdentifier;
            if (childDeviceIdentifier != null)
                if (childDeviceIdentifier.ChildDeviceMajorType != null && childDeviceIdentifier.ChildDeviceMajorType == 0x8)
                    if (childDeviceIdentifier.ChildDeviceSubType != null && childDeviceIdentifier.ChildDeviceSubType == 0x4)
                        return true;
            return false;
        }

        /// <summary>
        /// Returns null when CanCreateInstance rejects the identifier or no branch's type fits.
        /// Only the first matching is-test runs. The type of each TypedParameter decides which
        /// PluginDevice constructor Autofac uses.
        /// </summary>
        public IDevicePlugin CreateInstance(DeviceIdentifier deviceId)
        {
            IDevicePlugin devicePlugin = null;
            if (CanCreateInstance(deviceId))
                if (deviceId is UsbHidDeviceIdentifier)
                {
                    var identifier = (UsbHidDeviceIdentifier) deviceId;
                    devicePlugin = IocContainer.Container.Resolve<IDevicePlugin>(
                        new TypedParameter(typeof (UsbHidDeviceIdentifierEx.UsbHidDeviceIdentifierEx), identifier));
                }
                else if (deviceId is UsbDeviceIdentifier)
                {
                    var identifier = (UsbDeviceIdentifier) deviceId;
                    devicePlugin = IocContainer.Container.Resolve<IDevicePlugin>(
                        new TypedParameter(typeof (UsbDeviceIdentifier), identifier));
                }
                else if (deviceId is OfflineDeviceIdentifier)
                {
                    var identifier = (OfflineDeviceIdentifier) deviceId;
                    devicePlugin = IocContainer.Container.Resolve<IDevicePlugin>(
                        new TypedParameter(typeof (OfflineDeviceIdentifier), identifier));
                }
                else if (deviceId is ChildDeviceIdentifier)
                {
                    var identifier = (ChildDeviceIdentifierEx.ChildDeviceIdentifierEx) deviceId;
                    devicePlugin = IocContainer.Container.Resolve<IDevicePlugin>(
                        new TypedParameter(typeof (ChildDeviceIdentifierEx.ChildDeviceIdentifierEx), identifier));
                }
            return devicePlugin;
        }

        /// <summary>
        /// A new Guid object is built on every read, but it always carries the same value, so the
        /// factory's identity never changes between calls.
        /// </summary>
        public Guid Id
        {
            get { return new Guid("66C04115-4103-4D01-A54F-D40C69380D56"); }
        }

        public Version Version
        {
            // The version is read from the assembly that contains this factory, so it tracks the
            // plug-in's build and not the device's firmware.
            get { return Assembly.GetExecutingAssembly().GetName().Version; }
        }
    }

    /// <summary>
    /// Holds one Autofac container shared by the whole plug-in. It is created lazily, the first
    /// time Container is read.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public static class IocContainer
    {
        private static IContainer _container;

        public static IContainer Container
        {
            get
            {
                if (_container == null)
                {
                    var containerBuilder = new ContainerBuilder();
                    // ExternallyOwned stops Autofac from disposing these instances.
                    // PluginDevice.Dispose disposes its own GnProtocol and USB HID device instead.
                    containerBuilder.RegisterType<PluginDevice>()
                        .As<IDevicePlugin>()
                        .ExternallyOwned();
                    containerBuilder.RegisterType<SettingsSpeak810>().As<ISettingsSpeak810>();
                    containerBuilder.RegisterType<SettingsOffline>().As<ISettingsOffline>();
                    containerBuilder.RegisterType<UsbHidDevice.UsbHidDevice>().As<IUsbHidDevice>().ExternallyOwned();
                    containerBuilder.RegisterType<GnProtocolOverUsbHid.GnProtocolOverUsbHid>().As<IGnProtocol>().ExternallyOwned();
                    containerBuilder.RegisterType<SettingsPersister.SettingsPersister>().As<ISettingsPersister>();
                    containerBuilder.RegisterType<WorkQueue>().As<IWorkQueue>();
                    // SingleInstance gives every device object the same logger. The other
                    // registrations use Autofac's default, so each Resolve creates a new instance.
                    containerBuilder.RegisterType<LoggerWrapper>()
                        .As<ILogger>()
                        .SingleInstance();
                    containerBuilder.RegisterType<VoiceGuidanceSetting>().As<IVoiceGuidanceSetting>();
                    containerBuilder.RegisterType<ProprietaryTelephonySetting>().As<IProprietaryTelephonySetting>();
                    containerBuilder.RegisterType<PreferredSoftphoneSetting>().As<IPreferredSoftphoneSetting>();
                    containerBuilder.RegisterType<EnableRingtoneInSoftphoneSetting>().As<IEnableRingtoneInSoftphoneSetting>();
                    containerBuilder.RegisterType<BluetoothNameSetting>().As<IBluetoothNameSetting>();
                    containerBuilder.RegisterType<BluetoothSupportSetting>().As<IBluetoothSupportSetting>();
                    containerBuilder.RegisterType<ClearPairingListSetting>().As<IClearPairingListSetting>();
                    containerBuilder.RegisterType<AudioNameSetting>().As<IAudioNameSetting>();
                    containerBuilder.RegisterType<LyncCompliantSetting>().As<ILyncCompliantSetting>();
                    containerBuilder.RegisterType<FirmwareVersionSetting>().As<IFirmwareVersionSetting>();
                    containerBuilder.RegisterType<SkuIdSetting>().As<ISkuIdSetting>();
                    containerBuilder.RegisterType<SettingsProtectionHelper>().As<ISettingsProtectionHelper>();

                    _container = containerBuilder.Build();
                }

                return _container;
            }
            // Assigning a container replaces the lazily built one for all later resolutions.
            // Assigning null makes the next read build a fresh one.
            set => _container = value;
        }
    }
}
