/*
 * The name of the first mobile phone paired with the headset, read-only.
 */
using System;
using GnProtocol;
using GnProtocolCommands;
using PluginSettingFramework;

namespace EVOLVE65.Settings.GnpSettings.PairedMobilePhone
{
    public interface IPairedMobilePhoneSetting : IPluginSetting
    {
    }

    internal class PairedMobilePhoneSetting : GnpStaticTextSetting, IPairedMobilePhoneSetting
    {
        /// <summary>
        /// Passes the same description as PairedMobilePhone2Setting; only the Guid, the title and
        /// the index read below tell the two rows apart.
        /// </summary>
        public PairedMobilePhoneSetting(IGnProtocol gnProtocol, byte gnpDestinationAddress)
            : base(gnProtocol, gnpDestinationAddress, new Guid("E90E275A-30E3-401F-BBC3-8321AD6140E7"), "Paired mobile phone", "The mobile phone the headset is paired with.", "None")
        {
        }

        /// <summary>
        /// Asks the headset for the remote Bluetooth name at index 0, where the second row reads
        /// index 1.
        /// </summary>
        protected override string ReadFromDevice() => GnpBtRemoteName.Read(GnProtocol, GnpDestinationAddress, 0);
    }
}
