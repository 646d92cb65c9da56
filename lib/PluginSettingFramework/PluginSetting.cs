/*
 * Base class of the plug-in settings. It holds the Setting descriptor that the management tool
 * sees, along with flags that describe how the setting may be used; subclasses fill all of these
 * in their constructors. Subclasses implement Read to fetch the device value and override Write or
 * Invoke to push changes. Every change to the descriptor goes through SetProtected, SetEnabled or
 * SetValue, each of which replaces the whole Setting object.
 */
using System;
using DevicePluginInterface.Settings;

namespace PluginSettingFramework
{
    public abstract class PluginSetting : IPluginSetting
    {
        public event SettingValueHandler SettingValueChanged;

        public Guid Id => DevicePluginSetting.Id;

        public Setting DevicePluginSetting { get; protected set; }

        public int ParameterId { get; protected set; }

        public bool CanInvoke { get; protected set; }

        public bool IsReadOnly { get; protected set; }

        public bool HasUnwrittenValue { get; protected set; }

        public bool SupportsResetSetting { get; protected set; }

        public bool RequiresConfigMode { get; protected set; }

        public abstract IBaseSettingValue Read();

        public virtual void SetProtected(bool isProtected)
        {
            DevicePluginSetting = new Setting(DevicePluginSetting.Id,
                DevicePluginSetting.Name,
                DevicePluginSetting.HelpText,
                DevicePluginSetting.Enabled,
                isProtected,
                DevicePluginSetting.CanInvoke,
                DevicePluginSetting.IncludeInConfigurationFile,
                DevicePluginSetting.Value);
        }

        public virtual void SetEnabled(bool isEnabled)
        {
            DevicePluginSetting = new Setting(DevicePluginSetting.Id,
                DevicePluginSetting.Name,
                DevicePluginSetting.HelpText,
                isEnabled,
                DevicePluginSetting.IsProtected,
                DevicePluginSetting.CanInvoke,
                DevicePluginSetting.IncludeInConfigurationFile,
                DevicePluginSetting.Value);
        }

        public virtual void SetValue(IBaseSettingValue value)
        {
            DevicePluginSetting = new Setting(DevicePluginSetting.Id,
                DevicePluginSetting.Name,
                DevicePluginSetting.HelpText,
                DevicePluginSetting.Enabled,
                DevicePluginSetting.IsProtected,
                DevicePluginSetting.CanInvoke,
                DevicePluginSetting.IncludeInConfigurationFile,
                value);
        }

        public virtual void ResetToDefaultValue()
        {
        }

        /// <summary>
        /// Write and Invoke do nothing by default: read-only settings inherit them as they are,
        /// writable settings override Write, and action settings override Invoke.
        /// </summary>
        public virtual void Write()
        {
        }

        public virtual void Invoke()
        {
        }

        protected void OnSettingValueChanged(object sender, IBaseSettingValue newValue)
        {
            SettingValueChanged?.Invoke(sender, newValue);
        }
    }
}
