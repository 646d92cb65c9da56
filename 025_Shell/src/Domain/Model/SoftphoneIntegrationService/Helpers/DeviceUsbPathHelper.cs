namespace Shell.Domain.Model.SoftphoneIntegrationService.Helpers
{
    using System.Collections.Generic;
    using System.Linq;
    using UsbDeviceInfo;
    using UsbHidDeviceInterface;

    public static class DeviceUsbPathHelper
    {
        /// <summary>
        /// The device paths of the telephony collections of a device (usage page 0x000B), which the
        /// softphone integrations use; null for a device that is no telephony device.
        /// </summary>
        public static List<string> TelephonyDeviceUsbPaths(UsbHidDeviceInfo deviceInfo)
        {
            var paths = deviceInfo.TopLevelCollections
                .Where(c => c.MainUsagePage == (int)HidUsagePage.Telephony)
                .Select(c => c.DevicePath)
                .ToList();
            return paths.Count > 0 ? paths : null;
        }
    }
}
