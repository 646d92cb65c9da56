/*
 * Adds two operations to a plug-in setting: loading the offered softphones, and mapping a shown
 * softphone name to its Guid.
 */
using System;
using System.Collections.Generic;
using DevicePluginInterface;
using SPEAK810.Settings.PluginSettingFramework;

namespace SPEAK810.Settings.AggregateSettings.PreferredSoftphone
{
    public interface IPreferredSoftphoneSetting : IPluginSetting
    {
        void SetAvailableSoftphones(List<SoftphoneInfo> softphones);

        Guid ConvertNameToGuid(string name);
    }
}
