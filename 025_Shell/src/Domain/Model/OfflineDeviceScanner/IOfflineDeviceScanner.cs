/*
 * Declares a startable scanner that keeps a read-only list of offline devices and raises an event
 * carrying each device that is added or removed.
 */
using System.Collections.ObjectModel;

namespace Shell.Domain.Model.OfflineDeviceScanner
{
    public delegate void OfflineDevicesChangedHandler(OfflineDeviceInfo offlineDeviceInfo);
    public interface IOfflineDeviceScanner
    {
        event OfflineDevicesChangedHandler DeviceAdded;
        event OfflineDevicesChangedHandler DeviceRemoved;

        ReadOnlyCollection<OfflineDeviceInfo> OfflineDevices { get; }
        void Start();
    }
}
