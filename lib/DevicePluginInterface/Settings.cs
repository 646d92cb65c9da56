/*
 * These types describe a plug-in's settings as the Shell shows them. A Setting couples an id,
 * name, help text and four flags with a value object whose class tells the kind of control: bool,
 * list, text, static text, button or file picker. SettingsGroup gathers settings under one group
 * id. Every class here except FilePickerSettingValue sets its properties only in its constructor.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace DevicePluginInterface.Settings
{
    /// <summary>The value of a setting; its class tells the kind of setting.</summary>
    public interface IBaseSettingValue
    {
    }

    public class Setting
    {
        /// <summary>
        /// By position the flags are Enabled, IsProtected, CanInvoke and IncludeInConfigurationFile;
        /// some plug-ins pass them by these parameter names.
        /// </summary>
        public Setting(Guid id, string name, string helpText, bool readOnly, bool optional, bool advanced, bool showResetButton, IBaseSettingValue value)
        {
            Id = id;
            Name = name;
            HelpText = helpText;
            // For example, ClearPairingListSetting passes true, false, false, false, so Enabled is
            // true and IsProtected, CanInvoke and IncludeInConfigurationFile are false.
            Enabled = readOnly;
            IsProtected = optional;
            CanInvoke = advanced;
            IncludeInConfigurationFile = showResetButton;
            Value = value;
        }

        public Guid Id { get; private set; }
        public string Name { get; private set; }
        public string HelpText { get; private set; }
        public bool Enabled { get; private set; }
        public bool IsProtected { get; private set; }
        public bool CanInvoke { get; private set; }
        public bool IncludeInConfigurationFile { get; private set; }
        /// <summary>
        /// The value object is kept by reference, so ClearPairingListSetting.Read, which returns
        /// DevicePluginSetting.Value, hands out this very object.
        /// </summary>
        public IBaseSettingValue Value { get; private set; }
    }

    public class SettingsGroup
    {
        /// <summary>Group ids shared by the plug-ins, so that the merged device shows one group of each kind.</summary>
        public static readonly Guid SharedGroupId0 = new Guid("6D1A52C4-0B3E-4F0A-9E51-2C1B7A0E4F10");
        public static readonly Guid SharedGroupId1 = new Guid("6D1A52C4-0B3E-4F0A-9E51-2C1B7A0E4F11");
        public static readonly Guid SharedGroupId2 = new Guid("6D1A52C4-0B3E-4F0A-9E51-2C1B7A0E4F12");
        /// <summary>
        /// SettingsSpeak510 uses ids 0, 1, 5 and 2 for its Speakerphone, Softphone, Bluetooth and
        /// Product Information groups; SettingsStealth uses 0 and 2.
        /// </summary>
        public static readonly Guid SharedGroupId5 = new Guid("6D1A52C4-0B3E-4F0A-9E51-2C1B7A0E4F15");

        /// <summary>The settings are copied: callers refill their own lists on every read.</summary>
        public SettingsGroup(Guid id, string name, string helpText, bool defaultExpanded, List<Setting> settings)
        {
            Id = id;
            Name = name;
            HelpText = helpText;
            DefaultExpanded = defaultExpanded;
            // Because of the copy, later changes to the caller's list do not reach the group; a
            // null list throws ArgumentNullException from the List constructor.
            Settings = new List<Setting>(settings).AsReadOnly();
        }

        public Guid Id { get; private set; }
        public string Name { get; private set; }
        public string HelpText { get; private set; }
        public bool DefaultExpanded { get; private set; }
        public ReadOnlyCollection<Setting> Settings { get; private set; }
    }

    public class BoolSettingValue : IBaseSettingValue
    {
        public BoolSettingValue(bool value)
        {
            Value = value;
        }

        public bool Value { get; private set; }
    }

    public class ListSettingValue : IBaseSettingValue
    {
        public ListSettingValue(IEnumerable<string> values, string value)
        {
            // Values is copied from the sequence, and Value is not checked against it, so a value
            // outside the list is kept as given.
            Values = new List<string>(values);
            Value = value;
        }

        public List<string> Values { get; private set; }
        public string Value { get; private set; }
    }

    public class TextSettingValue : IBaseSettingValue
    {
        /// <summary>
        /// The length limits and the pattern are only stored here; nothing in this class checks
        /// Value against them.
        /// </summary>
        public TextSettingValue(string value, int minLength, int maxLength, string regexPattern, string regexPatternErrorMessage)
        {
            Value = value;
            MinLength = minLength;
            MaxLength = maxLength;
            RegexPattern = regexPattern;
            RegexPatternErrorMessage = regexPatternErrorMessage;
        }

        public string Value { get; private set; }
        public int MinLength { get; private set; }
        public int MaxLength { get; private set; }
        public string RegexPattern { get; private set; }
        public string RegexPatternErrorMessage { get; private set; }
    }

    public class StaticTextSettingValue : IBaseSettingValue
    {
        public StaticTextSettingValue(string text)
        {
            Text = text;
        }

        public string Text { get; private set; }
    }

    /// <summary>
    /// Carries only its caption; the device is reached through the setting's Invoke, as in
    /// ClearPairingListSetting.
    /// </summary>
    public class ButtonSettingValue : IBaseSettingValue
    {
        public ButtonSettingValue(string buttonText)
        {
            ButtonText = buttonText;
        }

        public string ButtonText { get; private set; }
    }
}

namespace DeviceSettingTypes.FilePickerSettingValue
{
    using DevicePluginInterface.Settings;

    /// <summary>A setting whose value is a file the user picks.</summary>
    public class FilePickerSettingValue : IBaseSettingValue
    {
        /// <summary>
        /// No constructor sets these and every property has a public setter, so each starts at its
        /// default (null, 0 or false) until it is assigned.
        /// </summary>
        public string FileName { get; set; }
        public string DefaultFileName { get; set; }
        public string DefaultExt { get; set; }
        public string Filter { get; set; }
        public int FilterIndex { get; set; }
        public bool CheckFileExists { get; set; }
        public string InitialDirectory { get; set; }
        public string DialogTitle { get; set; }
        public string ButtonText { get; set; }
    }
}
