/*
 * Intelligent volume control: the volume follows the noise around the user (parameter MOTION_SENSOR_ENVIRONMENTAL_MODE).
 */
using System;
using GnProtocol;
using GnProtocolCommands;
using PluginSettingFramework;

namespace Motion_Part.Settings.GnpSettings.IntelligentVolumeControl
{
    public interface IIntelligentVolumeControlSetting : IPluginSetting
    {
    }

    /// <summary>
    /// Same shape as CallAssistSetting and PowerNapSetting: a GnpBoolSetting whose device reads and
    /// writes go through one GnpConfig command pair.
    /// </summary>
    internal class IntelligentVolumeControlSetting : GnpBoolSetting, IIntelligentVolumeControlSetting
    {
        public IntelligentVolumeControlSetting(IGnProtocol gnProtocol, byte gnpDestinationAddress)
            : base(gnProtocol, gnpDestinationAddress, 4012, new Guid("3FDAFB38-8446-4DA0-B323-583C4EC1F453"), "Intelligent volume control",
                "When enabled, the headset adjusts the volume to the noise around you.")
        {
        }

        /// <summary>
        /// The headset's byte becomes a bool by a test against zero, so any nonzero value, not only
        /// 1, shows the setting as on.
        /// </summary>
        protected override bool ReadFromDevice() => GnpConfigIntelligentVolumeControl.Read(GnProtocol, GnpDestinationAddress) > 0;

        /// <summary>
        /// The bool goes back as byte 1 or 0.
        /// </summary>
        protected override void WriteToDevice(bool value) => GnpConfigIntelligentVolumeControl.Write(GnProtocol, GnpDestinationAddress, value ? (byte)1 : (byte)0);
    }
}
