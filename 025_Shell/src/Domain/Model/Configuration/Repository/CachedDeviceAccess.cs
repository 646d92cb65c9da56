namespace Shell.Domain.Model.Configuration.Repository
{
    using System.Diagnostics.CodeAnalysis;
    using System.Linq;

    using Microsoft.Practices.EnterpriseLibrary.Logging;

    using Shell.Domain.Model.Configuration.DataTransferObjecs;
    using Shell.Technical_Services.DataAccess;

    /// <summary>
    /// Proxy for the Device parts of the device repository.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public class CachedDeviceAccess : ICachedDeviceAccess, IRepository<CachedDevice>
    {
        /// <summary>
        /// Instance of an EntityFrameworkRepository
        /// </summary>
        private EntityFrameworkRepository<CachedDevice, EntityFrameworkRepository> efRepository;

        /// <summary>
        /// A event representing when a device is added
        /// </summary>
        public event DeviceRepositoryChangedHandler DeviceAdded;

        /// <summary>
        /// A event representing when a device is deleted
        /// </summary>
        public event DeviceRepositoryChangedHandler DeviceDeleted;

        /// <summary>
        /// A event representing when a device is updated
        /// </summary>
        public event DeviceRepositoryChangedHandler DeviceUpdated;

        /// <summary>
        /// Initializes a new instance of the <see cref="CachedDeviceAccess"/> class.
        /// </summary>
        public CachedDeviceAccess()
        {
            this.efRepository = new EntityFrameworkRepository<CachedDevice, EntityFrameworkRepository>();
        }

        /// <summary>
        /// Method to return all cached devices
        /// </summary>
        /// <returns>Array of cached devices</returns>
        public CachedDevice[] GetAll()
        {
            Logger.Write("GetAll cached devices");

            return this.efRepository.GetAll().ToArray();
        }

        /// <summary>
        /// Method to add a cached device
        /// </summary>
        /// <param name="device">
        /// The device to be added
        /// </param>
        public void Add(CachedDevice device)
        {
            Logger.Write(string.Format("Add cached devices: {0}", device.SerialNumber));

            // Check if the device already exists
            CachedDevice[] cachedDevices = this.GetAll();
            if (cachedDevices.Any(cachedDevice => cachedDevice.SerialNumber == device.SerialNumber))
            {
                return; 
            }

            this.efRepository.Add(device);

            if (this.DeviceAdded != null)
            {
                this.DeviceAdded(device);
            }
        }

        /// <summary>
        /// Method to delete a cached device
        /// </summary>
        /// <param name="device">
        /// The device to be deleted
        /// </param>
        public void Delete(CachedDevice device)
        {
            this.DeleteCachedDevice(device.SerialNumber);
        }

        /// <summary>
        /// Method to update an existing cached device
        /// </summary>
        /// <param name="device">
        /// The device to be updated
        /// </param>
        public void Update(CachedDevice device)
        {
            Logger.Write(string.Format("Update cached devices: {0}", device.SerialNumber));

            // Check if the device doesn't exists
            CachedDevice[] cachedDevices = this.GetAll();
            if (!cachedDevices.Contains(device))
            {
                return;
            }

            this.efRepository.Update(device);

            if (this.DeviceUpdated != null)
            {
                this.DeviceUpdated(device);
            }
        }

        /// <summary>
        /// Method to search and read a cached device
        /// </summary>
        /// <param name="serialNumber">
        /// The serial number of the device to be searched
        /// </param>
        /// <returns>
        /// Cached device
        /// </returns>
        public CachedDevice GetCachedDevice(string serialNumber)
        {
            Logger.Write(string.Format("Get cached devices: {0}", serialNumber));

            return this.efRepository.GetAll().FirstOrDefault(d => d.SerialNumber == serialNumber);
        }

        /// <summary>
        /// Method to delete a cached device
        /// </summary>
        /// <param name="serialNumber">
        /// The serial number of the device to be deleted
        /// </param>
        public void DeleteCachedDevice(string serialNumber)
        {
            Logger.Write(string.Format("Delete cached devices: {0}", serialNumber));

            CachedDevice[] cachedDevices = this.GetAll();

            CachedDevice device =
                cachedDevices.FirstOrDefault(cachedDevice => cachedDevice.SerialNumber == serialNumber);

            if (device != null)
            {
                this.efRepository.Delete(device);

                if (this.DeviceDeleted != null)
                {
                    this.DeviceDeleted(device);
                }
            }
        }
    }
}
