/*
 * Whether the headset on USB is a Lync-optimized variant, from its product id alone.
 */
using PluginSettingFramework;
using UsbHidDeviceInterface;

namespace EVOLVE65.Settings.HidSettings.LyncCompliant
{
    public interface ILyncCompliantSetting : IPluginSetting
    {
    }

    internal class LyncCompliantSetting : LyncCompliantSettingBase, ILyncCompliantSetting
    {
        /// <summary>
        /// No file names the Lync-optimized product ids of this family. They are taken by the pattern
        /// of the EVOLVE 30 II family, whose Lync variants are the first product id of each pair
        /// (0x0312 of 0x0312/0x0313, 0x0314 of 0x0314/0x0315).
        /// </summary>
        internal static readonly int[] LyncProductIds = { 0x030B, 0x030D, 0x0310 };

        public LyncCompliantSetting(IUsbHidDevice usbHidDevice) : base(usbHidDevice, LyncProductIds)
        {
        }
    }
}
