using System.Collections.Generic;
using Shell.Foundation;

namespace Shell.Domain.Model.DevicePluginMergeService
{
    public interface IDevicePluginMergeService
    {
        IList<IDevicePluginAdapter> DevicePlugins { get; }
        /// <summary>
        /// Indicates that a virgin (new, never connected before) device plugin has been added.
        /// </summary>
        event DevicePluginHandler VirginDevicePluginAdded;
        /// <summary>
        /// Indicates that a device plugin has been added.
        /// </summary>
        event DevicePluginHandler DevicePluginAdded;
        /// <summary>
        /// Indicates that a device plugin has been removed.
        /// </summary>
        event DevicePluginHandler DevicePluginRemoved;
        /// <summary>
        /// Indicates that a device plugin has been updated.
        /// </summary>
        event DevicePluginHandler DevicePluginUpdated;
        void Initialize();
    }
}
