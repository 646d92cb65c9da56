/*
 * Contract for a single device setting, identified by a Guid and a parameter id, that reports
 * capability flags, exposes read, set, write, reset and invoke operations, and raises
 * SettingValueChanged with the new value through the SettingValueHandler delegate.
 */
using DevicePluginInterface.Settings;
using System;

namespace PluginSettingFramework
{
    public delegate void SettingValueHandler(object sender, IBaseSettingValue newValue);

    public interface IPluginSetting
    {
        event SettingValueHandler SettingValueChanged;

        Guid Id { get; }

        Setting DevicePluginSetting { get; }

        int ParameterId { get; }

        bool CanInvoke { get; }

        bool IsReadOnly { get; }

        bool HasUnwrittenValue { get; }

        bool SupportsResetSetting { get; }

        bool RequiresConfigMode { get; }

        void SetProtected(bool isProtected);

        void SetEnabled(bool isEnabled);

        void ResetToDefaultValue();

        IBaseSettingValue Read();

        void SetValue(IBaseSettingValue newValue);

        void Write();

        void Invoke();
    }
}
