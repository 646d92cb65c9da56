/*
 * Represents one connected or remembered speakerphone to the host and routes every settings call
 * to a settings object picked when the instance is built. Four constructors cover a USB HID
 * connection, a child device reached through a parent, a plain USB device in firmware-update mode,
 * and an offline record. The USB HID and child paths open a USB HID device and a GnProtocol
 * channel, read the serial number, and then resolve ISettingsSpeak810 with those objects and a
 * destination address. Every public operation takes one lock and treats a null _usbHidDevice as
 * "no live device". Dispose nulls that field, so after disposal these operations only log and
 * return.
 */
using Autofac;
using ChildDeviceIdentifierEx;
using CustomNameFeatureInterface;
using DevicePluginInterface;
using DevicePluginInterface.Settings;
using FirmwareUpdateFeatureInterface;
using FirmwareUpdateOtaFeatureInterface;
using GnProtocol;
using PluginHelpers;
using SPEAK810.Settings;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using UsbDeviceInfo;
using UsbHidDeviceIdentifierEx;
using UsbHidDeviceInterface;
using Version = System.Version;

namespace SPEAK810
{
    /// <summary>
    /// Implements the device plug-in contract together with property-change notification,
    /// custom-name and firmware-update features. Which fields are filled depends on the constructor
    /// that ran.
    /// </summary>
    internal class PluginDevice : IDevicePlugin, INotifyPropertyChanged, ICustomNameFeature, IFirmwareUpdateFeature,
        IFirmwareUpdateOtaFeature
    {
        private const string SPEAK810_THUMBNAIL = @"pack://application:,,,/SPEAK810_Part;component/Resources/SPEAK810_80x80.png";

        private const string SPEAK810_IMAGE = @"pack://application:,,,/SPEAK810_Part;component/Resources/SPEAK810_380x380.png";

        private const string SPEAK810_PRODUCT_NAME = "Fenlario SPEAK 810";

        /// <summary>
        /// Only the first 12 characters of the identity string read from the device are kept as the
        /// serial number.
        /// </summary>
        private const int SERIAL_NUMBER_LENGTH = 12;

        /// <summary>
        /// Serialises the settings operations, ResetDevicePassword and Dispose, so that disposal
        /// cannot release the device while another call is using it.
        /// </summary>
        private readonly object _devicePluginLock = new object();

        private readonly ISettingsBase _settings;

        private IUsbHidDevice _usbHidDevice;

        private IGnProtocol _gnProtocol;

        private readonly IWorkQueue _workQueue;

        private readonly ILogger _logger;

        /// <summary>
        /// Sent with every GnProtocol command and given to the settings object. The USB HID
        /// constructor sets 8 and the child constructor sets 4. Other constructors leave it at 0
        /// and open no protocol.
        /// </summary>
        private byte _gnpDestinationAddress;

        private string _customName;
        private Guid _softphoneInFocus;

        public event ChangedHandler<Exception, bool> ExceptionFromWorkerThread;

        public DeviceIdentifier Id { get; }

        public string ProductName => SPEAK810_PRODUCT_NAME;

        public string CustomName
        {
            get => _customName;
            internal set
            {
                // Raises PropertyChanged only when the name actually changes. Refreshing settings
                // with the same Bluetooth name therefore sends no event.
                if (_customName == value) return;
                _customName = value;
                NotifyPropertyChanged("CustomName");
            }
        }

        public bool HasAudioName { get; }

        public string AudioName { get; }

        public Uri ThumbnailImageUri => new Uri(SPEAK810_THUMBNAIL);

        public Uri FullSizeImageUri => new Uri(SPEAK810_IMAGE);

        public bool SupportsFirmwareVersion => true;

        public Version FirmwareVersion { get; }

        public bool SupportsSerialNumber { get; }

        public string SerialNumber { get; }

        /// <summary>
        /// True only for the USB HID and child constructors, which open a device, and false again
        /// once Dispose has run.
        /// </summary>
        public bool SupportsSoftphoneIntegration => _usbHidDevice != null;

        public bool SupportsUsbConnection => true;
        public bool IsUsbConnected { get; }

        public bool SupportsBluetoothConnection => true;
        public bool IsBluetoothConnected { get; }

        public IDevicePluginSettings Settings => _settings;

        /// <summary>
        /// Reloads settings from the device and then copies the Bluetooth name and the softphone in
        /// focus into this object's own notifying properties. Finally it raises "Settings" so bound
        /// views refresh.
        /// </summary>
        public void UpdateSettingsFromDevice()
        {
            lock (_devicePluginLock)
            {
                // The offline and firmware-update constructors never set _usbHidDevice, so for
                // those instances this guard always logs and returns, just as it does after
                // Dispose.
                if (_usbHidDevice == null)
                {
                    _logger.Write("SPEAK 810: UpdateSettingsFromDevice - Device disposed");
                    return;
                }

                _settings.UpdateSettingsFromDevice();
                CustomName = _settings.BluetoothName;
                SoftphoneInFocus = _settings.SoftphoneInFocus;
                NotifyPropertyChanged("Settings");
            }
        }

        /// <summary>
        /// Only records the value in the settings object. Nothing is applied to the device until
        /// ApplySettings runs.
        /// </summary>
        public void SetSetting(Guid id, IBaseSettingValue newValue)
        {
            lock (_devicePluginLock)
            {
                if (_usbHidDevice == null)
                {
                    _logger.Write("SPEAK 810: SetSetting - Device disposed");
                    return;
                }

                _logger.Write($"SPEAK 810: Setting: {id} changed to {newValue}");
                _settings.SetSetting(id, newValue);
                NotifyPropertyChanged("Settings");
            }
        }

        /// <summary>
        /// Writes the pending settings to the device and then re-copies the name and the softphone
        /// in focus, because applying can change both.
        /// </summary>
        public void ApplySettings()
        {
            lock (_devicePluginLock)
            {
                if (_usbHidDevice == null)
                {
                    _logger.Write("SPEAK 810: ApplySettings - Device disposed");
                    return;
                }

                _settings.ApplySettings();
                CustomName = _settings.BluetoothName;
                SoftphoneInFocus = _settings.SoftphoneInFocus;
                NotifyPropertyChanged("Settings");
            }
        }

        /// <summary>
        /// Reports false when there is no live device, so the host will not prompt to save changes
        /// it could not apply.
        /// </summary>
        public bool HasUnsavedChanges()
        {
            lock (_devicePluginLock)
            {
                if (_usbHidDevice == null)
                {
                    _logger.Write("SPEAK 810: HasUnsavedChanges - Device disposed");
                    return false;
                }

                return _settings.HasUnsavedChanges();
            }
        }

        public void Invoke(Guid id)
        {
            lock (_devicePluginLock)
            {
                if (_usbHidDevice == null)
                {
                    _logger.Write("SPEAK 810: Invoke - Device disposed");
                    return;
                }

                _settings.Invoke(id);
                NotifyPropertyChanged("Settings");
            }
        }

        /// <summary>
        /// Passes the list straight through to the settings object without taking the lock or
        /// checking for a live device.
        /// </summary>
        public List<int> ProtectedParameterIds
        {
            set => _settings.ProtectedParameterIds = value;
        }

        public bool SupportsResetSettingsToDefaultValues => _settings.SupportsResetSettingsToDefaultValues;

        public void ResetSettingsToDefaultValues()
        {
            lock (_devicePluginLock)
            {
                if (_usbHidDevice == null)
                {
                    _logger.Write("SPEAK 810: ResetSettingsToDefaultValues - Device disposed");
                    return;
                }

                _settings.ResetSettingsToDefaultValues();
                CustomName = _settings.BluetoothName;
                SoftphoneInFocus = _settings.SoftphoneInFocus;
                NotifyPropertyChanged("Settings");
            }
        }

        /// <summary>
        /// Sends a GnProtocol clear of the login password to the destination address and returns no
        /// result. The settings object is not refreshed afterwards.
        /// </summary>
        public void ResetDevicePassword()
        {
            lock (_devicePluginLock)
            {
                if (_usbHidDevice == null)
                {
                    _logger.Write("SPEAK 810: ResetDevicePassword - Device disposed");
                    return;
                }

                GnProtocolCommands.GnpConfigLoginPassword.Clear(_gnProtocol, _gnpDestinationAddress);
            }
        }

        public List<SoftphoneInfo> AvailableSoftphones
        {
            set
            {
                lock (_devicePluginLock)
                {
                    if (_usbHidDevice == null)
                    {
                        _logger.Write("SPEAK 810: AvailableSoftphones - Device disposed");
                        return;
                    }

                    _settings.AvailableSoftphones = value;
                }
            }
        }

        /// <summary>
        /// Like CustomName, notifies only on a real change. It is refreshed from the settings
        /// object after update, apply and reset.
        /// </summary>
        public Guid SoftphoneInFocus
        {
            get => _softphoneInFocus;
            set
            {
                if (_softphoneInFocus == value) return;
                _softphoneInFocus = value;
                NotifyPropertyChanged("SoftphoneInFocus");
            }
        }

        public bool IsBusy { get; }

        public bool SupportsFirmwareUpdateCheckUrl => true;

        /// <summary>
        /// Uses System.Version ordering. Firmware 1.5.9 gives false, while 1.6.0 and 1.10.0 give
        /// true. A version "1.6" with no build number sorts below 1.6.0 and gives false.
        /// </summary>
        public bool SupportsFirmwareUpdateOtaCheckUrl => FirmwareVersion >= new Version("1.6.0");

        /// <summary>
        /// Both check URLs return the same address.
        /// </summary>
        public Uri FirmwareUpdateCheckUrl => new Uri("https://www.fenlario.com/firmwareinfo_0971.xml");

        public Uri FirmwareUpdateOtaCheckUrl => new Uri("https://www.fenlario.com/firmwareinfo_0971.xml");

        public bool CanStartFirmwareUpdate { get; }
        public bool IsInFirmwareUpdateMode { get; }

        /// <summary>
        /// Opens no device, protocol or work queue. Serial number and firmware come from the stored
        /// identifier, and settings are the no-op offline implementation.
        /// </summary>
        public PluginDevice(OfflineDeviceIdentifier id)
        {
            Id = id;
            _logger =
                IocContainer.Container.Resolve<ILogger>();
            _logger.Write("SPEAK 810: Creating offline device factory");
            SerialNumber = id.SerialNumber;
            FirmwareVersion = id.FirmwareVersion;
            AudioName = string.Empty;
            SoftphoneInFocus = Guid.Empty;

            _settings = IocContainer.Container.Resolve<ISettingsOffline>();
        }

        /// <summary>
        /// Reaches the device through its parent. The parent's identity and top-level collections
        /// are rebuilt into a UsbHidDeviceInfo, so the same USB HID and GnProtocol stack talks to
        /// the parent while commands go to address 4.
        /// </summary>
        public PluginDevice(ChildDeviceIdentifierEx.ChildDeviceIdentifierEx id)
        {
            Id = id;
            _gnpDestinationAddress = 4;

            _logger = IocContainer.Container.Resolve<ILogger>();
            _logger.Write($"SPEAK 810: Creating child device instance connected via {id.ParentDeviceName}");

            _workQueue = IocContainer.Container.Resolve<IWorkQueue>();
            _workQueue.Start();

            AudioName = string.Empty;
            SoftphoneInFocus = Guid.Empty;
            IsBluetoothConnected = true;

            var parentDeviceInfo = new UsbHidDeviceInfo(id.ParentDeviceVendorId,
                id.ParentDeviceProductId, id.ParentDeviceName, id.ParentDeviceFirmwareVersion,
                id.ParentDeviceSerialNumber, id.ParentDeviceInstanceId);
            // Each parent collection is copied field by field into a new interface-info object and
            // attached to the parent info before the device is resolved.
            foreach (var topLevelCollection in id.ParentDeviceTopLevelCollections)
            {
                var collectionInfo = new UsbHidDeviceInterfaceInfo
                {
                    VendorId = topLevelCollection.VendorId,
                    ProductId = topLevelCollection.ProductId,
                    DevicePath = topLevelCollection.DevicePath,
                    FirmwareVersion = topLevelCollection.FirmwareVersion,
                    MainUsagePage = topLevelCollection.MainUsagePage,
                    MainUsagePageName = topLevelCollection.MainUsagePageName,
                    Name = topLevelCollection.Name,
                    SerialNumber = topLevelCollection.SerialNumber,
                    ParentDeviceInstanceId = topLevelCollection.ParentDeviceInstanceId,
                    ParentParentDeviceInstanceId = topLevelCollection.ParentParentDeviceInstanceId
                };
                parentDeviceInfo.AddTopLevelCollection(collectionInfo);
            }

            // The info object is disposed right after the device is resolved, and also when
            // resolution throws.
            try
            {
                _usbHidDevice =
                    IocContainer.Container.Resolve<IUsbHidDevice>(
                        new TypedParameter(typeof(UsbHidDeviceInfo), parentDeviceInfo));
            }
            finally
            {
                parentDeviceInfo.Dispose();
            }
            _gnProtocol =
                IocContainer.Container.Resolve<IGnProtocol>(new TypedParameter(typeof(IUsbHidDevice), _usbHidDevice));

            // An unusable reply, such as one that is too short or made of one repeated character,
            // leaves SupportsSerialNumber false and SerialNumber null.
            var serialNumberResponse = GnProtocolCommands.GnpIdentId.Read(_gnProtocol, _gnpDestinationAddress);
            var serialNumber = GetRealSerialNumber(serialNumberResponse, SERIAL_NUMBER_LENGTH);
            if (!string.IsNullOrEmpty(serialNumber))
            {
                SupportsSerialNumber = true;
                SerialNumber = serialNumber;
            }

            // The settings object gets the same device, protocol and destination address, so its
            // reads and writes use this instance's channel. Firmware version is then taken from
            // it.
            _settings = IocContainer.Container.Resolve<ISettingsSpeak810>(new TypedParameter(typeof(DeviceIdentifier), Id),
                new TypedParameter(typeof(IUsbHidDevice), _usbHidDevice),
                new TypedParameter(typeof(IGnProtocol), _gnProtocol),
                new TypedParameter(typeof(byte), _gnpDestinationAddress));

            FirmwareVersion = _settings.FirmwareVersion;
        }

        /// <summary>
        /// Firmware-update mode. It opens no device and resolves no settings or work queue, and it
        /// only flags USB connection and readiness to start an update.
        /// </summary>
        public PluginDevice(UsbDeviceIdentifier id)
        {
            Id = id;
            _logger =
                IocContainer.Container.Resolve<ILogger>();
            _logger.Write("SPEAK 810: Creating device instance in update mode");
            AudioName = string.Empty;
            IsUsbConnected = true;
            IsInFirmwareUpdateMode = true;
            CanStartFirmwareUpdate = true;
        }

        /// <summary>
        /// The directly connected path. It builds device info from the identifier, opens the USB
        /// HID device and the protocol, and sends the attach event before reading the serial
        /// number. It then resolves settings and reads firmware version and audio name from them.
        /// </summary>
        public PluginDevice(UsbHidDeviceIdentifierEx.UsbHidDeviceIdentifierEx id)
        {
            Id = id;
            // The direct USB connection uses destination address 8 for every command.
            _gnpDestinationAddress = 8;

            _logger =
                IocContainer.Container.Resolve<ILogger>();
            _logger.Write("SPEAK 810: Creating USB device instance");
            _workQueue = IocContainer.Container.Resolve<IWorkQueue>();
            _workQueue.Start();

            IsUsbConnected = true;
            SoftphoneInFocus = Guid.Empty;

            var deviceInfo = new UsbHidDeviceInfo(id.VendorId, id.ProductId, id.ProductName, id.FirmwareVersion,
                id.SerialNumber, id.DeviceInstanceId);

            foreach (var topLevelCollection in id.TopLevelCollections)
            {
                var collectionInfo = new UsbHidDeviceInterfaceInfo
                {
                    VendorId = topLevelCollection.VendorId,
                    ProductId = topLevelCollection.ProductId,
                    DevicePath = topLevelCollection.DevicePath,
                    FirmwareVersion = topLevelCollection.FirmwareVersion,
                    MainUsagePage = topLevelCollection.MainUsagePage,
                    MainUsagePageName = topLevelCollection.MainUsagePageName,
                    Name = topLevelCollection.Name,
                    SerialNumber = topLevelCollection.SerialNumber,
                    ParentDeviceInstanceId = topLevelCollection.ParentDeviceInstanceId,
                    ParentParentDeviceInstanceId = topLevelCollection.ParentParentDeviceInstanceId
                };
                deviceInfo.AddTopLevelCollection(collectionInfo);
            }

            try
            {
                _usbHidDevice = IocContainer.Container.Resolve<IUsbHidDevice>(
                    new TypedParameter(typeof(UsbHidDeviceInfo), deviceInfo));
            }
            finally
            {
                deviceInfo.Dispose();
            }

            _gnProtocol = IocContainer.Container.Resolve<IGnProtocol>(
                new TypedParameter(typeof(IUsbHidDevice), _usbHidDevice));

            // Try to send Device Attach Event.
            GnProtocolCommands.GnpDeviceAttachEvent.SendEvent(_gnProtocol, _gnpDestinationAddress);

            // Try to get Serial Number.
            var serialNumberResponse = GnProtocolCommands.GnpIdentId.Read(_gnProtocol, _gnpDestinationAddress);
            var serialNumber = GetRealSerialNumber(serialNumberResponse, SERIAL_NUMBER_LENGTH);
            if (!string.IsNullOrEmpty(serialNumber))
            {
                SupportsSerialNumber = true;
                SerialNumber = serialNumber;
            }

            _settings = IocContainer.Container.Resolve<ISettingsSpeak810>(new TypedParameter(typeof(DeviceIdentifier), Id),
                new TypedParameter(typeof(IUsbHidDevice), _usbHidDevice),
                new TypedParameter(typeof(IGnProtocol), _gnProtocol),
                new TypedParameter(typeof(byte), _gnpDestinationAddress));

            // Firmware version here comes from the settings object and not from the identifier.
            FirmwareVersion = _settings.FirmwareVersion;

            // Only this constructor reads an audio name. An empty or null name leaves HasAudioName
            // false.
            AudioName = _settings.AudioName;
            HasAudioName = !string.IsNullOrEmpty(AudioName);
        }

        /// <summary>
        /// Stops the work queue and disposes the protocol before the device it was built on.
        /// Clearing both fields makes later calls hit the disposal guard, and a repeated Dispose
        /// skips the already-null objects.
        /// </summary>
        public void Dispose()
        {
            _logger.Write("SPEAK 810: Dispose()");
            lock (_devicePluginLock)
            {
                _workQueue?.Stop();

                if (_gnProtocol != null)
                {
                    _gnProtocol.Dispose();
                    _gnProtocol = null;
                }
                if (_usbHidDevice != null)
                {
                    _usbHidDevice.Dispose();
                    _usbHidDevice = null;
                }
            }
        }

        /// <summary>
        /// Returns the first realSerialNumberLength characters, or an empty string. With length 12,
        /// "ABC123456789XY" gives "ABC123456789". "000000000000" gives empty because its characters
        /// reduce to one distinct value. Null, empty or input shorter than 12 also gives empty.
        /// </summary>
        private static string GetRealSerialNumber(string serialNumber, int realSerialNumberLength)
        {
            var realSerialNumber = string.Empty;

            if (!string.IsNullOrEmpty(serialNumber) && serialNumber.Length >= realSerialNumberLength)
            {
                var realSN = serialNumber.Substring(0, realSerialNumberLength);

                // A serial number made of one repeated character is not a real serial number
                if (realSN.Distinct().Count() != 1)
                    realSerialNumber = realSN;
            }

            return realSerialNumber;
        }

        #region Internal Methods

        /// <summary>
        /// Raises the event only if someone subscribed, and always returns true whether or not
        /// anyone was notified.
        /// </summary>
        internal bool ReportExceptionFromWorkerThread(Exception exception, bool critical)
        {
            ExceptionFromWorkerThread?.Invoke(this, exception, critical);
            return true;
        }
        #endregion

        #region Events

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion Events

        #region Internal Events

        /// <summary>
        /// Raises PropertyChanged with the given name. Callers pass the property names as literal
        /// strings.
        /// </summary>
        internal void NotifyPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion

    }
}
