using System;
using System.Collections.Generic;
using DevicePluginInterface;
using LINK360.Settings.PluginSettingFramework;

namespace LINK360.Settings.AggregateSettings.PreferredSoftphone
{
    public interface IPreferredSoftphoneSetting : IPluginSetting
    {
        void SetAvailableSoftphones(List<SoftphoneInfo> softphones);

        Guid ConvertNameToGuid(string name);
    }

    public interface IPreferredSoftphoneSettingValuePack1 : IPluginSetting
    {
        void SetAvailableSoftphones(List<SoftphoneInfo> softphones);

        Guid ConvertNameToGuid(string name);
    }
}
