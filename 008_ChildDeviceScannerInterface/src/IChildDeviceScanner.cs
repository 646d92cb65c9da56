/*
 * Declares a disposable scanner contract with a Start method, connect and disconnect events that
 * pass a ChildDeviceInfo, and a read-only list of connected child devices.
 */
using System;
using System.Collections.ObjectModel;

namespace ChildDeviceScannerInterface
{
    public delegate void ChildDeviceEventHandler(ChildDeviceInfo deviceInfo);

    public interface IChildDeviceScanner : IDisposable
    {
        event ChildDeviceEventHandler ChildDeviceConnected;
        event ChildDeviceEventHandler ChildDeviceDisconnected;
        ReadOnlyCollection<ChildDeviceInfo> ConnectedChildDevices { get; }
        void Start();
    }
}
