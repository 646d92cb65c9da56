/*
 * Tells a device plugin which softphones are installed, and tells every softphone integration part
 * which softphone the device has in focus. Both steps read mefParts.SoftphoneIntegrationParts: the
 * first builds the list, and the second pushes the plugin's SoftphoneInFocus to every part.
 */
namespace Shell.Domain.Model.DevicePluginService.Helpers
{
    using System.Collections.Generic;
    using DevicePluginInterface;
    using Microsoft.Practices.EnterpriseLibrary.Logging;
    using Shell.Domain.Model.MEFParts;

    static class SoftphoneIntegrationHelper
    {
        /// <summary>
        /// Updates devicePlugin.AvailableSoftphones with all installed softphones 
        /// </summary>
        /// <param name="mefParts">Used to find registered factories</param>
        /// <param name="devicePlugin">Device plugin to update</param>
        public static void UpdatePreferredSoftphoneForDevice(IDevicePlugin devicePlugin, IMEFParts mefParts)
        {
            List<SoftphoneInfo> installedSoftphones = new List<SoftphoneInfo>();

            foreach (var softphoneIntegrationPart in mefParts.SoftphoneIntegrationParts)
            {
                // Parts that are installed but have a null or empty SoftphoneName are left out of
                // the list, yet they still receive the focus value below.
                if (softphoneIntegrationPart.IsSoftphoneInstalled && !string.IsNullOrEmpty(softphoneIntegrationPart.SoftphoneName))
                {
                    installedSoftphones.Add(new SoftphoneInfo
                    {
                        Id = softphoneIntegrationPart.Id,
                        Name = softphoneIntegrationPart.SoftphoneName,
                        IsLyncSoftphone = softphoneIntegrationPart.IsLyncSoftphone,
                        IsSdkSoftphone = softphoneIntegrationPart.IsSdkSoftphone,
                        GnpPreferredSoftphoneId = softphoneIntegrationPart.GnpPreferredSoftphoneId
                    });
                }
            }

            foreach (var softphone in installedSoftphones)
            {
                Logger.Write(string.Format("UpdatePreferredSoftphoneForDevice Installed softphone: {0} - {1}", softphone.Id, softphone.Name));
            }

            // The plugin gets a fresh list that replaces any earlier one; the list is empty when
            // nothing is installed.
            devicePlugin.AvailableSoftphones = installedSoftphones;

            var softphoneGuid = devicePlugin.SoftphoneInFocus;
            foreach (var softphoneIntegrationPart in mefParts.SoftphoneIntegrationParts)
            {
                softphoneIntegrationPart.SoftphoneInFocus = softphoneGuid;
            }
        }
    }
}
