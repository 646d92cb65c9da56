/*
 * Flattens a device plugin adapter, an optional enabler plugin and a set of softphone integration
 * statuses into one DeviceDataModel snapshot. It copies the adapter's capability and state flags,
 * combining some of them with the Xpress deployment and update notification switches. It then
 * converts the pairing list, settings groups, battery status and softphone statuses into
 * Shell.Domain.Types objects. Setting values are converted by type test against six known value
 * types, and a setting matching none of them is left out of its group.
 */
namespace Shell.Domain.Model.DomainService
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using DeviceSettingTypes.FilePickerSettingValue;

    using DevicePluginInterface.Settings;

    public static class DeviceDataModelBuilder
    {
        /// <summary>
        /// Builds a new model on each call. xpressDeployed turns off firmware update support, and
        /// updateNotificationsEnabled gates every update availability flag and CanUpdate.
        /// enablerPlugin may be null, in which case the enabler name is empty and only the device's
        /// own update counts.
        /// </summary>
        public static DeviceDataModel Build(
            Shell.Domain.Model.DevicePluginMergeService.IDevicePluginAdapter devicePlugin,
            IEnumerable<SoftphoneIntegrationService.SoftphoneIntegrationDataModel>
                softphoneIntegrationStatusList,
            DevicePluginInterface.IDevicePlugin enablerPlugin,
            bool isEnablerUpdateAvailable,
            bool xpressDeployed,
            bool enableResetDevicePassword,
            bool updateNotificationsEnabled)
        {
            // Only these two arguments are required. devicePlugin.Settings is also dereferenced
            // later without a check, so it must be non-null as well.
            if (devicePlugin == null)
            {
                throw new ArgumentNullException("devicePlugin");
            }

            if (softphoneIntegrationStatusList == null)
            {
                throw new ArgumentNullException("softphoneIntegrationStatusList");
            }

            // Id comes from the adapter's GetHashCode, not a stored key. IsOffline is true only
            // when neither USB nor Bluetooth is connected. CanUpdate parses as: notifications
            // enabled AND ((device update available AND USB or Bluetooth connected) OR (enabler
            // present AND enabler update available AND enabler USB connected)). With notifications
            // on, an offline device with an update and a USB-connected enabler with an update,
            // CanUpdate is true. The null test on enablerPlugin comes first, so IsUsbConnected is
            // never read on null. BatteryStatus starts null and is filled below.
            var dataModel = new DeviceDataModel
                                {
                                    Id = devicePlugin.GetHashCode(),
                                    Name = devicePlugin.ProductName,
                                    FullSizeImageUri = devicePlugin.FullSizeImageUri,
                                    ThumbnailImageUri =
                                        devicePlugin.ThumbnailImageUri,
                                    IsOffline =
                                        !devicePlugin.IsUsbConnected
                                        && !devicePlugin.IsBluetoothConnected,
                                    IsBusy = devicePlugin.IsBusy,
                                    SupportsUsbConnection =
                                        devicePlugin.SupportsUsbConnection,
                                    IsUsbConnected = devicePlugin.IsUsbConnected,
                                    SupportsBluetoothConnection =
                                        devicePlugin
                                        .SupportsBluetoothConnection,
                                    IsBluetoothConnected = devicePlugin.IsBluetoothConnected,
                                    SupportsCallManager = devicePlugin.SupportsCallManager,
                                    SupportsResetPassword =
                                        enableResetDevicePassword,
                                    SupportsFirmwareUpdate =
                                        (!xpressDeployed)
                                        && devicePlugin.SupportsFirmwareUpdate,
                                    IsFirmwareUpdateAvailable =
                                        updateNotificationsEnabled && devicePlugin.IsUpdateAvailable,
                                    IsEnablerFirmwareUpdateAvailable =
                                        updateNotificationsEnabled && isEnablerUpdateAvailable,
                                    EnablerName =
                                        enablerPlugin != null
                                            ? enablerPlugin.ProductName
                                            : string.Empty,
                                    CanUpdate =
                                        updateNotificationsEnabled
                                        && (devicePlugin.IsUpdateAvailable
                                            && (devicePlugin.IsUsbConnected
                                                || devicePlugin.IsBluetoothConnected) || (enablerPlugin != null) && isEnablerUpdateAvailable && enablerPlugin.IsUsbConnected),
                                    SupportsDockedHeadset = devicePlugin.SupportsDockedHeadset,
                                    IsHeadsetDocked =
                                        devicePlugin.IsHeadsetDocked,
                                    SupportsBatteryStatus =
                                        devicePlugin.SupportsBatteryStatus,
                                    BatteryStatus = null,
                                    SupportsCommunicationLink =
                                        devicePlugin.SupportsCommunicationLink,
                                    CommunicationLink =
                                        devicePlugin.CommunicationLink,
                                    CanSetCommunicationLink =
                                        devicePlugin.CanSetCommunicationLink,
                                    ShowCommunicationLink =
                                        devicePlugin.ShowCommunicationLinkControl,
                                    SupportsConnectedHeadset =
                                        devicePlugin.SupportsConnectedHeadset,
                                    IsHeadsetConnected =
                                        devicePlugin.IsHeadsetConnected,
                                    SupportsAutoPairing = devicePlugin.SupportsAutoPairing,
                                    CanSetAutoPairing = devicePlugin.CanSetAutoPairing,
                                    AutoPairing = devicePlugin.AutoPairing,
                                    SupportsChildDevices =
                                        devicePlugin.SupportsChildDevices,
                                    IsChildConnected = devicePlugin.IsChildConnected,
                                    SupportsEnterPairingMode =
                                        devicePlugin.SupportsEnterPairingMode,
                                    CanEnterPairingMode =
                                        devicePlugin.CanEnterPairingMode,
                                    SupportsClearPairingList =
                                        devicePlugin.
                                        SupportsClearPairingList,
                                    CanClearPairingList =
                                        devicePlugin.CanClearPairingList,
                                    SupportsBluetoothConnect =
                                        devicePlugin.SupportsBluetoothConnect,
                                    CanBluetoothConnect =
                                        devicePlugin.CanBluetoothConnect,
                                    SupportsBluetoothDisconnect =
                                        devicePlugin.SupportsBluetoothDisconnect,
                                    CanBluetoothDisconnect =
                                        devicePlugin.CanBluetoothDisconnect,
                                    SupportsSoftphoneIntegration =
                                        devicePlugin.SupportsSoftphoneIntegration,
                                    HasCustomName = devicePlugin.HasCustomName,
                                    CustomName = devicePlugin.CustomName,
                                    HasAudioName = devicePlugin.HasAudioName,
                                    AudioName = devicePlugin.AudioName,
                                    SupportsResetSettingsToDefaultValues =
                                        devicePlugin.SupportsResetSettingsToDefaultValues,
                                    FirstTimeConnected = devicePlugin.DateCreated,
                                    LastTimeConnected = devicePlugin.LastDateConnected,
                                };

            // PairingList is always a non-null list, empty when the plugin reports none. Each
            // entry is copied field by field into a domain PairedDevice.
            dataModel.PairingList = new List<Shell.Domain.Types.PairedDevice>();
            if (devicePlugin.PairingList != null)
            {
                foreach (var element in devicePlugin.PairingList)
                {
                    dataModel.PairingList.Add(
                        new Shell.Domain.Types.PairedDevice
                            {
                                ProductName = element.ProductName,
                                SerialNumber = element.SerialNumber,
                                LastTimeConnected = element.LastTimeConnected
                            });
                }
            }

            // These values are read at build time, and HasUnsavedChanges is a method call
            // evaluated once here.
            dataModel.SupportsSettingsForCurrentFirmwareVersion = devicePlugin.Settings.SupportsSettingsForCurrentFirmwareVersion;
            dataModel.HasSettings = devicePlugin.Settings.HasSettings;
            dataModel.HasUnsavedChanges = devicePlugin.HasUnsavedChanges();
            // SettingsGroup is always non-null; it stays empty when the plugin has no
            // SettingsGroups.
            dataModel.SettingsGroup = new List<Shell.Domain.Types.DeviceSettings.SettingsGroup>();
            if (devicePlugin.Settings.SettingsGroups != null)
            {
                foreach (var settingsGroup in devicePlugin.Settings.SettingsGroups)
                {
                    // Settings is not assigned here; converted entries are added to the collection
                    // the new group already exposes.
                    var settingsGroupDataModel = new Shell.Domain.Types.DeviceSettings.SettingsGroup
                            {
                                Id = settingsGroup.Id,
                                Name = settingsGroup.Name,
                                HelpText = settingsGroup.HelpText,
                                DefaultExpanded = settingsGroup.DefaultExpanded
                            };

                    // Each setting goes through six independent type tests rather than an else-if
                    // chain. Every test that matches adds an entry, so a value whose type matches
                    // none of them adds nothing. The inner braces only scope each block's local
                    // variable.
                    foreach (var setting in settingsGroup.Settings)
                    {
                        {
                            // A file picker value carries the dialog configuration: file names,
                            // extension, filter and filter index, existence check, start folder,
                            // title and button text.
                            var filePickerSettingValue =
                                setting.Value as FilePickerSettingValue;
                            if (filePickerSettingValue != null)
                            {
                                var filePickerSettingDataModel = new Shell.Domain.Types.DeviceSettings.FilePickerSetting
                                        {
                                            Id = setting.Id,
                                            Name = setting.Name,
                                            HelpText = setting.HelpText,
                                            Enabled = setting.Enabled,
                                            CanInvoke = setting.CanInvoke,
                                            IsProtected = setting.IsProtected,
                                            FileName = filePickerSettingValue.FileName,
                                            DefaultFileName = filePickerSettingValue.DefaultFileName,
                                            DefaultExt = filePickerSettingValue.DefaultExt,
                                            Filter = filePickerSettingValue.Filter,
                                            FilterIndex = filePickerSettingValue.FilterIndex,
                                            CheckFileExists = filePickerSettingValue.CheckFileExists,
                                            InitialDirectory = filePickerSettingValue.InitialDirectory,
                                            DialogTitle = filePickerSettingValue.DialogTitle,
                                            ButtonText = filePickerSettingValue.ButtonText
                                        };

                                settingsGroupDataModel.Settings.Add(filePickerSettingDataModel);
                            }
                        }

                        {
                            // A static text value adds only its Text to the common fields: id,
                            // name, help text, enabled, invoke and protection flags.
                            var staticTextSettingValue = setting.Value as StaticTextSettingValue;
                            if (staticTextSettingValue != null)
                            {
                                var staticTextSettingDataModel = new Shell.Domain.Types.DeviceSettings.StaticTextSetting
                                       {
                                           Id = setting.Id,
                                           Name = setting.Name,
                                           Text = staticTextSettingValue.Text,
                                           HelpText = setting.HelpText,
                                           Enabled = setting.Enabled,
                                           CanInvoke = setting.CanInvoke,
                                           IsProtected = setting.IsProtected
                                       };

                                settingsGroupDataModel.Settings.Add(staticTextSettingDataModel);
                            }
                        }

                        {
                            // A button value adds its caption to the common fields.
                            var buttonSettingValue = setting.Value as ButtonSettingValue;
                            if (buttonSettingValue != null)
                            {
                                var buttonSettingDataModel = new Shell.Domain.Types.DeviceSettings.ButtonSetting
                                        {
                                            Id = setting.Id,
                                            Name = setting.Name,
                                            ButtonText = buttonSettingValue.ButtonText,
                                            HelpText = setting.HelpText,
                                            Enabled = setting.Enabled,
                                            CanInvoke = setting.CanInvoke,
                                            IsProtected = setting.IsProtected
                                        };

                                settingsGroupDataModel.Settings.Add(buttonSettingDataModel);
                            }
                        }

                        {
                            // A bool value copies its current Value.
                            var boolSettingValue = setting.Value as BoolSettingValue;
                            if (boolSettingValue != null)
                            {
                                var boolSettingDataModel = new Shell.Domain.Types.DeviceSettings.BoolSetting
                                        {
                                            Id = setting.Id,
                                            Name = setting.Name,
                                            Value = boolSettingValue.Value,
                                            HelpText = setting.HelpText,
                                            Enabled = setting.Enabled,
                                            CanInvoke = setting.CanInvoke,
                                            IsProtected = setting.IsProtected
                                        };

                                settingsGroupDataModel.Settings.Add(boolSettingDataModel);
                            }
                        }

                        {
                            // ToList gives the model its own list of choices, separate from the
                            // plugin's sequence. Value is the currently selected entry.
                            var listSettingValue = setting.Value as ListSettingValue;
                            if (listSettingValue != null)
                            {
                                var listSettingDataModel = new Shell.Domain.Types.DeviceSettings.ListSetting
                                        {
                                            Id = setting.Id,
                                            Name = setting.Name,
                                            Values = listSettingValue.Values.ToList(),
                                            Value = listSettingValue.Value,
                                            HelpText = setting.HelpText,
                                            Enabled = setting.Enabled,
                                            CanInvoke = setting.CanInvoke,
                                            IsProtected = setting.IsProtected
                                        };

                                settingsGroupDataModel.Settings.Add(listSettingDataModel);
                            }
                        }

                        {
                            // A text value carries its validation limits too: the min and max
                            // length, the regex pattern and the message shown when the pattern
                            // fails.
                            var textSettingValue = setting.Value as TextSettingValue;
                            if (textSettingValue != null)
                            {
                                var textSettingDataModel = new Shell.Domain.Types.DeviceSettings.TextSetting
                                        {
                                            Id = setting.Id,
                                            Name = setting.Name,
                                            Value = textSettingValue.Value,
                                            MinLength = textSettingValue.MinLength,
                                            MaxLength = textSettingValue.MaxLength,
                                            RegexPattern = textSettingValue.RegexPattern,
                                            RegexPatternErrorMessage =
                                                textSettingValue.RegexPatternErrorMessage,
                                            HelpText = setting.HelpText,
                                            Enabled = setting.Enabled,
                                            CanInvoke = setting.CanInvoke,
                                            IsProtected = setting.IsProtected
                                        };

                                settingsGroupDataModel.Settings.Add(textSettingDataModel);
                            }
                        }
                    }

                    // The group is added after all its settings have been processed. A group with
                    // no recognised settings is still added, with an empty collection.
                    dataModel.SettingsGroup.Add(settingsGroupDataModel);
                }
            }

            // Battery status is read only when the plugin reports support for it. It stays null
            // when unsupported or when the plugin returns null.
            var batteryStatus = devicePlugin.SupportsBatteryStatus
                                    ? devicePlugin.BatteryStatus
                                    : null;
            if (batteryStatus != null)
            {
                dataModel.BatteryStatus =
                    new Shell.Domain.Types.BatteryStatus
                        {
                            BatteryLow = batteryStatus.BatteryLow,
                            Charging = batteryStatus.Charging,
                            PercentageLevel = batteryStatus.PercentageLevel
                        };
            }

            // There is one softphone entry per input status, in input order; an empty input gives
            // an empty, non-null list.
            dataModel.SoftphoneStatusCollection =
                new List<Shell.Domain.Types.SoftphoneStatus>();

            foreach (var softphoneIntegrationStatus in softphoneIntegrationStatusList)
            {
                // IsPreferredSoftphone compares each status's own Id with the SoftphoneInFocus
                // carried by that same status. For example, a status with Id 3 and
                // SoftphoneInFocus 3 is marked preferred.
                dataModel.SoftphoneStatusCollection.Add(
                    new Shell.Domain.Types.SoftphoneStatus
                        {
                            SoftphoneName = softphoneIntegrationStatus.SoftphoneName,
                            IntegrationState = softphoneIntegrationStatus.State,
                            SupportsCallControlDevice = softphoneIntegrationStatus.SupportsCallControlDevice,
                            CallControlDevice = softphoneIntegrationStatus.CallControlDevice,
                            SupportsAudioInputDevice = softphoneIntegrationStatus.SupportsAudioInputDevice,
                            AudioInputDevice = softphoneIntegrationStatus.AudioInputDevice,
                            SupportsAudioOutputDevice = softphoneIntegrationStatus.SupportsAudioOutputDevice,
                            AudioOutputDevice = softphoneIntegrationStatus.AudioOutputDevice,
                            IsPreferredSoftphone = softphoneIntegrationStatus.Id == softphoneIntegrationStatus.SoftphoneInFocus
                        });
            }

            return dataModel;
        }
    }
}
