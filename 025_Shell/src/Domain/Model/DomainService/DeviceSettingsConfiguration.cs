/*
 * Exports and imports device settings as flat XML: a settings root holding setting elements with
 * description, id and value attributes. Save writes the bool, list and text settings that are
 * flagged IncludeInConfigurationFile. Load reads such a file and matches each id against the
 * plugin's current settings by the Guid's string form. It then builds new values of the same kind
 * and applies them through SetSetting. Load throws when nothing was applied.
 */
namespace Shell.Domain.Model.DomainService
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Xml;
    using System.Xml.Linq;

    using DevicePluginInterface.Settings;

    using Microsoft.Practices.EnterpriseLibrary.Logging;

    using Shell.Domain.Model.DevicePluginMergeService;

    /// <summary>
    /// Reads and writes device settings for a device plug-in according to an XML configuration file
    /// </summary>
    internal class DeviceSettingsConfiguration
    {
        #region Constants

        /// <summary>
        /// Load and Save share these names, so a file written by Save can be read back by Load.
        /// </summary>
        private const string rootNodeName = "settings";

        private const string settingNodeName = "setting";

        private const string settingDescriptionAttribute = "description";

        private const string settingIdAttribute = "id";

        private const string settingValueAttribute = "value";

        #endregion

        #region Methods

        /// <summary>
        /// DTDs are ignored and no resolver is set, so no external resources are fetched while the
        /// file is parsed.
        /// </summary>
        internal static void Load(string fileName, IDevicePluginAdapter devicePlugin)
        {
            XDocument rootNode;
            var readerSettings = new XmlReaderSettings
                                     {
                                         DtdProcessing = DtdProcessing.Ignore,
                                         XmlResolver = null
                                     };
            using (var reader = XmlReader.Create(fileName, readerSettings))
            {
                rootNode = XDocument.Load(reader);
            }

            // All three attributes are required on every setting element. A missing one throws
            // when the query is enumerated in the loop below, before any setting is applied.
            var settings =
                rootNode.Descendants(settingNodeName)
                    .Select(
                        b =>
                        new
                            {
                                description = b.Attribute(settingDescriptionAttribute).Value,
                                id = b.Attribute(settingIdAttribute).Value,
                                value = b.Attribute(settingValueAttribute).Value
                            });

            // Keyed by Guid, so if the file repeats an id, the value that comes last in the file
            // wins. Only ids that exist in the plugin end up here.
            Dictionary<Guid, IBaseSettingValue> settingsToChange = new Dictionary<Guid, IBaseSettingValue>();
            foreach (var setting in settings)
            {
                foreach (
                    var settingsGroup in devicePlugin.Settings.SettingsGroups)
                {
                    foreach (var settingInPlugin in settingsGroup.Settings)
                    {
                        // Guid.ToString() gives the lowercase hyphenated form that Save writes,
                        // and the comparison is exact. An id written in upper case or with braces
                        // matches nothing.
                        if (settingInPlugin.Id.ToString() == setting.id)
                        {
                            var boolValue =
                                settingInPlugin.Value
                                as BoolSettingValue;
                            if (boolValue != null)
                            {
                                // bool.Parse accepts "true" or "false" in any case, which covers
                                // what Save writes. Any other text throws FormatException.
                                settingsToChange[settingInPlugin.Id] = new BoolSettingValue(
                                    bool.Parse(setting.value));
                            }

                            var listValue =
                                settingInPlugin.Value
                                as ListSettingValue;
                            if (listValue != null)
                            {
                                // The new list value keeps the plugin's current choices and takes
                                // the file's text as the selection. That selection is not checked
                                // against the choices here.
                                settingsToChange[settingInPlugin.Id] = new ListSettingValue(
                                    new List<string>(listValue.Values),
                                    setting.value);
                            }

                            var textValue =
                                settingInPlugin.Value
                                as TextSettingValue;
                            if (textValue != null)
                            {
                                // Only the text changes; the length limits and pattern come from
                                // the plugin's current setting. Settings of other value types are
                                // ignored.
                                settingsToChange[settingInPlugin.Id] = new TextSettingValue(
                                    setting.value,
                                    textValue.MinLength,
                                    textValue.MaxLength,
                                    textValue.RegexPattern,
                                    textValue.RegexPatternErrorMessage);
                            }
                        }
                    }
                }
            }

            int numberOfSettings = 0;

            Logger.Write("DeviceSettingsConfiguration.Load starting setting settings values");
            foreach (var settingToChange in settingsToChange)
            {
                Logger.Write(string.Format("SetSettings for id {0}", settingToChange.Key));
                // Settings are applied one at a time in dictionary order, and there is no rollback
                // if a later call throws.
                devicePlugin.SetSetting(settingToChange.Key, settingToChange.Value);
                ++numberOfSettings;
            }

            Logger.Write("DeviceSettingsConfiguration.Load done");

            // The throw comes after applying. For example, a file whose ids match no bool, list or
            // text setting applies nothing and raises this exception.
            if (numberOfSettings == 0)
            {
                throw new Exception("No settings found in file");
            }
        }

        /// <summary>
        /// Settings not flagged IncludeInConfigurationFile, and values that are not bool, list or
        /// text, are not written. The target file is overwritten.
        /// </summary>
        internal static void Save(string fileName, IDevicePluginAdapter devicePlugin)
        {
            var rootNode = new XElement(rootNodeName);

            foreach (var group in devicePlugin.Settings.SettingsGroups)
            {
                foreach (
                    var deviceSetting in
                        group.Settings.Where(deviceSetting => deviceSetting.IncludeInConfigurationFile))
                {
                    var boolValue = deviceSetting.Value as BoolSettingValue;
                    if (boolValue != null)
                    {
                        rootNode.Add(
                            new XElement(
                                settingNodeName,
                                new XAttribute(settingDescriptionAttribute, deviceSetting.Name),
                                new XAttribute(settingIdAttribute, deviceSetting.Id.ToString()),
                                new XAttribute(settingValueAttribute, boolValue.Value)));
                    }

                    var listValue =
                        deviceSetting.Value as ListSettingValue;
                    if (listValue != null)
                    {
                        rootNode.Add(
                            new XElement(
                                settingNodeName,
                                new XAttribute(settingDescriptionAttribute, deviceSetting.Name),
                                new XAttribute(settingIdAttribute, deviceSetting.Id.ToString()),
                                new XAttribute(settingValueAttribute, listValue.Value)));
                    }

                    var textValue =
                        deviceSetting.Value as TextSettingValue;
                    if (textValue != null)
                    {
                        rootNode.Add(
                            new XElement(
                                settingNodeName,
                                new XAttribute(settingDescriptionAttribute, deviceSetting.Name),
                                new XAttribute(settingIdAttribute, deviceSetting.Id.ToString()),
                                new XAttribute(settingValueAttribute, textValue.Value)));
                    }
                }
            }

            // The document has the single settings root, matching what Load expects.
            var xmlDoc = new XDocument(rootNode);

            xmlDoc.Save(fileName);
        }

        #endregion
    }
}
