/*
 * The settings of a LINK 360 as its plug-in device drives them: the device plug-in settings the
 * Shell reads, and the operations and values the plug-in device hands on. ISettingsLink360 serves a
 * dongle whose firmware takes the preferred softphone as a GN protocol setting,
 * ISettingsLink360ValuePack1 one that learns it through its proprietary-telephony flag, and
 * ISettingsOffline a remembered dongle.
 */
using System;
using System.Collections.Generic;
using DevicePluginInterface;
using DevicePluginInterface.Settings;

namespace LINK360.Settings
{
    public interface ISettingsBase : IDevicePluginSettings
    {
        Guid SoftphoneInFocus { get; }
        bool EnableCommunicationLinkControl { get; }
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

    public interface ISettingsLink360 : ISettingsBase
    {
    }

    public interface ISettingsLink360ValuePack1 : ISettingsBase
    {
    }

    public interface ISettingsOffline : ISettingsBase
    {
    }
}
