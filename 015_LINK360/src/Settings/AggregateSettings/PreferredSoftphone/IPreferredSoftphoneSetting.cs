using System;
using System.Collections.Generic;
using DevicePluginInterface;
using LINK360.Settings.PluginSettingFramework;

namespace LINK360.Settings.AggregateSettings.PreferredSoftphone
{
    /// <summary>The preferred softphone kept by the dongle itself; the operations are those of the value pack 1 setting.</summary>
    public interface IPreferredSoftphoneSetting : IPreferredSoftphoneSettingValuePack1
    {
    }

    public interface IPreferredSoftphoneSettingValuePack1 : IPluginSetting
    {
        void SetAvailableSoftphones(List<SoftphoneInfo> softphones);

        Guid ConvertNameToGuid(string name);
    }
}
