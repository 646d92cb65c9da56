/*
 * Shared base for plugin settings. It wraps a Setting record that describes the setting and
 * exposes flags that the settings owner reads to decide how to write, reset, invoke and protect
 * the setting. It raises SettingValueChanged through OnSettingValueChanged. Subclasses must assign
 * DevicePluginSetting before Id is read and must implement Read. They may override Write,
 * ResetToDefaultValue and Invoke, which do nothing here.
 */
using System;
using DevicePluginInterface.Settings;

namespace LINK360.Settings.PluginSettingFramework
{
    public abstract class PluginSetting : IPluginSetting
    {
        #region Public properties

        /// <summary>
        /// Id is taken from the wrapped Setting, so reading it before DevicePluginSetting is set
        /// throws a NullReferenceException.
        /// </summary>
        public Guid Id
        {
            get { return DevicePluginSetting.Id; }
        }
        public Setting DevicePluginSetting { get; protected set; }

        public int ParameterId { get; protected set;}
        public bool CanInvoke { get; protected set; }
        public bool IsReadOnly { get; protected set;}

        public bool HasUnwrittenValue { get; protected set; }
        public bool SupportsResetSetting { get; protected set; }
        public bool RequiresConfigMode { get; protected set; }

        public event SettingValueHandler SettingValueChanged;
        #endregion
        

        #region Public methods
        public virtual void SetProtected(bool isProtected)
        {
            if (IsReadOnly) return;
            // The Setting is rebuilt with only the protected flag changed and every other field
            // copied from the current one; read-only settings keep their state.
            var builder = new Setting(DevicePluginSetting.Id, DevicePluginSetting.Name, DevicePluginSetting.HelpText, DevicePluginSetting.Enabled, isProtected, DevicePluginSetting.CanInvoke, DevicePluginSetting.IncludeInConfigurationFile, DevicePluginSetting.Value);
            DevicePluginSetting = builder;
        }

        public virtual void SetEnabled(bool isEnabled)
        {
            if (IsReadOnly) return;
            var builder = new Setting(DevicePluginSetting.Id, DevicePluginSetting.Name, DevicePluginSetting.HelpText, isEnabled, DevicePluginSetting.IsProtected, DevicePluginSetting.CanInvoke, DevicePluginSetting.IncludeInConfigurationFile, DevicePluginSetting.Value);
            DevicePluginSetting = builder;
        }

        public virtual void SetValue(IBaseSettingValue value)
        {
            // Unlike SetProtected and SetEnabled, this method makes no read-only check.
            var builder = new Setting(DevicePluginSetting.Id, DevicePluginSetting.Name, DevicePluginSetting.HelpText, DevicePluginSetting.Enabled, DevicePluginSetting.IsProtected, DevicePluginSetting.CanInvoke, DevicePluginSetting.IncludeInConfigurationFile, value);
            DevicePluginSetting = builder;
        }

        public virtual void ResetToDefaultValue()
        {

        }

        public virtual void Write()
        {

        }

        public abstract IBaseSettingValue Read();

        public virtual void Invoke()
        {

        }
        #endregion


        #region Protected methods
        protected void OnSettingValueChanged(object sender, IBaseSettingValue newValue) 
        {
            SettingValueChanged?.Invoke(sender, newValue);
        }
        #endregion
    }
}
