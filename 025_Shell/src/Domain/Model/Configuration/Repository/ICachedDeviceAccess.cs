/*
 * Extends the generic repository for cached devices with lookup and delete by serial number. Its
 * events pass the affected device when the store adds, deletes or updates one.
 */
using Shell.Technical_Services.DataAccess;

namespace Shell.Domain.Model.Configuration.Repository
{
    public delegate void DeviceRepositoryChangedHandler(CachedDevice device);
    public interface ICachedDeviceAccess : IRepository<CachedDevice>
    {
        CachedDevice GetCachedDevice(string serialNumber);
        void DeleteCachedDevice(string serialNumber);
        event DeviceRepositoryChangedHandler DeviceAdded;
        event DeviceRepositoryChangedHandler DeviceDeleted;
        event DeviceRepositoryChangedHandler DeviceUpdated;
    }
}
