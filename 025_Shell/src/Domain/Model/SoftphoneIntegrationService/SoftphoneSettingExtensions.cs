/*
 * Converts softphone plugin settings into domain setting groups and reads values back out of
 * domain settings. Group and setting order is kept, and only boolean settings are handled on
 * either side.
 */
namespace Shell.Domain.Model.SoftphoneIntegrationService {
    using System;
    using System.Collections.Generic;
    using Shell.Domain.Types.SoftphoneSettings;
    using SoftphoneSettingsInterface;
    using SoftphoneSettingsInterface.Settings;

    public static class SoftphoneSettingExtensions {
        /// <summary>
        /// Wraps the bool of a BoolSoftphoneSetting in a new BoolSettingValue; every other setting
        /// type is rejected.
        /// </summary>
        public static IBaseSettingValue GetValue(this ISoftphoneSetting softphoneSetting) {
            if (softphoneSetting is BoolSoftphoneSetting) {
                return new BoolSettingValue(((BoolSoftphoneSetting)softphoneSetting).Value);
            }

            // The message embeds the setting's ToString output, so it helps identify which type
            // was rejected.
            throw new ArgumentException(string.Format("Unknown softpnone setting value {0}", softphoneSetting));
        }

        /// <summary>
        /// Builds one domain group per plugin group with the same Name; an empty Settings list
        /// gives an empty array.
        /// </summary>
        public static SoftphoneSettingsGroup[] ToSoftphoneSettingGroups(this ISoftphoneSettings softphonePluginSetting) {
            List<SoftphoneSettingsGroup> settingGroups = new List<SoftphoneSettingsGroup>();
            
            foreach (SettingsGroup settingGroup in softphonePluginSetting.Settings) {
                SoftphoneSettingsGroup group = new SoftphoneSettingsGroup { Name = settingGroup.Name };
                List<ISoftphoneSetting> settingList = new List<ISoftphoneSetting>();

                // Any non-boolean setting throws from CreateSoftphoneSetting, which aborts the
                // whole conversion with no partial result.
                foreach (Setting setting in settingGroup.Settings) {
                        settingList.Add(CreateSoftphoneSetting(setting));
                }

                group.Settings = settingList.ToArray();
                settingGroups.Add(group);
            }

            return settingGroups.ToArray();
        }

        /// <summary>
        /// Copies Id, Name, HelpText and the unwrapped bool into a new BoolSoftphoneSetting.
        /// </summary>
        private static ISoftphoneSetting CreateSoftphoneSetting(Setting setting) {
            if (setting.Value is BoolSettingValue) {
                bool val = ((BoolSettingValue)setting.Value).Value;
                return new BoolSoftphoneSetting(setting.Id, setting.Name, setting.HelpText, val);
            } else {
                throw new ArgumentException(string.Format("Unknown softphone setting {0}", setting));
            }
        }
    }
}
