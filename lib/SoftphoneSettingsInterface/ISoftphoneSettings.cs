/*
 * Declares how a softphone integration offers settings of its own: groups of settings, each with
 * an id, texts, flags and a value. It also takes a folder for its data, and has calls to change a
 * setting's value or invoke a setting by id.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using SoftphoneSettingsInterface.Settings;

namespace SoftphoneSettingsInterface
{
    /// <summary>A softphone integration part that has settings of its own.</summary>
    public interface ISoftphoneSettings
    {
        string DataFolderPath { set; }
        ReadOnlyCollection<SettingsGroup> Settings { get; }
        /// <summary>
        /// settingId is the Id of a Setting from Settings, and the value is one of the
        /// IBaseSettingValue types, such as BoolSettingValue.
        /// </summary>
        void ChangeSetting(Guid settingId, IBaseSettingValue newValue);
        void Invoke(Guid id);
    }
}

namespace SoftphoneSettingsInterface.Settings
{
    /// <summary>
    /// An empty marker, so a consumer must cast to the concrete type, such as BoolSettingValue, to
    /// read the value.
    /// </summary>
    public interface IBaseSettingValue
    {
    }

    public class BoolSettingValue : IBaseSettingValue
    {
        public BoolSettingValue(bool value)
        {
            Value = value;
        }

        public bool Value { get; private set; }
    }

    public class Setting
    {
        /// <summary>
        /// The three flags come in the order enabled, isProtected, canInvoke, so positional
        /// arguments that are swapped still compile.
        /// </summary>
        public Setting(Guid id, string name, string helpText, bool enabled, bool isProtected, bool canInvoke, IBaseSettingValue value)
        {
            Id = id;
            Name = name;
            HelpText = helpText;
            Enabled = enabled;
            IsProtected = isProtected;
            CanInvoke = canInvoke;
            Value = value;
        }

        public Guid Id { get; private set; }
        public string Name { get; private set; }
        public string HelpText { get; private set; }
        public bool Enabled { get; private set; }
        public bool IsProtected { get; private set; }
        public bool CanInvoke { get; private set; }
        public IBaseSettingValue Value { get; private set; }
    }

    public class SettingsGroup
    {
        public SettingsGroup(Guid id, string name, string helpText, bool defaultExpanded, List<Setting> settings)
        {
            Id = id;
            Name = name;
            HelpText = helpText;
            DefaultExpanded = defaultExpanded;
            // The list is copied before it is wrapped, so later changes to the caller's list do
            // not show here; a null list throws ArgumentNullException.
            Settings = new List<Setting>(settings).AsReadOnly();
        }

        public Guid Id { get; private set; }
        public string Name { get; private set; }
        public string HelpText { get; private set; }
        public bool DefaultExpanded { get; private set; }
        public ReadOnlyCollection<Setting> Settings { get; private set; }
    }
}
