/*
 * Power nap: the headset saves power while the motion sensor finds it still (parameter MOTION_SENSOR_ECO_MODE).
 */
using System;
using GnProtocol;
using GnProtocolCommands;
using PluginSettingFramework;

namespace Motion_Part.Settings.GnpSettings.PowerNap
{
    public interface IPowerNapSetting : IPluginSetting
    {
    }

    internal class PowerNapSetting : GnpBoolSetting, IPowerNapSetting
    {
        /// <summary>
        /// Passes 4011, its own Guid, and the label and help text the user sees to GnpBoolSetting.
        /// </summary>
        public PowerNapSetting(IGnProtocol gnProtocol, byte gnpDestinationAddress)
            : base(gnProtocol, gnpDestinationAddress, 4011, new Guid("3423D0DA-947D-4BDB-BCA8-80432B2B9500"), "Power nap",
                "When enabled, the headset saves power while it lies still.")
        {
        }

        /// <summary>
        /// Reads through GnpConfigPowerNap; a reply of 0 means off and any other byte means on.
        /// </summary>
        protected override bool ReadFromDevice() => GnpConfigPowerNap.Read(GnProtocol, GnpDestinationAddress) > 0;

        /// <summary>
        /// Writes true as 1 and false as 0, the only two bytes this class ever sends.
        /// </summary>
        protected override void WriteToDevice(bool value) => GnpConfigPowerNap.Write(GnProtocol, GnpDestinationAddress, value ? (byte)1 : (byte)0);
    }
}
