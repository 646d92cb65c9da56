using System;
using DevicePluginInterface;

namespace DeviceFamilyFactoryPartInterface
{
    /// <summary>
    /// The MEF contract of a device-family plug-in: it says which devices it takes and builds
    /// the plug-in for one.
    /// </summary>
    public interface IDeviceFamilyFactoryPart
    {
        Guid Id { get; }
        Version Version { get; }
        bool CanCreateInstance(DeviceIdentifier deviceId);
        IDevicePlugin CreateInstance(DeviceIdentifier deviceId);
    }
}
