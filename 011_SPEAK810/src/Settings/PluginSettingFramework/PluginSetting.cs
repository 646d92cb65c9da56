/*
 * Base class for the speakerphone's plugin settings. It holds the Setting descriptor that the
 * management tool sees, along with flags that describe how the setting may be used; subclasses
 * fill all of these in their constructors. Subclasses implement Read to fetch the device value and
 * override Write or Invoke to push changes. Every change to the descriptor goes through
 * SetProtected, SetEnabled or SetValue, each of which replaces the whole Setting object. After a
 * device read or write, subclasses raise SettingValueChanged through OnSettingValueChanged.
 */
using System;
using DevicePluginInterface.Settings;

namespace SPEAK810.Settings.PluginSettingFramework
{
    public abstract class PluginSetting : IPluginSetting
    {
        public event SettingValueHandler SettingValueChanged;

        /// <summary>
        /// Id is read from the current descriptor, so it stays the same across the descriptor
        /// replacements below. It is only usable once a constructor has assigned
        /// DevicePluginSetting.
        /// </summary>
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
            // Builds a new Setting that copies every other field, so only the protection flag
            // changes. SetEnabled and SetValue follow the same pattern for their one field.
            var setting = new Setting(DevicePluginSetting.Id,
                DevicePluginSetting.Name,
                DevicePluginSetting.HelpText,
                DevicePluginSetting.Enabled,
                isProtected,
                DevicePluginSetting.CanInvoke,
                DevicePluginSetting.IncludeInConfigurationFile,
                DevicePluginSetting.Value);

            DevicePluginSetting = setting;
        }

        public virtual void SetEnabled(bool isEnabled)
        {
            var setting = new Setting(DevicePluginSetting.Id,
                DevicePluginSetting.Name,
                DevicePluginSetting.HelpText,
                isEnabled,
                DevicePluginSetting.IsProtected,
                DevicePluginSetting.CanInvoke,
                DevicePluginSetting.IncludeInConfigurationFile,
                DevicePluginSetting.Value);

            DevicePluginSetting = setting;
        }

        public virtual void SetValue(IBaseSettingValue value)
        {
            var setting = new Setting(DevicePluginSetting.Id,
                DevicePluginSetting.Name,
                DevicePluginSetting.HelpText,
                DevicePluginSetting.Enabled,
                DevicePluginSetting.IsProtected,
                DevicePluginSetting.CanInvoke,
                DevicePluginSetting.IncludeInConfigurationFile,
                value);

            DevicePluginSetting = setting;
        }

        public virtual void ResetToDefaultValue()
        {

        }

        /// <summary>
        /// Write and Invoke do nothing by default. Read-only settings such as the firmware version
        /// inherit them as they are, writable settings override Write, and action settings override
        /// Invoke.
        /// </summary>
        public virtual void Write()
        {
            
        }

        public virtual void Invoke()
        {
            
        }

        /// <summary>
        /// With no subscribers, the null-conditional call does nothing instead of throwing.
        /// </summary>
        protected void OnSettingValueChanged(object sender, IBaseSettingValue newValue)
        {
            SettingValueChanged?.Invoke(sender, newValue);
        }
    }
}
