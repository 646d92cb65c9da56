namespace Shell.Domain.Model.CheckForUpdateService
{
    using DevicePluginInterface;

    using Shell.Domain.Model.Configuration;
    using Shell.Domain.Model.DevicePluginMergeService;
    using Shell.Domain.Types;

    /// <summary>
    /// Class for building Updateinfo
    /// </summary>
    public class UpdateInfoBuilder
    {
        /// <summary>
        /// Build productupdate info for a plugin device
        /// </summary>
        /// <param name="device">
        /// adapter device
        /// </param>
        /// <returns>
        /// product update info
        /// </returns>
        public static ProductUpdateInfo BuildDeviceProductUpdateInfo(IDevicePluginAdapter device)
        {            
            ProductUpdateInfo updateInfo = 
                new ProductUpdateInfo()
                    {
                        ProductName = device.ProductName, 
                        EnablerName = device.Enabler != null ? device.Enabler.ProductName : null, 
                        IsUpdateAvailable = device.IsUpdateAvailable || device.IsEnablerUpdateAvailable, 
                        CanUpdate = (device.IsUpdateAvailable && (device.IsUsbConnected || device.IsBluetoothConnected)) || (device.IsEnablerUpdateAvailable && device.Enabler != null), 
                        IsEnablerUpdate = device.IsEnablerUpdateAvailable
                    };
            return updateInfo;
        }

        /// <summary>
        /// Build application product info
        /// </summary>
        /// <param name="configuration">
        /// Instance of configuration interface
        /// </param>
        /// <returns>
        /// Product update info
        /// </returns>
        public static ProductUpdateInfo BuildApplicationProductInfo(IConfiguration configuration)
        {
            return new ProductUpdateInfo
                       {
                            CanUpdate = true, 
                            IsApplicationUpdate = true, 
                            IsUpdateAvailable = configuration.DirectUpdateInfo.IsUpdateAvailable, 
                            ProductName = configuration.ProductName, 
                            EnablerName = string.Empty
                       };
        }
    }
}
