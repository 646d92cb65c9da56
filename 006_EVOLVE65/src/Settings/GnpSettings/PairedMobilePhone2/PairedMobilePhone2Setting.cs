/*
 * The name of the second mobile phone paired with the headset, read-only.
 */
using System;
using GnProtocol;
using GnProtocolCommands;
using PluginSettingFramework;

namespace EVOLVE65.Settings.GnpSettings.PairedMobilePhone2
{
    public interface IPairedMobilePhone2Setting : IPluginSetting
    {
    }

    internal class PairedMobilePhone2Setting : GnpStaticTextSetting, IPairedMobilePhone2Setting
    {
        /// <summary>
        /// Differs from PairedMobilePhoneSetting only in its Guid, its title and the index it
        /// reads; its description is word for word the same.
        /// </summary>
        public PairedMobilePhone2Setting(IGnProtocol gnProtocol, byte gnpDestinationAddress)
            : base(gnProtocol, gnpDestinationAddress, new Guid("9C90F8BE-2BB3-4D79-BA37-229F184C3EA0"), "Paired mobile phone 2", "The mobile phone the headset is paired with.", "None")
        {
        }

        /// <summary>
        /// Index 1 selects the second remote Bluetooth name the headset holds, where the first row
        /// reads index 0.
        /// </summary>
        protected override string ReadFromDevice() => GnpBtRemoteName.Read(GnProtocol, GnpDestinationAddress, 1);
    }
}
