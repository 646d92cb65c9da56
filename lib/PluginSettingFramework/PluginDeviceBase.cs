/*
 * One connected or remembered device of a family, as the host sees it; every settings call goes to
 * a settings object picked when the instance is built. A family's PluginDevice derives from it
 * with one constructor per identifier kind: a USB HID connection, a child device reached through
 * its parent dongle, a plain USB device in firmware-update mode, and an offline record. The USB HID
 * and child paths open the USB HID device and a GN protocol channel, read the serial number and
 * then have the family create its settings on that channel. Every public operation takes one lock
 * and treats a null USB HID device as "no live device": Dispose clears it, so after disposal these
 * operations only log and return.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Autofac;
using DevicePluginInterface;
using DevicePluginInterface.Settings;
using FirmwareUpdateFeatureInterface;
using GnProtocol;
using GnProtocolCommands;
using PluginHelpers;
using UsbDeviceInfo;
using UsbHidDeviceInterface;
using IContainer = Autofac.IContainer;

namespace PluginSettingFramework
{
    public abstract class PluginDeviceBase : IDevicePlugin, INotifyPropertyChanged, IFirmwareUpdateFeature
    {
        /// <summary>Only the first 12 characters of the identity the device tells are its serial number.</summary>
        private const int SERIAL_NUMBER_LENGTH = 12;

        private readonly object _devicePluginLock = new object();
        private readonly IContainer _container;
        private readonly IPluginSettings _settings;
        private readonly IWorkQueue _workQueue;
        private IUsbHidDevice _usbHidDevice;
        private IGnProtocol _gnProtocol;
        private Guid _softphoneInFocus;
        protected readonly ILogger Logger;
        protected readonly string LogName;

        /// <summary>The address of every GN protocol command: the family's on USB, 4 behind a dongle.</summary>
        protected readonly byte GnpDestinationAddress;

        /// <summary>An offline record: no device is opened, and the settings are the offline ones.</summary>
        protected PluginDeviceBase(IContainer container, string logName, OfflineDeviceIdentifier id)
            : this(container, logName, (DeviceIdentifier)id)
        {
            Logger.Write(LogName + ": Creating offline device instance");
            SerialNumber = id.SerialNumber;
            FirmwareVersion = id.FirmwareVersion;
            AudioName = string.Empty;
            _settings = CreateOfflineSettings();
        }

        /// <summary>Firmware-update mode: no device, settings or work queue.</summary>
        protected PluginDeviceBase(IContainer container, string logName, UsbDeviceIdentifier id)
            : this(container, logName, (DeviceIdentifier)id)
        {
            Logger.Write(LogName + ": Creating device instance in update mode");
            AudioName = string.Empty;
            IsUsbConnected = true;
            IsInFirmwareUpdateMode = true;
            CanStartFirmwareUpdate = true;
        }

        /// <summary>
        /// A device behind a dongle: the dongle is opened through its collections, and the commands
        /// go to address 4.
        /// </summary>
        protected PluginDeviceBase(IContainer container, string logName, ChildDeviceIdentifierEx.ChildDeviceIdentifierEx id)
            : this(container, logName, (DeviceIdentifier)id, 4)
        {
            Logger.Write($"{LogName}: Creating child device instance connected via {id.ParentDeviceName}");
            _workQueue = container.Resolve<IWorkQueue>();
            _workQueue.Start();
            AudioName = string.Empty;
            IsBluetoothConnected = true;

            Open(new UsbHidDeviceInfo(id.ParentDeviceVendorId, id.ParentDeviceProductId, id.ParentDeviceName,
                id.ParentDeviceFirmwareVersion, id.ParentDeviceSerialNumber, id.ParentDeviceInstanceId), id.ParentDeviceTopLevelCollections);
            _settings = CreateSettings(_usbHidDevice, _gnProtocol, GnpDestinationAddress);
            FirmwareVersion = _settings.FirmwareVersion;
        }

        /// <summary>A device on USB: the attach event goes to it before its serial number is read.</summary>
        protected PluginDeviceBase(IContainer container, string logName, UsbHidDeviceIdentifierEx.UsbHidDeviceIdentifierEx id, byte gnpDestinationAddress)
            : this(container, logName, (DeviceIdentifier)id, gnpDestinationAddress)
        {
            Logger.Write(LogName + ": Creating USB device instance");
            _workQueue = container.Resolve<IWorkQueue>();
            _workQueue.Start();
            IsUsbConnected = true;

            Open(new UsbHidDeviceInfo(id.VendorId, id.ProductId, id.ProductName, id.FirmwareVersion, id.SerialNumber, id.DeviceInstanceId),
                id.TopLevelCollections);
            _settings = CreateSettings(_usbHidDevice, _gnProtocol, GnpDestinationAddress);
            FirmwareVersion = _settings.FirmwareVersion;
            AudioName = (_settings as ISoftphoneSettings)?.AudioName;
            HasAudioName = !string.IsNullOrEmpty(AudioName);
        }

        private PluginDeviceBase(IContainer container, string logName, DeviceIdentifier id, byte gnpDestinationAddress = 0)
        {
            _container = container;
            LogName = logName;
            Id = id;
            GnpDestinationAddress = gnpDestinationAddress;
            Logger = container.Resolve<ILogger>();
        }

        /// <summary>Opens the USB HID device and the GN protocol on it, and reads the serial number.</summary>
        private void Open(UsbHidDeviceInfo deviceInfo, IEnumerable<UsbHidDeviceIdentifierEx.TopLevelCollection> topLevelCollections)
        {
            try
            {
                foreach (var topLevelCollection in topLevelCollections)
                {
                    deviceInfo.AddTopLevelCollection(new UsbHidDeviceInterfaceInfo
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
                    });
                }
                _usbHidDevice = _container.Resolve<IUsbHidDevice>(new TypedParameter(typeof(UsbHidDeviceInfo), deviceInfo));
            }
            finally
            {
                deviceInfo.Dispose();
            }
            _gnProtocol = _container.Resolve<IGnProtocol>(new TypedParameter(typeof(IUsbHidDevice), _usbHidDevice));

            if (IsUsbConnected)
            {
                GnpDeviceAttachEvent.SendEvent(_gnProtocol, GnpDestinationAddress);
            }
            var serialNumber = GetRealSerialNumber(GnpIdentId.Read(_gnProtocol, GnpDestinationAddress), SERIAL_NUMBER_LENGTH);
            if (!string.IsNullOrEmpty(serialNumber))
            {
                SupportsSerialNumber = true;
                SerialNumber = serialNumber;
            }
        }

        /// <summary>The family's settings of a connected device, on the channel given.</summary>
        protected abstract IPluginSettings CreateSettings(IUsbHidDevice usbHidDevice, IGnProtocol gnProtocol, byte gnpDestinationAddress);

        protected abstract IPluginSettings CreateOfflineSettings();

        /// <summary>Called after the settings were read, changed, written or reset.</summary>
        protected virtual void OnSettingsChanged()
        {
        }

        public event ChangedHandler<Exception, bool> ExceptionFromWorkerThread;

        public event PropertyChangedEventHandler PropertyChanged;

        public DeviceIdentifier Id { get; }

        public abstract string ProductName { get; }

        public abstract Uri ThumbnailImageUri { get; }

        public abstract Uri FullSizeImageUri { get; }

        public abstract Uri FirmwareUpdateCheckUrl { get; }

        public bool HasAudioName { get; }

        public string AudioName { get; }

        public bool SupportsFirmwareVersion => true;

        public Version FirmwareVersion { get; }

        public bool SupportsSerialNumber { get; private set; }

        public string SerialNumber { get; private set; }

        /// <summary>True for an opened device, until it is disposed.</summary>
        public bool SupportsSoftphoneIntegration => _usbHidDevice != null;

        public bool SupportsUsbConnection => true;

        public bool IsUsbConnected { get; }

        public bool SupportsBluetoothConnection => true;

        public bool IsBluetoothConnected { get; }

        public bool IsBusy { get; }

        public IDevicePluginSettings Settings => _settings;

        public bool SupportsFirmwareUpdateCheckUrl => true;

        public bool CanStartFirmwareUpdate { get; }

        public bool IsInFirmwareUpdateMode { get; }

        public List<int> ProtectedParameterIds
        {
            set => _settings.ProtectedParameterIds = value;
        }

        public bool SupportsResetSettingsToDefaultValues => _settings.SupportsResetSettingsToDefaultValues;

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

        public List<SoftphoneInfo> AvailableSoftphones
        {
            set => Locked("AvailableSoftphones", () =>
            {
                var softphoneSettings = _settings as ISoftphoneSettings;
                if (softphoneSettings != null)
                {
                    softphoneSettings.AvailableSoftphones = value;
                }
            });
        }

        public void UpdateSettingsFromDevice() => Locked("UpdateSettingsFromDevice", _settings.UpdateSettingsFromDevice, true);

        /// <summary>Only records the value; nothing reaches the device until ApplySettings.</summary>
        public void SetSetting(Guid id, IBaseSettingValue newValue) => Locked("SetSetting", () =>
        {
            Logger.Write($"{LogName}: Setting: {id} changed to {newValue}");
            _settings.SetSetting(id, newValue);
            NotifyPropertyChanged("Settings");
        });

        public void ApplySettings() => Locked("ApplySettings", _settings.ApplySettings, true);

        public bool HasUnsavedChanges()
        {
            var hasUnsavedChanges = false;
            Locked("HasUnsavedChanges", () => hasUnsavedChanges = _settings.HasUnsavedChanges());
            return hasUnsavedChanges;
        }

        public void Invoke(Guid id) => Locked("Invoke", () =>
        {
            _settings.Invoke(id);
            NotifyPropertyChanged("Settings");
        });

        public void ResetSettingsToDefaultValues() => Locked("ResetSettingsToDefaultValues", _settings.ResetSettingsToDefaultValues, true);

        public void ResetDevicePassword() => Locked("ResetDevicePassword", () => GnpConfigLoginPassword.Clear(_gnProtocol, GnpDestinationAddress));

        /// <summary>
        /// Runs the operation under the lock while the device is open; with refresh, the softphone in
        /// focus is taken from the settings afterwards and "Settings" is raised.
        /// </summary>
        private void Locked(string operation, Action action, bool refresh = false)
        {
            lock (_devicePluginLock)
            {
                if (_usbHidDevice == null)
                {
                    Logger.Write($"{LogName}: {operation} - Device disposed");
                    return;
                }
                action();
                if (refresh)
                {
                    SoftphoneInFocus = (_settings as ISoftphoneSettings)?.SoftphoneInFocus ?? Guid.Empty;
                    OnSettingsChanged();
                    NotifyPropertyChanged("Settings");
                }
            }
        }

        /// <summary>Stops the work queue and disposes the protocol before the device it was built on.</summary>
        public void Dispose()
        {
            Logger.Write(LogName + ": Dispose()");
            lock (_devicePluginLock)
            {
                _workQueue?.Stop();
                _gnProtocol?.Dispose();
                _gnProtocol = null;
                _usbHidDevice?.Dispose();
                _usbHidDevice = null;
            }
        }

        /// <summary>
        /// The first realSerialNumberLength characters, or an empty string for a shorter text or one
        /// made of one repeated character.
        /// </summary>
        private static string GetRealSerialNumber(string serialNumber, int realSerialNumberLength)
        {
            if (string.IsNullOrEmpty(serialNumber) || serialNumber.Length < realSerialNumberLength)
            {
                return string.Empty;
            }
            var realSN = serialNumber.Substring(0, realSerialNumberLength);
            return realSN.Distinct().Count() != 1 ? realSN : string.Empty;
        }

        protected void NotifyPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
