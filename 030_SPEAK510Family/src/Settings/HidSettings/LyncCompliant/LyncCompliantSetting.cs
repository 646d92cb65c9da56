/*
 * Whether the speakerphone on USB is the Lync-optimized variant, from its product id alone.
 */
using PluginSettingFramework;
using UsbHidDeviceInterface;

namespace SPEAK510Family.Settings.HidSettings.LyncCompliant
{
    public interface ILyncCompliantSetting : IPluginSetting
    {
    }

    internal class LyncCompliantSetting : LyncCompliantSettingBase, ILyncCompliantSetting
    {
        /// <summary>
        /// No file names the Lync-optimized product id of this family. It is taken by the pattern of
        /// the EVOLVE 30 II family, whose Lync variants are the first product id of each pair.
        /// </summary>
        internal static readonly int[] LyncProductIds = { 0x0420 };

        public LyncCompliantSetting(IUsbHidDevice usbHidDevice) : base(usbHidDevice, LyncProductIds)
        {
        }
    }
}
