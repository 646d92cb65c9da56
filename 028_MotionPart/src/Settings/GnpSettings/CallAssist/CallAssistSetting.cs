/*
 * Call assist: the motion sensor answers a call when the headset is put on (parameter ANSWER_CALL_BY_MOTION_SENSOR).
 */
using System;
using GnProtocol;
using GnProtocolCommands;
using PluginSettingFramework;

namespace Motion_Part.Settings.GnpSettings.CallAssist
{
    public interface ICallAssistSetting : IPluginSetting
    {
    }

    internal class CallAssistSetting : GnpBoolSetting, ICallAssistSetting
    {
        /// <summary>
        /// Gives the base 4010, a fixed Guid and the label and help text shown to the user;
        /// PowerNap and IntelligentVolumeControl use 4011 and 4012 in this place.
        /// </summary>
        public CallAssistSetting(IGnProtocol gnProtocol, byte gnpDestinationAddress)
            : base(gnProtocol, gnpDestinationAddress, 4010, new Guid("5EB16348-BC7B-4C3E-8B54-448B876CC262"), "Call assist",
                "When enabled, an incoming call is answered when you put the headset on.")
        {
        }

        /// <summary>
        /// Any nonzero byte counts as on: 0 reads false, while 1 or 2 both read true.
        /// </summary>
        protected override bool ReadFromDevice() => GnpConfigCallAssist.Read(GnProtocol, GnpDestinationAddress) > 0;

        /// <summary>
        /// Sends only 1 for on or 0 for off.
        /// </summary>
        protected override void WriteToDevice(bool value) => GnpConfigCallAssist.Write(GnProtocol, GnpDestinationAddress, value ? (byte)1 : (byte)0);
    }
}
