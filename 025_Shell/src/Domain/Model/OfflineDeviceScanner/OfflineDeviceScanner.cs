using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Shell.Domain.Model.Configuration;
using Shell.Domain.Model.Configuration.DataTransferObjecs;
using Shell.Domain.Model.ErrorReportingService;

namespace Shell.Domain.Model.OfflineDeviceScanner
{
    /// <summary>
    /// Turns the devices in the cache into offline devices: those cached at Start, then one more
    /// for each device the cache gains and one less for each it loses.
    /// </summary>
    public class OfflineDeviceScanner : IOfflineDeviceScanner
    {
        private readonly IConfiguration configuration;
        private readonly IErrorReportingService errorReportingService;
        private readonly List<OfflineDeviceInfo> offlineDevices = new List<OfflineDeviceInfo>();

        public OfflineDeviceScanner(IConfiguration configuration, IErrorReportingService errorReportingService)
        {
            this.configuration = configuration;
            this.errorReportingService = errorReportingService;
        }

        public event OfflineDevicesChangedHandler DeviceAdded;
        public event OfflineDevicesChangedHandler DeviceRemoved;

        public ReadOnlyCollection<OfflineDeviceInfo> OfflineDevices
        {
            get
            {
                lock (offlineDevices)
                {
                    return offlineDevices.ToList().AsReadOnly();
                }
            }
        }

        public void Start()
        {
            lock (offlineDevices)
            {
                offlineDevices.AddRange(configuration.GetAllCachedDeviceDtos().Select(dto => new OfflineDeviceInfo(dto)));
                configuration.CachedDeviceAdded += OnCachedDeviceAdded;
                configuration.CachedDeviceDeleted += OnCachedDeviceDeleted;
            }
        }

        private void OnCachedDeviceAdded(CachedDeviceDto cachedDevice)
        {
            try
            {
                var deviceInfo = new OfflineDeviceInfo(cachedDevice);
                lock (offlineDevices)
                {
                    if (offlineDevices.Any(d => d.SerialNumber == deviceInfo.SerialNumber))
                    {
                        return;
                    }
                    offlineDevices.Add(deviceInfo);
                }
                DeviceAdded?.Invoke(deviceInfo);
            }
            catch (Exception ex)
            {
                errorReportingService.ReportError(ex, "Exception in OfflineDeviceScanner.OnCachedDeviceAdded", false);
            }
        }

        private void OnCachedDeviceDeleted(CachedDeviceDto cachedDevice)
        {
            try
            {
                OfflineDeviceInfo deviceInfo;
                lock (offlineDevices)
                {
                    deviceInfo = offlineDevices.FirstOrDefault(d => d.SerialNumber == cachedDevice.SerialNumber);
                    if (deviceInfo == null)
                    {
                        return;
                    }
                    offlineDevices.Remove(deviceInfo);
                }
                DeviceRemoved?.Invoke(deviceInfo);
            }
            catch (Exception ex)
            {
                errorReportingService.ReportError(ex, "Exception in OfflineDeviceScanner.OnCachedDeviceDeleted", false);
            }
        }
    }
}
