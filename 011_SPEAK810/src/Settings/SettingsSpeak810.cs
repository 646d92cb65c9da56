/*
 * Builds the speakerphone's settings from the container, keys them by each setting's Id, and is
 * the one entry point the management tool uses to read, group, change, write and reset them. The
 * constructor registers IGnProtocol settings for every device, and adds the HID, softphone,
 * pairing and audio name settings only when the identifier is a UsbHidDeviceIdentifier.
 * UpdateSettingsFromDevice is expected after connection: it refreshes the password state, reads
 * every value and disables protected settings. SetSetting hands new values to settings.
 * ApplySettings then writes every setting with an unwritten value, putting the config-mode ones
 * inside a permitted config-mode session. SettingsGroups rebuilds the four display groups on every
 * read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autofac;
using DevicePluginInterface;
using DevicePluginInterface.Settings;
using GnProtocol;
using SettingsPersister;
using GnProtocolCommands;
using PluginHelpers;
using SPEAK810.Settings.AggregateSettings.PreferredSoftphone;
using SPEAK810.Settings.GnpFeature;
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
using SPEAK810.Settings.PluginSettingFramework;
using SPEAK810.Settings.SettingsProtection;
using UsbHidDeviceInterface;

namespace SPEAK810.Settings
{
    public class SettingsSpeak810 : ISettingsSpeak810
    {
        #region Fields
        private readonly ILogger _logger;
        private readonly ISettingsProtectionHelper _settingsProtectionHelper;
        /// <summary>
        /// All registered settings, keyed by DevicePluginSetting.Id. Because entries are assigned
        /// by index, a second setting with the same Id replaces the first instead of throwing.
        /// </summary>
        private readonly Dictionary<Guid, IPluginSetting> _deviceSettings;
        private readonly List<int> _protectedParameterIds;
        private readonly IGnProtocol _gnProtocol;
        /// <summary>
        /// The same address goes to every IGnProtocol command, to each setting and to the
        /// protection helper.
        /// </summary>
        private readonly byte _gnpDestinationAddress;
        /// <summary>
        /// Null when the identifier passed in was not a UsbHidDeviceIdentifier. Every HID-only
        /// branch and SupportsResetSettingsToDefaultValues test it.
        /// </summary>
        private readonly UsbHidDeviceIdentifier _usbHidDeviceId;

        private const string speakerphoneGroupName = "Speakerphone";
        private const string softphoneGroupName = "Softphone (PC)";
        private const string bluetoothGroupName = "Bluetooth";
        private const string productInfoGroupName = "Product Information";

        /// <summary>
        /// Display lists that UpdateSettingsGroups clears and refills on each SettingsGroups read.
        /// </summary>
        private List<Setting> speakerphoneSettings;
        private List<Setting> softphoneSettings;
        private List<Setting> bluetoothSettings;
        private List<Setting> productInfoSettings;
        #endregion

        #region Constructor
        public SettingsSpeak810(
            DeviceIdentifier id, 
            IUsbHidDevice usbHidDevice,
            IGnProtocol gnProtocol,
            byte gnpDestinationAddress)
        {
            this._gnProtocol = gnProtocol;
            this._gnpDestinationAddress = gnpDestinationAddress;

            // This logger instance is also passed to the protection helper below.
            this._logger = IocContainer.Container.Resolve<ILogger>();

            // The helper's constructor already reads the device password state once, so
            // IsDevicePasswordProtected has a value before UpdateSettingsFromDevice runs.
            this._settingsProtectionHelper = IocContainer.Container.Resolve<ISettingsProtectionHelper>(
                new TypedParameter(typeof(ILogger), this._logger),
                new TypedParameter(typeof(IGnProtocol), gnProtocol),
                new TypedParameter(typeof(byte), gnpDestinationAddress));

            this._usbHidDeviceId = id as UsbHidDeviceIdentifier;

            // This read sits outside any try block, so a failure here escapes the constructor and
            // no settings object is created.
            this.FirmwareVersion = GnProtocolCommands.GnpIdentVersion.Read(gnProtocol, gnpDestinationAddress);
            if (this._usbHidDeviceId != null)
            {
                // The audio name is optional: a read failure is only logged, and AudioName stays
                // null.
                try
                {
                    this.AudioName = GnProtocolCommands.GnpIdentAudioName.Read(gnProtocol, gnpDestinationAddress);
                }
                catch (Exception ex)
                {
                    _logger.Write("SPEAK 810: error reading audio name: " + ex.Message);
                }
            }

            // A per-user XML file under the roaming application data folder, handed to the
            // persister that the preferred softphone setting receives.
            var filePath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                @"Fenlario\Direct\SPEAK810v2_DeviceSettings.xml");
            var settingsPersister = IocContainer.Container.Resolve<ISettingsPersister>(
                new TypedParameter(typeof(string), filePath));

            this._deviceSettings = new Dictionary<Guid, IPluginSetting>();
            this._protectedParameterIds = new List<int>();

            this.speakerphoneSettings = new List<Setting>();
            this.softphoneSettings = new List<Setting>();
            this.bluetoothSettings = new List<Setting>();
            this.productInfoSettings = new List<Setting>();

            // GnpSettings
            var voiceGuidanceSetting = IocContainer.Container.Resolve<IVoiceGuidanceSetting>(
                new TypedParameter(typeof(IGnProtocol), gnProtocol),
                new TypedParameter(typeof(byte), gnpDestinationAddress));
            this._deviceSettings[voiceGuidanceSetting.DevicePluginSetting.Id] = voiceGuidanceSetting;

            // HidSettings
            if (this._usbHidDeviceId != null)
            {
                // The telephony setting is not registered on its own; it only feeds the preferred
                // softphone setting.
                var proprietaryTelephonySetting = IocContainer.Container.Resolve<IProprietaryTelephonySetting>(
                    new TypedParameter(typeof(IUsbHidDevice), usbHidDevice));

                var preferredSoftphoneSetting = IocContainer.Container.Resolve<IPreferredSoftphoneSetting>(
                    new TypedParameter(typeof(ISettingsPersister), settingsPersister),
                    new TypedParameter(typeof(IProprietaryTelephonySetting), proprietaryTelephonySetting),
                    new TypedParameter(typeof(IUsbHidDevice), usbHidDevice));
                // Subscribing keeps SoftphoneInFocus in step whenever this setting raises a value
                // change.
                preferredSoftphoneSetting.SettingValueChanged += OnPreferredSoftphoneChanged;
                this._deviceSettings[preferredSoftphoneSetting.DevicePluginSetting.Id] = preferredSoftphoneSetting;
            }
            

            // GnpSettings
            var enableRingtoneInSoftphoneSetting = IocContainer.Container.Resolve<IEnableRingtoneInSoftphoneSetting>(
                new TypedParameter(typeof(IGnProtocol), gnProtocol),
                new TypedParameter(typeof(byte), gnpDestinationAddress));
            this._deviceSettings[enableRingtoneInSoftphoneSetting.DevicePluginSetting.Id] = enableRingtoneInSoftphoneSetting;

            // GnpSettings
            var bluetoothNameSetting = IocContainer.Container.Resolve<IBluetoothNameSetting>(
                new TypedParameter(typeof(IGnProtocol), gnProtocol),
                new TypedParameter(typeof(byte), gnpDestinationAddress));
            // Subscribing keeps BluetoothName in step whenever this setting raises a value change.
            bluetoothNameSetting.SettingValueChanged += OnBluetoothNameChanged;
            this._deviceSettings[bluetoothNameSetting.DevicePluginSetting.Id] = bluetoothNameSetting;

            // Bluetooth support and pairing list clearing are registered only for a USB HID
            // connection.
            if (this._usbHidDeviceId != null)
            {
                var bluetoothSupportSetting = IocContainer.Container.Resolve<IBluetoothSupportSetting>(
                    new TypedParameter(typeof(IGnProtocol), gnProtocol),
                    new TypedParameter(typeof(byte), gnpDestinationAddress));
                this._deviceSettings[bluetoothSupportSetting.DevicePluginSetting.Id] = bluetoothSupportSetting;

                var clearPairingListSetting = IocContainer.Container.Resolve<IClearPairingListSetting>(
                    new TypedParameter(typeof(IGnProtocol), gnProtocol),
                    new TypedParameter(typeof(byte), gnpDestinationAddress));
                this._deviceSettings[clearPairingListSetting.DevicePluginSetting.Id] = clearPairingListSetting;
            }

            if (this._usbHidDeviceId != null)
            {
                var audioNameSetting = IocContainer.Container.Resolve<IAudioNameSetting>(
                    new TypedParameter(typeof(IGnProtocol), gnProtocol),
                    new TypedParameter(typeof(byte), gnpDestinationAddress));
                this._deviceSettings[audioNameSetting.DevicePluginSetting.Id] = audioNameSetting;
            }
            
            var firmwareVersionSetting = IocContainer.Container.Resolve<IFirmwareVersionSetting>(
                new TypedParameter(typeof(IGnProtocol), gnProtocol),
                new TypedParameter(typeof(byte), gnpDestinationAddress));
            this._deviceSettings[firmwareVersionSetting.DevicePluginSetting.Id] = firmwareVersionSetting;

            // HidSettings
            if (this._usbHidDeviceId != null)
            {
                // This setting is HID-only and is built on the USB HID device rather than on
                // IGnProtocol.
                var lyncCompliantSetting = IocContainer.Container.Resolve<ILyncCompliantSetting>(
                    new TypedParameter(typeof(IUsbHidDevice), usbHidDevice));
                this._deviceSettings[lyncCompliantSetting.DevicePluginSetting.Id] = lyncCompliantSetting;
            }

            var skuIdSetting = IocContainer.Container.Resolve<ISkuIdSetting>(
                new TypedParameter(typeof(IGnProtocol), gnProtocol),
                new TypedParameter(typeof(byte), gnpDestinationAddress));
            this._deviceSettings[skuIdSetting.DevicePluginSetting.Id] = skuIdSetting;
        }
        #endregion

        #region ISettingsBase implementation
        public Version FirmwareVersion { get; }

        public string AudioName { get; }

        /// <summary>
        /// Forwards the list to the preferred softphone setting if one is registered. On a non-HID
        /// connection no such setting exists, so the value is dropped.
        /// </summary>
        public List<SoftphoneInfo> AvailableSoftphones
        {
            set
            {
                var preferredSoftphoneSetting = this._deviceSettings.Values.OfType<IPreferredSoftphoneSetting>().FirstOrDefault();
                preferredSoftphoneSetting?.SetAvailableSoftphones(value);
            }
        }
        #endregion

        #region IDevicePluginSettings implementation
        public bool HasSettings => true;

        /// <summary>
        /// Replaces the helper's protected parameter list. The new list changes enabled and
        /// protected states only at the next UpdateSettingsFromDevice.
        /// </summary>
        public List<int> ProtectedParameterIds
        {
            set { this._settingsProtectionHelper.XpressProtectedParameters = value; }
        }

        public System.Collections.ObjectModel.ReadOnlyCollection<SettingsGroup> SettingsGroups
        {
            get
            {
                // Refreshes the four lists from the registered settings so the groups match the
                // current connection type.
                UpdateSettingsGroups();

                var groups = new List<SettingsGroup>();

                // The order of the Add calls below fixes the display order: speakerphone,
                // softphone, Bluetooth, then product information. Any group with an empty list is
                // left out.
                var gSpeakerphone = new SettingsGroup(SettingsGroup.SharedGroupId0, speakerphoneGroupName, null, true, speakerphoneSettings);
                var gSoftphone = new SettingsGroup(SettingsGroup.SharedGroupId1, softphoneGroupName, null, false, softphoneSettings);
                var gBluetooth = new SettingsGroup(SettingsGroup.SharedGroupId5, bluetoothGroupName, null, false, bluetoothSettings);
                var gProductInfo = new SettingsGroup(SettingsGroup.SharedGroupId2, productInfoGroupName, null, false, productInfoSettings);

                if (gSpeakerphone.Settings.Count > 0)
                {
                    groups.Add(gSpeakerphone);
                }

                if (gSoftphone.Settings.Count > 0)
                {
                    groups.Add(gSoftphone);
                }

                if (gBluetooth.Settings.Count > 0)
                {
                    groups.Add(gBluetooth);
                }

                if (gProductInfo.Settings.Count > 0)
                {
                    groups.Add(gProductInfo);
                }

                return new System.Collections.ObjectModel.ReadOnlyCollection<SettingsGroup>(groups);
            }
        }

        public bool SupportsResetSettingsToDefaultValues
        {
            get
            {
                // Reset is offered only over USB HID and only when no device password was
                // detected. For example, a HID device with a password returns false.
                var supportsResetDevice = this._usbHidDeviceId != null;
                supportsResetDevice = supportsResetDevice && !this._settingsProtectionHelper.IsDevicePasswordProtected;
                return supportsResetDevice;
            }
        }

        public bool SupportsSettingsForCurrentFirmwareVersion => true;

        public void ApplySettings()
        {
            // Get the lists of changed settings, and separate them into normal settings and config mode
            // required settings.
            var normalSettings = this._deviceSettings.Values.Where(
                s => s.HasUnwrittenValue &&
                !s.RequiresConfigMode).ToList();
            var cfgmSettings = this._deviceSettings.Values.Where(
                s => s.HasUnwrittenValue &&
                s.RequiresConfigMode).ToList();

            // Both lists are empty when no setting has an unwritten value, so the method returns
            // before any device command is sent.
            var count = normalSettings.Count + cfgmSettings.Count;

            _logger.Write($"SPEAK 810: ApplySettings - {count} changed settings");
            if (count == 0)
            {
                return;
            }

            Exception ex = null;

            // Any exception stops the remaining writes, is logged, and is thrown again after the
            // try block.
            try
            {
                // write normal settings first
                foreach (var setting in normalSettings)
                {
                    setting.Write();
                }

                // then write any config mode required settings
                if (cfgmSettings.Count > 0 &&
                    GnpDeviceGetConfigModePermission.Read(this._gnProtocol, this._gnpDestinationAddress))
                {
                    // Config-mode settings are written only after the device grants permission. If
                    // it refuses, these settings are skipped and no error is raised.
                    try
                    {
                        foreach (var setting in cfgmSettings)
                        {
                            setting.Write();
                        }
                    }
                    finally
                    {
                        // Ends the config-mode session after the config-mode writes, whether or
                        // not one of them threw.
                        GnpDeviceEndConfigMode.Write(this._gnProtocol, this._gnpDestinationAddress);
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Write("SPEAK 810: ApplySettings exception:" + e.Message);
                ex = e;
            }

            if (ex != null)
            {
                throw ex; // rethrow so any calling method can log
            }
        }

        /// <summary>
        /// True when at least one setting reports an unwritten value.
        /// </summary>
        public bool HasUnsavedChanges() => this._deviceSettings.Values.Where(setting => setting.HasUnwrittenValue).ToList().Count > 0;

        /// <summary>
        /// Searches by each setting's Id rather than by dictionary key; an unknown id does nothing.
        /// </summary>
        public void Invoke(Guid id) => this._deviceSettings.Values.FirstOrDefault(s => s.Id == id)?.Invoke();

        /// <summary>
        /// Invoked by user interface "reset settings to default values".
        /// Supported setting parameter values are set to their factory default values in the device.
        /// </summary>
        public void ResetSettingsToDefaultValues()
        {
            _logger.Write("SPEAK 810: Resetting settings to default values");
            // Only settings that declare reset support are reset. The filtered list is built
            // first, and the device-level reset command runs after all of them.
            foreach (var setting in this._deviceSettings.Values.Where(s => s.SupportsResetSetting).ToList())
            {
                setting.ResetToDefaultValue();
            }

            ResetSettingsToDefaultValuesFeature.Reset(this._gnProtocol, this._gnpDestinationAddress, this._logger);
        }

        public void SetSetting(Guid id, IBaseSettingValue newValue)
        {
            _logger.Write($"SPEAK 810: Change setting {id}");

            // An unknown id is logged and ignored rather than thrown.
            if (!this._deviceSettings.ContainsKey(id))
            {
                _logger.Write($"SPEAK 810: Setting '{id}' does not exist in the plugin");
                return;
            }

            // The value is handed to the setting; ApplySettings later writes every setting that
            // reports HasUnwrittenValue.
            this._deviceSettings[id]?.SetValue(newValue);

            UpdateSettingsDependencies();
        }

        /// <summary>
        /// Invoked after connection. Reads all plugin setting values from the device and sets them as the current values in the plugin side settings.
        /// </summary>
        public void UpdateSettingsFromDevice()
        {
            _logger.Write("SPEAK 810: UpdateSettingsFromDevice");
            try
            {
                // Refreshes the password state first, so IsSettingProtected below uses the
                // device's current password.
                this._settingsProtectionHelper.CheckForPassword();

                foreach (var setting in this._deviceSettings.Values)
                {
                    // Read the value from the device
                    var deviceValue = setting.Read();
                    // These two values are pushed to the handlers directly, so BluetoothName and
                    // SoftphoneInFocus match what was just read.
                    if (setting is IBluetoothNameSetting)
                    {
                        OnBluetoothNameChanged(setting, deviceValue);
                    }
                    else if (setting is IPreferredSoftphoneSetting)
                    {
                        OnPreferredSoftphoneChanged(setting, deviceValue);
                    }

                    // Read-only settings keep their state. Other settings are disabled exactly
                    // when protected, that is, listed in the protected parameters, or on the
                    // password list while a password is set.
                    if (!setting.IsReadOnly)
                    {
                        var isProtected = this._settingsProtectionHelper.IsSettingProtected(setting);
                        setting.SetProtected(isProtected);
                        setting.SetEnabled(!isProtected);
                    }
                }

                UpdateSettingsDependencies();
            }
            catch (Exception ex)
            {
                _logger.Write("SPEAK 810: UpdateSettingsFromDevice exception:" + ex.Message);
                // Rethrown after logging; settings processed before the failure keep what was
                // applied to them.
                throw;
            }
        }

        /// <summary>
        /// Updates the group of settings
        /// </summary>
        private void UpdateSettingsGroups()
        {
            // Each list is cleared before refilling, so repeated calls do not duplicate entries.
            this.speakerphoneSettings.Clear();
            this.speakerphoneSettings.Add(
                this._deviceSettings.Values.OfType<IVoiceGuidanceSetting>().FirstOrDefault()?.DevicePluginSetting);

            this.softphoneSettings.Clear();
            // The preferred softphone entry is added only over USB HID, so in that case the
            // ringtone entry comes second.
            if (this._usbHidDeviceId != null)
            {
                this.softphoneSettings.Add(
                    this._deviceSettings.Values.OfType<IPreferredSoftphoneSetting>().FirstOrDefault()?.DevicePluginSetting);
            }
            this.softphoneSettings.Add(
                this._deviceSettings.Values.OfType<IEnableRingtoneInSoftphoneSetting>().FirstOrDefault()?.DevicePluginSetting);

            this.bluetoothSettings.Clear();
            if (this._usbHidDeviceId != null)
            {
                this.bluetoothSettings.Add(
                    this._deviceSettings.Values.OfType<IBluetoothSupportSetting>().FirstOrDefault()?.DevicePluginSetting);
            }
            this.bluetoothSettings.Add(
                this._deviceSettings.Values.OfType<IBluetoothNameSetting>().FirstOrDefault()?.DevicePluginSetting);
            if (this._usbHidDeviceId != null)
            {
                this.bluetoothSettings.Add(
                    this._deviceSettings.Values.OfType<IClearPairingListSetting>().FirstOrDefault()?.DevicePluginSetting);
            }

            this.productInfoSettings.Clear();
            this.productInfoSettings.Add(
                this._deviceSettings.Values.OfType<IFirmwareVersionSetting>().FirstOrDefault()?.DevicePluginSetting);
            this.productInfoSettings.Add(
                this._deviceSettings.Values.OfType<ISkuIdSetting>().FirstOrDefault()?.DevicePluginSetting);
            // The inserts give a fixed order. Starting from [firmware, SKU], inserting the audio
            // name at 0 gives [audio, firmware, SKU]. Inserting at 2 then gives [audio, firmware,
            // ILyncCompliantSetting entry, SKU].
            if (this._usbHidDeviceId != null)
            {
                this.productInfoSettings.Insert(0, 
                    this._deviceSettings.Values.OfType<IAudioNameSetting>().FirstOrDefault()?.DevicePluginSetting);
                this.productInfoSettings.Insert(2,
                    this._deviceSettings.Values.OfType<ILyncCompliantSetting>().FirstOrDefault()?.DevicePluginSetting);
            }
        }

        private void UpdateSettingsDependencies()
        {
        }
        #endregion

        #region public properties
        /// <summary>
        /// Set by OnBluetoothNameChanged, both from setting events and from
        /// UpdateSettingsFromDevice.
        /// </summary>
        public string BluetoothName { get; set; }
        
        /// <summary>
        /// Guid of the preferred softphone, converted from its name by OnPreferredSoftphoneChanged.
        /// </summary>
        public Guid SoftphoneInFocus { get; set; }
        #endregion

        #region private methods
        private void OnBluetoothNameChanged(object sender, IBaseSettingValue value)
        {
            // The value must be a TextSettingValue; any other type throws InvalidCastException.
            var setting = (TextSettingValue)value;
            this.BluetoothName = setting.Value;
        }

        private void OnPreferredSoftphoneChanged(object sender, IBaseSettingValue value)
        {
            // The sender must be the preferred softphone setting itself, because its name-to-Guid
            // conversion is used. UpdateSettingsFromDevice passes the setting as sender for that
            // reason.
            var preferredSoftphoneSetting = (IPreferredSoftphoneSetting)sender;

            var setting = (ListSettingValue)value;
            this.SoftphoneInFocus = preferredSoftphoneSetting.ConvertNameToGuid(setting.Value);
        }
        #endregion
    }
}
