/*
 * The settings of a headset as its plug-in device drives them: the device plug-in settings the
 * Shell reads, and the operations and values the plug-in device hands on. ISettings serves a
 * connected headset and ISettingsOffline a remembered one or one in firmware-update mode.
 */
using System;
using System.Collections.Generic;
using DevicePluginInterface;
using DevicePluginInterface.Settings;
using GnProtocol;
using UsbHidDeviceInterface;

namespace EVOLVE30_II.Settings
{
    public interface ISettingsBase : IDevicePluginSettings
    {
        Guid SoftphoneInFocus { get; }
        List<int> ProtectedParameterIds { set; }
        List<SoftphoneInfo> AvailableSoftphones { set; }
        bool SupportsResetSettingsToDefaultValues { get; }

        void SetStaticProductInformation(string audioName, string skuId, Version fwVersion);
        void UpdateSettingsFromDevice();
        void SetSetting(Guid id, IBaseSettingValue newValue);
        void ApplySettings();
        bool HasUnsavedChanges();
        void Invoke(Guid id);
        void ResetSettingsToDefaultValues();
    }

    public interface ISettings : ISettingsBase
    {
    }

    public interface ISettingsOffline : ISettingsBase
    {
    }

    /// <summary>The device, protocol and address that the plug-in device hands to its settings after it made them.</summary>
    public interface IUsbHidInjection
    {
        IUsbHidDevice UsbHidDevice { get; set; }
        IGnProtocol GnProtocol { get; set; }
        byte GnpDestinationAddress { get; set; }
    }

    /// <summary>The type of the settings' item fields, which they keep but never use.</summary>
    public class SettingItem
    {
    }
}
