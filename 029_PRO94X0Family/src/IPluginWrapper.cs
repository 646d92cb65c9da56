/*
 * What the settings classes may reach of their PluginDevice: the lock and the device it guards,
 * the softphone in focus, the communication link control and property change notification.
 */
using System;
using DeviceApi;

namespace PRO94X0Family
{
    interface IPluginWrapper
    {
        object deviceAccessLock { get; }
        IDevice device { get; }
        bool ShowCommunicationLinkControl { set; }
        Guid SoftphoneInFocus { get; set; }
        void NotifyPropertyChanged(string propertyName);
    }
}
