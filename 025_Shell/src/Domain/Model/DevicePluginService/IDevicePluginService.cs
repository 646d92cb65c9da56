/*
 * Tracks device plugins in three groups, USB, offline and wireless, each exposed as a sequence
 * with its own added and removed events. Its delegate takes a bare IDevicePlugin, unlike the
 * adapter-based delegate of the same name in DevicePluginMergeService.
 * SoftphoneIntegrationAddedOrUpdated takes no data.
 */
using System.Collections.Generic;
using DevicePluginInterface;
using Shell.Foundation;

namespace Shell.Domain.Model.DevicePluginService
{
    public delegate void DevicePluginHandler(IDevicePlugin devicePlugin);
    public interface IDevicePluginService
    {
        IEnumerable<IDevicePlugin> UsbDevicePlugins { get; }
        IEnumerable<IDevicePlugin> OfflineDevicePlugins { get; }
        IEnumerable<IDevicePlugin> WirelessDevicePlugins { get; }

        event DevicePluginHandler UsbDevicePluginAdded;
        event DevicePluginHandler UsbDevicePluginRemoved;
        event DevicePluginHandler OfflineDevicePluginAdded;
        event DevicePluginHandler OfflineDevicePluginRemoved;
        event DevicePluginHandler WirelessDevicePluginAdded;
        event DevicePluginHandler WirelessDevicePluginRemoved;
        void Initialize();
        void SoftphoneIntegrationAddedOrUpdated();
    }       
}
