/*
 * Represents one connected or remembered USB Bluetooth dongle to the host and routes every settings
 * call to a settings object picked when the instance is built. Three constructors cover a USB HID
 * connection, a plain USB device in firmware-update mode, and an offline record. The USB HID path
 * opens a USB HID device and a GnProtocol channel to the dongle itself, reads the serial number and
 * firmware version, and then resolves the settings that fit the dongle's firmware. It also follows
 * whether a headset is connected behind the dongle, and drives pairing, connection, auto pairing
 * and the communication link. Every public operation takes one lock and treats a null
 * _usbHidDevice as "no live device". Dispose nulls that field, so after disposal these operations
 * only log and return.
 */
using Autofac;
using BluetoothDongleFeatureInterface;
using CommunicationLinkFeatureInterface;
using DevicePluginInterface;
using DevicePluginInterface.Settings;
using FirmwareUpdateFeatureInterface;
using GnProtocol;
using LINK360.Settings;
using PluginHelpers;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using UsbDeviceInfo;
using UsbHidDeviceInterface;
using Version = System.Version;

namespace LINK360
{
    /// <summary>
    /// Implements the device plug-in contract together with property-change notification,
    /// Bluetooth dongle, communication link and firmware-update features. Which fields are filled
    /// depends on the constructor that ran.
    /// </summary>
    internal class PluginDevice : IDevicePlugin, INotifyPropertyChanged, IBluetoothDongleFeature,
        ICommunicationLinkFeature, IFirmwareUpdateFeature
    {
        private const string LINK360_THUMBNAIL = @"pack://application:,,,/LINK360_Part;component/Resources/LINK360_80x80.png";

        private const string LINK360_IMAGE = @"pack://application:,,,/LINK360_Part;component/Resources/LINK360_380x380.png";

        private const string LINK360_PRODUCT_NAME = "Fenlario LINK 360";

        /// <summary>
        /// Only the first 12 characters of the identity string read from the device are kept as the
        /// serial number.
        /// </summary>
        private const int SERIAL_NUMBER_LENGTH = 12;

        /// <summary>
        /// The GNP_IDENT value id of the connected headset's name. The dongle answers it only while
        /// a headset is connected.
        /// </summary>
        private const byte GNP_IDENT_CON_HEADSET_NAME = 4;

        /// <summary>
        /// Serialises the settings and dongle operations, ResetDevicePassword and Dispose, so that
        /// disposal cannot release the device while another call is using it.
        /// </summary>
        private readonly object _devicePluginLock = new object();

        private readonly ISettingsBase _settings;

        private IUsbHidDevice _usbHidDevice;

        private IGnProtocol _gnProtocol;

        private readonly IWorkQueue _workQueue;

        private readonly ILogger _logger;

        /// <summary>
        /// Sent with every GnProtocol command and given to the settings object. The USB HID
        /// constructor sets 1, the dongle itself. Other constructors leave it at 0 and open no
        /// protocol.
        /// </summary>
        private byte _gnpDestinationAddress;

        private Guid _softphoneInFocus;
        private bool _isChildConnected;
        private bool _autoPairing;
        private bool _communicationLink;

        public event ChangedHandler<Exception, bool> ExceptionFromWorkerThread;

        public DeviceIdentifier Id { get; }

        public string ProductName => LINK360_PRODUCT_NAME;

        public bool HasAudioName { get; }

        public string AudioName { get; }

        public Uri ThumbnailImageUri => new Uri(LINK360_THUMBNAIL);

        public Uri FullSizeImageUri => new Uri(LINK360_IMAGE);

        public bool SupportsFirmwareVersion => true;

        public Version FirmwareVersion { get; }

        public bool SupportsSerialNumber { get; }

        public string SerialNumber { get; }

        /// <summary>
        /// True only for the USB HID constructor, which opens a device, and false again once
        /// Dispose has run.
        /// </summary>
        public bool SupportsSoftphoneIntegration => _usbHidDevice != null;

        public bool SupportsUsbConnection => true;
        public bool IsUsbConnected { get; }

        public bool SupportsBluetoothConnection => false;
        public bool IsBluetoothConnected { get; }

        public IDevicePluginSettings Settings => _settings;

        /// <summary>
        /// Reloads settings from the device and then copies the softphone in focus into this
        /// object's own notifying property. Finally it raises "Settings" so bound views refresh.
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
                    _logger.Write("LINK 360: UpdateSettingsFromDevice - Device disposed");
                    return;
                }

                _settings.UpdateSettingsFromDevice();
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
                    _logger.Write("LINK 360: SetSetting - Device disposed");
                    return;
                }

                _logger.Write($"LINK 360: Setting: {id} changed to {newValue}");
                _settings.SetSetting(id, newValue);
                NotifyPropertyChanged("Settings");
            }
        }

        /// <summary>
        /// Writes the pending settings to the device and then re-copies the softphone in focus,
        /// because applying can change it.
        /// </summary>
        public void ApplySettings()
        {
            lock (_devicePluginLock)
            {
                if (_usbHidDevice == null)
                {
                    _logger.Write("LINK 360: ApplySettings - Device disposed");
                    return;
                }

                _settings.ApplySettings();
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
                    _logger.Write("LINK 360: HasUnsavedChanges - Device disposed");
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
                    _logger.Write("LINK 360: Invoke - Device disposed");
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
                    _logger.Write("LINK 360: ResetSettingsToDefaultValues - Device disposed");
                    return;
                }

                _settings.ResetSettingsToDefaultValues();
                SoftphoneInFocus = _settings.SoftphoneInFocus;
                NotifyPropertyChanged("Settings");
            }
        }

        /// <summary>
        /// Sends a GnProtocol clear of the login password to the dongle and returns no result. The
        /// settings object is not refreshed afterwards.
        /// </summary>
        public void ResetDevicePassword()
        {
            lock (_devicePluginLock)
            {
                if (_usbHidDevice == null)
                {
                    _logger.Write("LINK 360: ResetDevicePassword - Device disposed");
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
                        _logger.Write("LINK 360: AvailableSoftphones - Device disposed");
                        return;
                    }

                    _settings.AvailableSoftphones = value;
                }
            }
        }

        /// <summary>
        /// Notifies only on a real change. It is refreshed from the settings object after update,
        /// apply and reset.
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

        #region Bluetooth dongle

        public bool SupportsChildDevices => _usbHidDevice != null;

        /// <summary>
        /// Whether a headset is connected behind the dongle. Read once when the device is opened
        /// and then kept from the dongle's attach and detach event packets.
        /// </summary>
        public bool IsChildConnected
        {
            get => _isChildConnected;
            private set
            {
                if (_isChildConnected == value) return;
                _isChildConnected = value;
                NotifyPropertyChanged("IsChildConnected");
            }
        }

        public bool SupportsAutoPairing => _usbHidDevice != null;

        public bool CanSetAutoPairing => _usbHidDevice != null;

        /// <summary>
        /// The value last read from or written to the dongle.
        /// </summary>
        public bool AutoPairing
        {
            get => _autoPairing;
            set
            {
                lock (_devicePluginLock)
                {
                    if (_usbHidDevice == null)
                    {
                        _logger.Write("LINK 360: AutoPairing - Device disposed");
                        return;
                    }

                    GnProtocolCommands.GnpConfigAutoPairing.Write(_gnProtocol, _gnpDestinationAddress, value);
                    _autoPairing = value;
                    NotifyPropertyChanged("AutoPairing");
                }
            }
        }

        public bool SupportsEnterPairingMode => _usbHidDevice != null;

        public bool CanEnterPairingMode => _usbHidDevice != null;

        public void EnterPairingMode()
        {
            lock (_devicePluginLock)
            {
                if (_usbHidDevice == null)
                {
                    _logger.Write("LINK 360: EnterPairingMode - Device disposed");
                    return;
                }

                GnProtocolCommands.GnpBtEnterPairingMode.Write(_gnProtocol, _gnpDestinationAddress);
                NotifyPropertyChanged("IsChildConnected");
            }
        }

        public bool SupportsClearPairingList => _usbHidDevice != null;

        public bool CanClearPairingList => _usbHidDevice != null;

        public void ClearPairingList()
        {
            lock (_devicePluginLock)
            {
                if (_usbHidDevice == null)
                {
                    _logger.Write("LINK 360: ClearPairingList - Device disposed");
                    return;
                }

                GnProtocolCommands.GnpBtProdTestPairingListResetCmd.Write(_gnProtocol, _gnpDestinationAddress);
                NotifyPropertyChanged("IsChildConnected");
            }
        }

        public bool SupportsBluetoothConnect => _usbHidDevice != null;

        public bool CanBluetoothConnect => _usbHidDevice != null && !IsChildConnected;

        public void BluetoothConnect()
        {
            lock (_devicePluginLock)
            {
                if (_usbHidDevice == null)
                {
                    _logger.Write("LINK 360: BluetoothConnect - Device disposed");
                    return;
                }

                GnProtocolCommands.GnpBtConnect.Write(_gnProtocol, _gnpDestinationAddress);
                NotifyPropertyChanged("IsChildConnected");
            }
        }

        public bool SupportsBluetoothDisconnect => _usbHidDevice != null;

        public bool CanBluetoothDisconnect => _usbHidDevice != null && IsChildConnected;

        public void BluetoothDisconnect()
        {
            lock (_devicePluginLock)
            {
                if (_usbHidDevice == null)
                {
                    _logger.Write("LINK 360: BluetoothDisconnect - Device disposed");
                    return;
                }

                GnProtocolCommands.GnpBtDisconnect.Write(_gnProtocol, _gnpDestinationAddress);
                NotifyPropertyChanged("IsChildConnected");
            }
        }

        #endregion

        #region Communication link

        public bool ShowCommunicationLinkControl => _settings.EnableCommunicationLinkControl;

        public bool CanSetCommunicationLink => _usbHidDevice != null && IsChildConnected;

        /// <summary>
        /// The value last read from or written to the dongle. It stays false when the dongle did
        /// not answer the read at construction.
        /// </summary>
        public bool CommunicationLink
        {
            get => _communicationLink;
            set
            {
                lock (_devicePluginLock)
                {
                    if (_usbHidDevice == null)
                    {
                        _logger.Write("LINK 360: CommunicationLink - Device disposed");
                        return;
                    }

                    GnProtocolCommands.GnpDeviceCommunicationLink.Write(_gnProtocol, _gnpDestinationAddress, value);
                    _communicationLink = value;
                    NotifyPropertyChanged("CommunicationLink");
                }
            }
        }

        #endregion

        public bool SupportsFirmwareUpdateCheckUrl => true;

        public Uri FirmwareUpdateCheckUrl => new Uri("https://www.fenlario.com/firmwareinfo_a345.xml");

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
            _logger.Write("LINK 360: Creating offline device factory");
            SerialNumber = id.SerialNumber;
            FirmwareVersion = id.FirmwareVersion;
            AudioName = string.Empty;
            SoftphoneInFocus = Guid.Empty;

            _settings = IocContainer.Container.Resolve<ISettingsOffline>();
        }

        /// <summary>
        /// Firmware-update mode. It opens no device and resolves no work queue, only the no-op
        /// offline settings, and it flags USB connection and readiness to start an update.
        /// </summary>
        public PluginDevice(UsbDeviceIdentifier id)
        {
            Id = id;
            _logger =
                IocContainer.Container.Resolve<ILogger>();
            _logger.Write("LINK 360: Creating device instance in update mode");
            AudioName = string.Empty;
            IsUsbConnected = true;
            IsInFirmwareUpdateMode = true;
            CanStartFirmwareUpdate = true;

            _settings = IocContainer.Container.Resolve<ISettingsOffline>();
        }

        /// <summary>
        /// The directly connected path. It builds device info from the identifier, opens the USB
        /// HID device and the protocol, and sends the attach event before reading the serial
        /// number and firmware version. It then resolves the settings that fit the firmware and
        /// reads the dongle's state.
        /// </summary>
        public PluginDevice(UsbHidDeviceIdentifierEx.UsbHidDeviceIdentifierEx id)
        {
            Id = id;
            // Every command goes to the dongle itself, address 1.
            _gnpDestinationAddress = 1;

            _logger =
                IocContainer.Container.Resolve<ILogger>();
            _logger.Write("LINK 360: Creating USB device instance");
            _workQueue = IocContainer.Container.Resolve<IWorkQueue>();
            _workQueue.Start();

            IsUsbConnected = true;
            AudioName = string.Empty;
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

            FirmwareVersion = GnProtocolCommands.GnpIdentVersion.Read(_gnProtocol, _gnpDestinationAddress);

            // The audio name is optional: a read failure is only logged, and HasAudioName stays false.
            try
            {
                AudioName = GnProtocolCommands.GnpIdentAudioName.Read(_gnProtocol, _gnpDestinationAddress);
            }
            catch (Exception e)
            {
                _logger.Write($"LINK 360: error reading audio name: {e.Message}");
            }
            HasAudioName = !string.IsNullOrEmpty(AudioName);

            // What decides the settings is whether the dongle's firmware has the preferred softphone
            // as a GN protocol setting of its own (GnpConfigPreferredSoftphone). If the dongle
            // answers the read, SettingsLink360 keeps the preferred softphone there. If it does
            // not, SettingsLink360ValuePack1 is the workaround for firmware that lacks the setting.
            var hasPreferredSoftphoneSetting = true;
            try
            {
                GnProtocolCommands.GnpConfigPreferredSoftphone.Read(_gnProtocol, _gnpDestinationAddress);
            }
            catch (Exception e)
            {
                _logger.Write($"LINK 360: No preferred softphone setting in the dongle: {e.Message}");
                hasPreferredSoftphoneSetting = false;
            }

            if (hasPreferredSoftphoneSetting)
                _settings = IocContainer.Container.Resolve<ISettingsLink360>(new TypedParameter(typeof(DeviceIdentifier), Id),
                    new TypedParameter(typeof(IUsbHidDevice), _usbHidDevice),
                    new TypedParameter(typeof(IGnProtocol), _gnProtocol),
                    new TypedParameter(typeof(byte), _gnpDestinationAddress));
            else
                _settings = IocContainer.Container.Resolve<ISettingsLink360ValuePack1>(new TypedParameter(typeof(DeviceIdentifier), Id),
                    new TypedParameter(typeof(IUsbHidDevice), _usbHidDevice),
                    new TypedParameter(typeof(IGnProtocol), _gnProtocol),
                    new TypedParameter(typeof(byte), _gnpDestinationAddress));

            // Subscribed before the headset name is read, so an attach or detach that happens
            // while reading is not missed.
            _gnProtocol.GnProtocolEventPacketReceived += OnGnProtocolEventPacketReceived;

            // The dongle answers the connected headset's name only while a headset is connected.
            try
            {
                GnProtocolCommands.GnpValue.Read(_gnProtocol, _gnpDestinationAddress,
                    GnProtocolCommands.GnpValue.GNP_IDENT, GNP_IDENT_CON_HEADSET_NAME);
                IsChildConnected = true;
            }
            catch (Exception e)
            {
                _logger.Write($"LINK 360: No headset connected: {e.Message}");
            }

            _autoPairing = GnProtocolCommands.GnpConfigAutoPairing.Read(_gnProtocol, _gnpDestinationAddress);

            try
            {
                _communicationLink = GnProtocolCommands.GnpDeviceCommunicationLink.Read(_gnProtocol, _gnpDestinationAddress);
            }
            catch (Exception e)
            {
                _logger.Write($"LINK 360: Could not read the communication link: {e.Message}");
            }
        }

        /// <summary>
        /// Unsubscribes from the dongle's events, stops the work queue and disposes the protocol
        /// before the device it was built on. Clearing both fields makes later calls hit the
        /// disposal guard, and a repeated Dispose skips the already-null objects.
        /// </summary>
        public void Dispose()
        {
            _logger.Write("LINK 360: Dispose()");
            lock (_devicePluginLock)
            {
                _workQueue?.Stop();

                if (_gnProtocol != null)
                {
                    _gnProtocol.GnProtocolEventPacketReceived -= OnGnProtocolEventPacketReceived;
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
        /// Follows the headset behind the dongle from the dongle's GNP_DEVICE event packets: Data[0]
        /// is 1 for attach and 2 for detach, and Data[1] 1 with Data[2] 4 names the headset. It runs
        /// on the protocol's reading thread and does not take the device lock, because a command
        /// waiting under the lock needs that thread to receive its response.
        /// </summary>
        private void OnGnProtocolEventPacketReceived(object sender, GnProtocolPacketInputEventArgs e)
        {
            var packet = e.Packet;
            if (packet.Command == GnpCommands.GNP_DEVICE && packet.Data.Length > 2 && packet.Data[1] == 1 && packet.Data[2] == 4)
            {
                if (packet.Data[0] == 1)
                {
                    _logger.Write("LINK 360: Headset attached");
                    IsChildConnected = true;
                }
                else if (packet.Data[0] == 2)
                {
                    _logger.Write("LINK 360: Headset detached");
                    IsChildConnected = false;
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
