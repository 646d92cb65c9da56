/*
 * The settings of a speakerphone as its plug-in device drives them: the device plug-in settings
 * the Shell reads, and the operations and values the plug-in device hands on. ISettingsSpeak810
 * serves a connected speakerphone and ISettingsOffline a remembered one.
 */
using System;
using System.Collections.Generic;
using DevicePluginInterface;
using DevicePluginInterface.Settings;

namespace SPEAK810.Settings
{
    public interface ISettingsBase : IDevicePluginSettings
    {
        Version FirmwareVersion { get; }
        string AudioName { get; }
        string BluetoothName { get; }
        Guid SoftphoneInFocus { get; }
        List<int> ProtectedParameterIds { set; }
        List<SoftphoneInfo> AvailableSoftphones { set; }
        bool SupportsResetSettingsToDefaultValues { get; }

        void UpdateSettingsFromDevice();
        void SetSetting(Guid id, IBaseSettingValue newValue);
        void ApplySettings();
        bool HasUnsavedChanges();
        void Invoke(Guid id);
        void ResetSettingsToDefaultValues();
    }

    public interface ISettingsSpeak810 : ISettingsBase
    {
    }

    public interface ISettingsOffline : ISettingsBase
    {
    }
}
