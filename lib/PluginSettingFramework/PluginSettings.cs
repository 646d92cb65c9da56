/*
 * The settings of a connected device, as a plug-in device drives them. PluginSettings keeps the
 * device's settings keyed by their Id and is the one entry point for reading, grouping, changing,
 * writing and resetting them: UpdateSettingsFromDevice refreshes the password state, reads every
 * value and disables protected settings; SetSetting hands a new value to its setting;
 * ApplySettings writes every setting with an unwritten value, the configuration-mode ones inside a
 * permitted configuration-mode session. A family's settings class adds its settings and groups.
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
using SettingsPersister;
using UsbHidDeviceInterface;

namespace PluginSettingFramework
{
    /// <summary>What a plug-in device hands on to its settings, connected or offline.</summary>
    public interface IPluginSettings : IDevicePluginSettings
    {
        Version FirmwareVersion { get; }
        List<int> ProtectedParameterIds { set; }
        bool SupportsResetSettingsToDefaultValues { get; }

        void UpdateSettingsFromDevice();
        void SetSetting(Guid id, IBaseSettingValue newValue);
        void ApplySettings();
        bool HasUnsavedChanges();
        void Invoke(Guid id);
        void ResetSettingsToDefaultValues();
    }

    /// <summary>The settings of a device that is tied to the softphones on the PC.</summary>
    public interface ISoftphoneSettings
    {
        string AudioName { get; }
        Guid SoftphoneInFocus { get; }
        List<SoftphoneInfo> AvailableSoftphones { set; }
    }

    public abstract class PluginSettings : IPluginSettings, ISoftphoneSettings
    {
        private readonly IContainer _container;
        private readonly ISettingsProtectionHelper _settingsProtectionHelper;
        private readonly Dictionary<Guid, IPluginSetting> _deviceSettings = new Dictionary<Guid, IPluginSetting>();
        protected readonly ILogger Logger;
        protected readonly string LogName;
        protected readonly IGnProtocol GnProtocol;
        protected readonly byte GnpDestinationAddress;

        /// <summary>Null when the device is not on USB: the HID settings and the reset need it.</summary>
        protected readonly UsbHidDeviceIdentifier UsbHidDeviceId;

        protected PluginSettings(IContainer container, string logName, DeviceIdentifier id, IGnProtocol gnProtocol, byte gnpDestinationAddress)
        {
            _container = container;
            LogName = logName;
            GnProtocol = gnProtocol;
            GnpDestinationAddress = gnpDestinationAddress;
            Logger = container.Resolve<ILogger>();
            _settingsProtectionHelper = container.Resolve<ISettingsProtectionHelper>(
                new TypedParameter(typeof(ILogger), Logger),
                new TypedParameter(typeof(IGnProtocol), gnProtocol),
                new TypedParameter(typeof(byte), gnpDestinationAddress));
            UsbHidDeviceId = id as UsbHidDeviceIdentifier;

            FirmwareVersion = GnpIdentVersion.Read(gnProtocol, gnpDestinationAddress);
            if (UsbHidDeviceId != null)
            {
                // The audio name is optional: a read failure is only logged.
                try
                {
                    AudioName = GnpIdentAudioName.Read(gnProtocol, gnpDestinationAddress);
                }
                catch (Exception ex)
                {
                    Logger.Write(LogName + ": error reading audio name: " + ex.Message);
                }
            }
        }

        public Version FirmwareVersion { get; }

        public string AudioName { get; }

        /// <summary>Guid of the preferred softphone, from the name its setting shows.</summary>
        public Guid SoftphoneInFocus { get; private set; }

        public List<SoftphoneInfo> AvailableSoftphones
        {
            set { Find<ISoftphoneChoice>()?.SetAvailableSoftphones(value); }
        }

        public bool HasSettings => true;

        public virtual bool SupportsSettingsForCurrentFirmwareVersion => true;

        public List<int> ProtectedParameterIds
        {
            set { _settingsProtectionHelper.XpressProtectedParameters = value; }
        }

        /// <summary>The groups in display order; a group with no settings is left out.</summary>
        public ReadOnlyCollection<SettingsGroup> SettingsGroups =>
            new ReadOnlyCollection<SettingsGroup>(Groups().Where(g => g.Settings.Count > 0).ToList());

        /// <summary>Reset is offered over USB HID only, for firmware the plug-in can set up, and only when the device has no password.</summary>
        public bool SupportsResetSettingsToDefaultValues => SupportsSettingsForCurrentFirmwareVersion && UsbHidDeviceId != null && !_settingsProtectionHelper.IsDevicePasswordProtected;

        protected abstract IEnumerable<SettingsGroup> Groups();

        /// <summary>A group of the given settings, those the device has.</summary>
        protected static SettingsGroup Group(Guid id, string name, bool defaultExpanded, params IPluginSetting[] settings)
        {
            return new SettingsGroup(id, name, null, defaultExpanded, settings.Where(s => s != null).Select(s => s.DevicePluginSetting).ToList());
        }

        protected T Find<T>() => _deviceSettings.Values.OfType<T>().FirstOrDefault();

        /// <summary>Resolves a setting of the device with the given parameters and keeps it.</summary>
        protected T Add<T>(params Autofac.Core.Parameter[] parameters) where T : IPluginSetting
        {
            var setting = _container.Resolve<T>(parameters);
            var softphoneChoice = setting as ISoftphoneChoice;
            if (softphoneChoice != null)
            {
                setting.SettingValueChanged += (sender, value) => OnPreferredSoftphoneChanged(softphoneChoice, value);
            }
            _deviceSettings[setting.Id] = setting;
            return setting;
        }

        /// <summary>A setting that talks to the device over the GN protocol.</summary>
        protected T AddGnp<T>() where T : IPluginSetting
        {
            return Add<T>(new TypedParameter(typeof(IGnProtocol), GnProtocol), new TypedParameter(typeof(byte), GnpDestinationAddress));
        }

        /// <summary>
        /// The preferred softphone of a device on USB, kept in the given file of the program's folder
        /// under the user's application data, with the HID telephony setting that it alone feeds.
        /// </summary>
        protected IPluginSetting AddPreferredSoftphone<TPreferredSoftphone, TProprietaryTelephony>(IUsbHidDevice usbHidDevice, string settingsFileName)
            where TPreferredSoftphone : IPluginSetting
        {
            var usbHidDeviceParameter = new TypedParameter(typeof(IUsbHidDevice), usbHidDevice);
            var settingsPersister = _container.Resolve<ISettingsPersister>(new TypedParameter(typeof(string), Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"Fenlario\Direct\" + settingsFileName)));
            return Add<TPreferredSoftphone>(new TypedParameter(typeof(ISettingsPersister), settingsPersister),
                new TypedParameter(typeof(TProprietaryTelephony), _container.Resolve<TProprietaryTelephony>(usbHidDeviceParameter)), usbHidDeviceParameter);
        }

        public void ApplySettings()
        {
            var normalSettings = _deviceSettings.Values.Where(s => s.HasUnwrittenValue && !s.RequiresConfigMode).ToList();
            var cfgmSettings = _deviceSettings.Values.Where(s => s.HasUnwrittenValue && s.RequiresConfigMode).ToList();
            Logger.Write($"{LogName}: ApplySettings - {normalSettings.Count + cfgmSettings.Count} changed settings");
            try
            {
                foreach (var setting in normalSettings)
                {
                    setting.Write();
                }
                // Configuration-mode settings are written only when the device grants it.
                if (cfgmSettings.Count > 0 && GnpDeviceGetConfigModePermission.Read(GnProtocol, GnpDestinationAddress))
                {
                    foreach (var setting in cfgmSettings)
                    {
                        setting.Write();
                    }
                    GnpDeviceEndConfigMode.Write(GnProtocol, GnpDestinationAddress);
                }
            }
            catch (Exception e)
            {
                Logger.Write(LogName + ": ApplySettings exception:" + e.Message);
                throw;
            }
        }

        public bool HasUnsavedChanges() => _deviceSettings.Values.Any(setting => setting.HasUnwrittenValue);

        public void Invoke(Guid id) => _deviceSettings.Values.FirstOrDefault(s => s.Id == id)?.Invoke();

        public void ResetSettingsToDefaultValues()
        {
            Logger.Write(LogName + ": Resetting settings to default values");
            foreach (var setting in _deviceSettings.Values.Where(s => s.SupportsResetSetting).ToList())
            {
                setting.ResetToDefaultValue();
            }
            ResetSettingsToDefaultValuesFeature.Reset(GnProtocol, GnpDestinationAddress, Logger, LogName);
        }

        public void SetSetting(Guid id, IBaseSettingValue newValue)
        {
            Logger.Write($"{LogName}: Change setting {id}");
            IPluginSetting setting;
            if (!_deviceSettings.TryGetValue(id, out setting))
            {
                Logger.Write($"{LogName}: Setting '{id}' does not exist in the plugin");
                return;
            }
            setting.SetValue(newValue);
        }

        public void UpdateSettingsFromDevice()
        {
            Logger.Write(LogName + ": UpdateSettingsFromDevice");
            try
            {
                _settingsProtectionHelper.CheckForPassword();
                foreach (var setting in _deviceSettings.Values)
                {
                    var deviceValue = setting.Read();
                    if (setting is ISoftphoneChoice)
                    {
                        OnPreferredSoftphoneChanged((ISoftphoneChoice)setting, deviceValue);
                    }
                    // Read-only settings keep their state; the others are disabled exactly when protected.
                    if (!setting.IsReadOnly)
                    {
                        var isProtected = _settingsProtectionHelper.IsSettingProtected(setting);
                        setting.SetProtected(isProtected);
                        setting.SetEnabled(!isProtected);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Write(LogName + ": UpdateSettingsFromDevice exception:" + ex.Message);
                throw;
            }
        }

        private void OnPreferredSoftphoneChanged(ISoftphoneChoice setting, IBaseSettingValue value)
        {
            SoftphoneInFocus = setting.ConvertNameToGuid(((ListSettingValue)value).Value);
        }
    }
}
