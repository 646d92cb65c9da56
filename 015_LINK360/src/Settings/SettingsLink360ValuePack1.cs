/*
 * Exposes the settings of one device as a dictionary of plugin settings keyed by their Setting Id.
 * Each setting is built through the IoC container from the protocol object and destination
 * address, the USB HID device or the settings persister. UpdateSettingsFromDevice refreshes the
 * password state, reads every setting and applies protection. SetSetting hands new values to
 * settings, and ApplySettings later writes those flagged HasUnwrittenValue, entering device
 * configuration mode where needed. SettingsGroups rebuilds three UI groups from the dictionary on
 * each read, and change events from two settings keep SoftphoneInFocus and
 * EnableCommunicationLinkControl in step.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using Autofac;
using DevicePluginInterface;
using DevicePluginInterface.Settings;
using GnProtocol;
using GnProtocolCommands;
using PluginHelpers;
using LINK360.Settings.AggregateSettings.PreferredSoftphone;
using LINK360.Settings.GnpFeature;
using LINK360.Settings.GnpSettings.AudioName;
using LINK360.Settings.GnpSettings.FirmwareVersion;
using LINK360.Settings.GnpSettings.PcAudio;
using LINK360.Settings.GnpSettings.RingtoneInHeadset;
using LINK360.Settings.GnpSettings.WirelessRange;
using LINK360.Settings.HidSettings.LyncCompliant;
using LINK360.Settings.HidSettings.ProprietaryTelephony;
using LINK360.Settings.PcSettings;
using LINK360.Settings.PluginSettingFramework;
using LINK360.Settings.SettingsProtection;
using SettingsPersister;
using UsbHidDeviceInterface;

namespace LINK360.Settings
{
    /// <summary>
    /// ValuePack1 device specific settings
    /// </summary>
    public class SettingsLink360ValuePack1 : ISettingsLink360ValuePack1
    {
        private readonly ILogger logger;
        private readonly ISettingsProtectionHelper settingsProtectionHelper;
        /// <summary>
        /// Every setting the plugin handles, keyed by DevicePluginSetting.Id; ApplySettings,
        /// UpdateSettingsFromDevice, SetSetting and the group lists all work from this dictionary.
        /// </summary>
        private readonly Dictionary<Guid, IPluginSetting> deviceSettings;
        private readonly IGnProtocol gnProtocol;
        private readonly byte gnpDestinationAddress;
        private readonly UsbHidDeviceIdentifier usbHidDeviceId;

        /// <summary>
        /// Display names of the three groups built in SettingsGroups.
        /// </summary>
        private const string headsetGroupName = "Headset";
        private const string softphoneGroupName = "Softphone (PC)";
        private const string productInfoGroupName = "Product Information";

        /// <summary>
        /// Group contents, cleared and refilled by UpdateSettingsGroups on every SettingsGroups
        /// read.
        /// </summary>
        private List<Setting> headsetSettings;
        private List<Setting> softphoneSettings;
        private List<Setting> productInfoSettings;

        public SettingsLink360ValuePack1(DeviceIdentifier id, IUsbHidDevice usbHidDevice, IGnProtocol gnProtocol, byte gnpDestinationAddress)
        {
            this.gnProtocol = gnProtocol;
            this.gnpDestinationAddress = gnpDestinationAddress;
            // The identifier must be a UsbHidDeviceIdentifier or this cast throws. It is stored
            // before CreatePreferredSoftphoneSetting runs, because that method reads its
            // ProductId.
            usbHidDeviceId = (UsbHidDeviceIdentifier)id;

            // Setup logger
            logger = IocContainer.Container.Resolve<ILogger>();

            // determine path to store device settings as XML
            string xmlFileSavePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"Fenlario\Direct\LINK360V2_DeviceSettings.xml");
            // The persister is resolved with the XML path as its string argument and is shared by
            // the preferred softphone and communication link control settings.
            ISettingsPersister settingsPersister = IocContainer.Container.Resolve<ISettingsPersister>(new Autofac.Core.Parameter[] { new TypedParameter(typeof(string), xmlFileSavePath), });

            deviceSettings = new Dictionary<Guid, IPluginSetting>();
            headsetSettings = new List<Setting>();
            softphoneSettings = new List<Setting>();
            productInfoSettings = new List<Setting>();

            // Resolved with the same protocol object and address as the settings, so password
            // checks go to the same device.
            settingsProtectionHelper = IocContainer.Container.Resolve<ISettingsProtectionHelper>(
                new TypedParameter(typeof(ILogger), logger),
                new TypedParameter(typeof(IGnProtocol), gnProtocol),
                new TypedParameter(typeof(byte), gnpDestinationAddress));

            IPluginSetting wirelessRangeSetting = IocContainer.Container.Resolve<IWirelessRangeSetting>(
                new TypedParameter(typeof(IGnProtocol), gnProtocol),
                new TypedParameter(typeof(byte), gnpDestinationAddress));
            // Because this is an indexer assignment, a setting whose Id matches an earlier one
            // replaces it rather than throwing.
            deviceSettings[wirelessRangeSetting.DevicePluginSetting.Id] = wirelessRangeSetting;

            // Created through a virtual method so a subclass can supply another preferred
            // softphone setting; its change event updates SoftphoneInFocus.
            IPluginSetting preferredSoftphoneSetting = CreatePreferredSoftphoneSetting(settingsPersister, usbHidDevice, gnProtocol, gnpDestinationAddress);
            preferredSoftphoneSetting.SettingValueChanged += OnPreferredSoftphoneChanged;
            deviceSettings[preferredSoftphoneSetting.DevicePluginSetting.Id] = preferredSoftphoneSetting;

            IPluginSetting ringtoneInHeadsetSetting = IocContainer.Container.Resolve<IRingtoneInHeadsetSetting>(
                new TypedParameter(typeof(IGnProtocol), gnProtocol),
                new TypedParameter(typeof(byte), gnpDestinationAddress));
            deviceSettings[ringtoneInHeadsetSetting.DevicePluginSetting.Id] = ringtoneInHeadsetSetting;

            IPluginSetting pcAudioSetting = IocContainer.Container.Resolve<IPcAudioSetting>(
                new TypedParameter(typeof(IGnProtocol), gnProtocol),
                new TypedParameter(typeof(byte), gnpDestinationAddress));
            deviceSettings[pcAudioSetting.DevicePluginSetting.Id] = pcAudioSetting;

            // Built from the settings persister only, with no protocol object or address.
            IPluginSetting communicationLinkControlSetting = IocContainer.Container.Resolve<IEnableCommunicationLinkControlSetting>(new TypedParameter(typeof(ISettingsPersister), settingsPersister));
            // Subscribing keeps EnableCommunicationLinkControl current whenever this setting
            // raises SettingValueChanged.
            communicationLinkControlSetting.SettingValueChanged += OnCommunicationLinkControlEnabledChanged;
            deviceSettings[communicationLinkControlSetting.DevicePluginSetting.Id] = communicationLinkControlSetting;

            IPluginSetting audioNameSetting = IocContainer.Container.Resolve<IAudioNameSetting>(
                new TypedParameter(typeof(IGnProtocol), gnProtocol),
                new TypedParameter(typeof(byte), gnpDestinationAddress));
            deviceSettings[audioNameSetting.DevicePluginSetting.Id] = audioNameSetting;

            IPluginSetting firmwareAndSoftwareVersionsSetting = IocContainer.Container.Resolve<IFirmwareVersionSetting>(
                new TypedParameter(typeof(IGnProtocol), gnProtocol),
                new TypedParameter(typeof(byte), gnpDestinationAddress));
            deviceSettings[firmwareAndSoftwareVersionsSetting.DevicePluginSetting.Id] = firmwareAndSoftwareVersionsSetting;

            // This one is built from the USB HID device rather than the protocol object.
            IPluginSetting lyncCompliantSetting = IocContainer.Container.Resolve<ILyncCompliantSetting>(new TypedParameter(typeof(IUsbHidDevice), usbHidDevice));
            deviceSettings[lyncCompliantSetting.DevicePluginSetting.Id] = lyncCompliantSetting;
        }
        
        
        /// <summary>
        /// The preferred softphone setting of this firmware: one the dongle learns through its
        /// proprietary-telephony flag.
        /// </summary>
        protected virtual IPreferredSoftphoneSettingValuePack1 CreatePreferredSoftphoneSetting(ISettingsPersister settingsPersister, IUsbHidDevice usbHidDevice, IGnProtocol gnProtocol, byte gnpDestinationAddress)
        {
            // This setting is not added to deviceSettings; it only feeds the preferred softphone
            // setting.
            IProprietaryTelephonySetting proprietaryTelephonySetting = IocContainer.Container.Resolve<IProprietaryTelephonySetting>(new TypedParameter(typeof(IUsbHidDevice), usbHidDevice));
            // The product ID comes from the usbHidDeviceId field, not from a parameter, so the
            // constructor must set that field first.
            return IocContainer.Container.Resolve<IPreferredSoftphoneSettingValuePack1>(
                new TypedParameter(typeof(ISettingsPersister), settingsPersister),
                new TypedParameter(typeof(IProprietaryTelephonySetting), proprietaryTelephonySetting),
                new TypedParameter(typeof(int), (int)usbHidDeviceId.ProductId));
        }

        /// <summary>
        /// All available softphones in a list organized on the UI as a drop-down list for the "Preferred Softphone" setting.
        /// </summary>
        public List<SoftphoneInfo> AvailableSoftphones
        {
            // Passes the list to the preferred softphone setting if the dictionary holds one; if
            // there is none, the value is dropped.
            set
            {
                ((IPreferredSoftphoneSettingValuePack1)deviceSettings.Values.OfType<IPreferredSoftphoneSettingValuePack1>().FirstOrDefault())?.SetAvailableSoftphones(value);
            }
        }
        /// <summary>
        /// Get whether settings are supported by the plugin.
        /// </summary>
        public bool HasSettings
        {
            get { return true; }
        }

        /// <summary>
        /// Device parameter IDs that the XPRESS Optimized Settings Utility wants to be hidden from non-admin users.
        /// </summary>
        public List<int> ProtectedParameterIds
        {
            set
            {
                // The helper replaces its list with the contents of value, and the new IDs take
                // effect at the next UpdateSettingsFromDevice.
                settingsProtectionHelper.XpressProtectedParameters = value;
            }
        }

        /// <summary>
        /// Get the collection of settings groups this device plugin supports.
        /// </summary>
        public ReadOnlyCollection<SettingsGroup> SettingsGroups
        {
            // Each read refreshes the group lists from the current settings and builds new
            // SettingsGroup objects over them.
            get
            {
                // update group lists of settings
                UpdateSettingsGroups();

                // populate final group lists to provide to JDM
                List<SettingsGroup> groups = new List<SettingsGroup>();

                // The three groups use shared group IDs 0, 1 and 2; only the headset group is
                // created with the fourth argument true.
                SettingsGroup newHeadsetGroup = new SettingsGroup(SettingsGroup.SharedGroupId0, headsetGroupName, null, true, headsetSettings);

                SettingsGroup newSoftphoneGroup = new SettingsGroup(SettingsGroup.SharedGroupId1, softphoneGroupName, null, false, softphoneSettings);

                SettingsGroup newProductInfoGroup = new SettingsGroup(SettingsGroup.SharedGroupId2, productInfoGroupName, null, false, productInfoSettings);

                // A group is included only when its list has entries, and groups keep the order
                // headset, softphone, product information.
                if (newHeadsetGroup.Settings.Count > 0)
                {
                    groups.Add(newHeadsetGroup);
                }
                if (newSoftphoneGroup.Settings.Count > 0)
                {
                    groups.Add(newSoftphoneGroup);
                }
                if (newProductInfoGroup.Settings.Count > 0)
                {
                    groups.Add(newProductInfoGroup);
                }

                // The collection wraps a list built afresh on this read.
                return new ReadOnlyCollection<SettingsGroup>(groups);
            }
        }

        /// <summary>
        /// Get whether settings can be reset to default values, which is not allowed when the device is password protected.
        /// </summary>
        public bool SupportsResetSettingsToDefaultValues
        {
            get
            {
                // Reflects the password state from the last CheckForPassword call, so it may be
                // out of date until UpdateSettingsFromDevice runs again.
                return !settingsProtectionHelper.IsDevicePasswordProtected;
            }
        }

        public bool SupportsSettingsForCurrentFirmwareVersion
        {
            get { return true; }
        }

        /// <summary>
        /// Apply user changed settings to the device
        /// </summary>
        public void ApplySettings()
        {
            // Find all changed settings and divide them into two lists: settings that require configuration mode
            // and settings that can be set when the device is in idle state.
            List<IPluginSetting> settingsThatDoNotRequireConfigMode = deviceSettings.Values.Where(s => s.HasUnwrittenValue && !s.RequiresConfigMode).ToList();
            // A setting lands in exactly one of the two lists, or in neither if it has no
            // unwritten value.
            List<IPluginSetting> settingsThatRequireConfigMode = deviceSettings.Values.Where(s => s.HasUnwrittenValue && s.RequiresConfigMode).ToList();

            // Example: two changed idle settings and one changed configuration-mode setting give
            // 3, which is logged.
            int numberOfChangedSettings = settingsThatDoNotRequireConfigMode.Count + settingsThatRequireConfigMode.Count;

            logger.Write(string.Format($"LINK 360: ApplySettings - {numberOfChangedSettings} changed settings"));

            // With nothing changed, the method returns without touching the device or
            // configuration mode.
            if (numberOfChangedSettings == 0)
            {
                return;
            }

            Exception exceptionAtApplySettings = null;

            try
            {
                // Write settings that do not require config mode
                foreach (var deviceSetting in settingsThatDoNotRequireConfigMode)
                {
                    // Idle settings are written first, so they are already on the device even if
                    // configuration mode is later refused or a later write fails.
                    deviceSetting.Write();
                }

                // Write settings that require config mode
                if (settingsThatRequireConfigMode.Count > 0)
                {
                    // Enter Device Config Mode if device permits
                    if (GnpDeviceGetConfigModePermission.Read(gnProtocol, gnpDestinationAddress))
                    {
                        // Once permission is granted, the finally block ends configuration mode
                        // even when a write throws, so the device is not left in it.
                        try
                        {
                            foreach (var deviceSetting in settingsThatRequireConfigMode)
                            {
                                deviceSetting.Write();
                            }
                        }
                        finally
                        {
                            // End Device Config Mode
                            GnpDeviceEndConfigMode.Write(gnProtocol, gnpDestinationAddress);
                        }
                    }
                    else
                    {
                        // Refusal raises an exception that is caught below, then logged and
                        // rethrown like a write failure.
                        throw new Exception("The device is not in a state where all settings can be applied. Make sure device is idle and try to apply settings again.");
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Write("LINK 360: ApplySettings exception:" + ex.Message);
                // The exception is held and rethrown after the try, so every failure is logged
                // once before reaching the caller.
                exceptionAtApplySettings = ex;
            }

            if (exceptionAtApplySettings != null)
            {
                throw exceptionAtApplySettings;
            }
        }

        public bool HasUnsavedChanges()
        {
            // True when any setting has a value that ApplySettings has not yet written.
            return deviceSettings.Values.Where(s => s.HasUnwrittenValue).ToList().Count > 0;
        }

        /// <summary>
        /// Invokes a setting that is ICommand-enabled.
        /// </summary>
        /// <param name="id"></param>
        public void Invoke(Guid id)
        {
            // Looks the setting up by Id among the values; an unknown Id does nothing.
            deviceSettings.Values.FirstOrDefault(s => s.Id == id)?.Invoke();
        }

        /// <summary>
        /// Resets the headset settings to default values.
        /// </summary>
        public void ResetSettingsToDefaultValues()
        {
            // Settings that support resetting are reset one by one first, then the device-wide
            // reset feature runs; this method does not check password protection itself.
            logger.Write("LINK 360: Resetting settings to default values");

            // Reset settings with ResetToDefaultValue method.
            deviceSettings.Values.Where(s => s.SupportsResetSetting).ToList().ForEach(s => s.ResetToDefaultValue());

            // Reset settings with the ResetSettingsFeature.
            ResetSettingsToDefaultValuesFeature.Reset(gnProtocol, gnpDestinationAddress, logger);
        }

        /// <summary>
        /// Writes the changed setting values to the device
        /// </summary>
        /// <param name="id"></param>
        /// <param name="newValue"></param>
        public void SetSetting(Guid id, IBaseSettingValue newValue)
        {
            logger.Write($"LINK 360: Change setting {id}");

            // Unknown Ids are logged and ignored rather than throwing.
            if (!deviceSettings.ContainsKey(id))
            {
                logger.Write($"LINK 360: Setting '{id}' does not exist in the plugin");
                return;
            }

            // Only the setting's SetValue is called here; writing to the device is left to
            // ApplySettings, which acts on settings that report HasUnwrittenValue.
            deviceSettings[id]?.SetValue(newValue);
        }

        /// <summary>
        /// Read the Value Pack 1's settings from the device.
        /// </summary>
        public void UpdateSettingsFromDevice()
        {
            logger.Write("LINK 360: UpdateSettingsFromDevice");

            try
            {
                // The password state is refreshed first so that the protection decisions in the
                // loop use the current state.
                settingsProtectionHelper.CheckForPassword();

                foreach (IPluginSetting setting in deviceSettings.Values)
                {
                    // Every setting is read, including read-only ones. A read that throws ends the
                    // loop, leaving later settings unread, and the exception is logged and
                    // rethrown.
                    IBaseSettingValue read = setting.Read();

                    // Read-only settings keep their flags; other settings are enabled exactly when
                    // they are not protected.
                    if (!setting.IsReadOnly)
                    {
                        bool isProtected = settingsProtectionHelper.IsSettingProtected(setting);
                        setting.SetProtected(isProtected);
                        setting.SetEnabled(!isProtected);
                    }

                    // Store current value for relevant settings
                    if (setting is IEnableCommunicationLinkControlSetting)
                    {
                        // The value is cast to BoolSettingValue, so this setting's Read must
                        // return that type.
                        EnableCommunicationLinkControl = ((BoolSettingValue)read).Value;
                    }
                    // The as-cast yields null for every other setting, so only the preferred
                    // softphone setting reaches the block below.
                    IPreferredSoftphoneSettingValuePack1 preferredSoftphoneSetting = setting as IPreferredSoftphoneSettingValuePack1;
                    if (preferredSoftphoneSetting != null)
                    {
                        // The preferred softphone value must be a ListSettingValue, whose Value
                        // the setting turns into a softphone Guid.
                        ListSettingValue softphoneSettingValue = (ListSettingValue)read;
                        SoftphoneInFocus = preferredSoftphoneSetting.ConvertNameToGuid(softphoneSettingValue.Value);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Write("LINK 360: UpdateSettingsFromDevice exception:" + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Get/Set the current "Preferred Softphone" value.
        /// </summary>
        public Guid SoftphoneInFocus { get; set; }

        /// <summary>
        /// Get/Set the "Communication Link Control" value.
        /// </summary>
        public bool EnableCommunicationLinkControl { get; set; }


        #region Private methods

        /// <summary>
        /// Each list is cleared and refilled in a fixed order that sets the display order within
        /// its group. A setting type missing from the dictionary adds a null entry.
        /// </summary>
        private void UpdateSettingsGroups()
        {
            // UPDATE HEADSET SETTINGS
            headsetSettings.Clear();

            // Wireless Range
            headsetSettings.Add(deviceSettings.Values.OfType<IWirelessRangeSetting>().FirstOrDefault()?.DevicePluginSetting);


            // UPDATE SOFTPHONE SETTINGS
            softphoneSettings.Clear();

            // Preferred Softphone
            softphoneSettings.Add(deviceSettings.Values.OfType<IPreferredSoftphoneSettingValuePack1>().FirstOrDefault()?.DevicePluginSetting);

            // Ringtone in Headset
            softphoneSettings.Add(deviceSettings.Values.OfType<IRingtoneInHeadsetSetting>().FirstOrDefault()?.DevicePluginSetting);

            // PC Audio
            softphoneSettings.Add(deviceSettings.Values.OfType<IPcAudioSetting>().FirstOrDefault()?.DevicePluginSetting);

            // Communication Link Control
            softphoneSettings.Add(deviceSettings.Values.OfType<IEnableCommunicationLinkControlSetting>().FirstOrDefault()?.DevicePluginSetting);


            // UPDATE PRODUCT INFORMATION SETTINGS
            productInfoSettings.Clear();

            // Firmware and Software versions
            productInfoSettings.Add(deviceSettings.Values.OfType<IFirmwareVersionSetting>().FirstOrDefault()?.DevicePluginSetting);

            // Audio Name
            productInfoSettings.Add(deviceSettings.Values.OfType<IAudioNameSetting>().FirstOrDefault()?.DevicePluginSetting);

            // Lync Compliant
            productInfoSettings.Add(deviceSettings.Values.OfType<ILyncCompliantSetting>().FirstOrDefault()?.DevicePluginSetting);
        }

        private void OnCommunicationLinkControlEnabledChanged(object sender, IBaseSettingValue value)
        {
            // The event value must be a BoolSettingValue, or the cast throws.
            BoolSettingValue boolValue = (BoolSettingValue)value;
            EnableCommunicationLinkControl = boolValue.Value;
        }

        private void OnPreferredSoftphoneChanged(object sender, IBaseSettingValue value)
        {
            // The sender must be the preferred softphone setting itself, because its
            // ConvertNameToGuid turns the selected name into the Guid stored in SoftphoneInFocus.
            IPreferredSoftphoneSettingValuePack1 setting = (IPreferredSoftphoneSettingValuePack1)sender;
            ListSettingValue listValue = (ListSettingValue)value;
            SoftphoneInFocus = setting.ConvertNameToGuid(listValue.Value);
        }
        #endregion
    }
}
