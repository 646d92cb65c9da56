/*
 * Provides the generic device plugin used when no device-family factory accepts a device. Each
 * constructor takes one identifier kind and fixes the capability flags from it once; all
 * properties have private setters and nothing in the class changes them later. Settings, commands
 * and reset operations do nothing, and the image, busy and audio-name members return fixed values.
 */
namespace Shell.Domain.Model.DevicePluginService.Fabrication
{
    using System;
    using DevicePluginInterface;
    using GalaSoft.MvvmLight;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;

#pragma warning disable 1591 // disable xml comment warnings
    public class NonFactoryDevicePlugin : IDevicePlugin
    {
        /// <summary>
        /// For offline devices, serial-number support is always claimed, and the connection kinds
        /// are inferred from which identifier fields are present.
        /// </summary>
        public NonFactoryDevicePlugin(OfflineDeviceIdentifier deviceId)
        {
            this.Id = deviceId;
            this.ProductName = deviceId.ProductName;

            this.SupportsSerialNumber = true;
            this.SerialNumber = deviceId.SerialNumber;

            this.SupportsFirmwareVersion = deviceId.SupportsFirmwareVersion;
            // FirmwareVersion stays null when the identifier says firmware is unsupported, even if
            // the identifier carries a version.
            if (deviceId.SupportsFirmwareVersion)
            {
                this.FirmwareVersion = deviceId.FirmwareVersion;
            }

            // USB needs both VendorId and ProductId, and Bluetooth needs both MajorType and
            // SubType; a record with only VendorId and MajorType supports neither.
            this.SupportsUsbConnection = deviceId.VendorId != null && deviceId.ProductId != null;
            this.SupportsBluetoothConnection = deviceId.MajorType != null && deviceId.SubType != null;
        }

        /// <summary>
        /// For USB HID devices there is no serial support, firmware support holds exactly when the
        /// identifier has a version, and the device counts as connected over USB.
        /// </summary>
        public NonFactoryDevicePlugin(UsbHidDeviceIdentifier deviceId)
        {
            this.Id = deviceId;
            this.ProductName = deviceId.ProductName;

            // SerialNumber is never set here, so it stays null; the fabrications' serial check
            // accepts this because support is false.
            this.SupportsSerialNumber = false;

            this.SupportsFirmwareVersion = deviceId.FirmwareVersion != null;
            if (this.SupportsFirmwareVersion)
            {
                this.FirmwareVersion = deviceId.FirmwareVersion;
            }

            this.SupportsUsbConnection = true;
            this.IsUsbConnected = true;
        }

        /// <summary>
        /// Plain USB devices get a fixed product name and no serial-number or firmware support.
        /// </summary>
        public NonFactoryDevicePlugin(UsbDeviceIdentifier deviceId)
        {
            this.Id = deviceId;
            this.ProductName = "Unknown Fenlario device";

            this.SupportsSerialNumber = false;

            this.SupportsFirmwareVersion = false;

            this.SupportsUsbConnection = true;
            this.IsUsbConnected = true;
        }

        /// <summary>
        /// Child devices take their name from ChildDeviceName and count as connected over
        /// Bluetooth, with no serial-number or firmware support.
        /// </summary>
        public NonFactoryDevicePlugin(ChildDeviceIdentifier deviceId)
        {
            this.Id = deviceId;
            this.ProductName = deviceId.ChildDeviceName;

            this.SupportsSerialNumber = false;

            this.SupportsFirmwareVersion = false;

            this.SupportsBluetoothConnection = true;
            this.IsBluetoothConnected = true;
        }

        public bool SupportsFirmwareVersion { get; private set; }

        public Version FirmwareVersion { get; private set; }

        public bool SupportsSerialNumber { get; private set; }

        public string SerialNumber { get; private set; }

        public bool IsUsbConnected { get; private set; }

        public Guid SoftphoneInFocus { get; private set; }

        public bool SupportsUsbConnection { get; private set; }

        public bool IsBluetoothConnected { get; private set; }

        public bool SupportsBluetoothConnection { get; private set; }

        /// <summary>
        /// The image URIs are pack URIs into the named component assembly, so they resolve only
        /// inside a WPF application that can load that assembly.
        /// </summary>
        public Uri FullSizeImageUri
        {
            get
            {
                return new Uri("pack://application:,,,/RalmeVex;component/Presentation/Images/UnknownDevice_380x380.png");
            }
        }

        public Uri ThumbnailImageUri
        {
            get
            {
                return new Uri("pack://application:,,,/RalmeVex;component/Presentation/Images/UnknownDevice_80x80.png");
            }
        }

        public bool HasAudioName
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// AudioName mirrors ProductName and HasAudioName is always true, so for a child device the
        /// audio name is ChildDeviceName.
        /// </summary>
        public string AudioName
        {
            get
            {
                return this.ProductName;
            }
        }

        public DeviceIdentifier Id { get; private set; }

        public bool IsBusy
        {
            get
            {
                return false;
            }
        }

        public string ProductName { get; private set; }

        public List<int> ProtectedParameterIds
        {
            set
            {
            }
        }

        /// <summary>
        /// The getter is private, so other classes can only assign this list; the softphone helper
        /// does so with the installed softphones.
        /// </summary>
        public List<SoftphoneInfo> AvailableSoftphones { private get; set; }

        public bool SupportsResetSettingsToDefaultValues
        {
            get
            {
                return false;
            }
        }

        public bool SupportsSoftphoneIntegration
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Each read returns a new settings object that reports no settings and an empty group
        /// list.
        /// </summary>
        public IDevicePluginSettings Settings
        {
            get
            {
                return new NonFactoryDevicePluginSettings();
            }
        }

        public void UpdateSettingsFromDevice()
        {
        }

        public void SetSetting(Guid id, DevicePluginInterface.Settings.IBaseSettingValue newValue)
        {
        }

        public void ApplySettings()
        {
        }

        public bool HasUnsavedChanges()
        {
            return false;
        }

        public void Invoke(Guid id)
        {
        }

        public void Dispose()
        {
        }

        public void ResetSettingsToDefaultValues()
        {
        }

        public void ResetDevicePassword()
        {
        }

        public event ChangedHandler<Exception, bool> ExceptionFromWorkerThread;

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
    }

    public class NonFactoryDevicePluginSettings : IDevicePluginSettings
    {
        public bool SupportsSettingsForCurrentFirmwareVersion
        {
            get
            {
                return true;
            }
        }

        public bool HasSettings
        {
            get
            {
                return false;
            }
        }

        public ReadOnlyCollection<DevicePluginInterface.Settings.SettingsGroup> SettingsGroups
        {
            get
            {
                return new ReadOnlyCollection<DevicePluginInterface.Settings.SettingsGroup>(new List<DevicePluginInterface.Settings.SettingsGroup>());
            }
        }
    }
#pragma warning restore 1591 // disable xml comment warnings
}
