/*
 * Passes a chosen subset of a PluginDevice through IPluginWrapper, forwarding every get, set and
 * call to the one instance given at construction. ShowCommunicationLinkControl is write-only.
 * deviceAccessLock hands out the device's own lock object, so callers synchronise on the same
 * monitor as the device.
 */
using System;
using DeviceApi;
using PRO94X0Family;

namespace PRO94X0Family
{
    class PluginWrapper : IPluginWrapper
    {
        private readonly PluginDevice pluginDevice;

        public PluginWrapper(PluginDevice pluginDevice)
        {
            this.pluginDevice = pluginDevice;
        }

        public object deviceAccessLock
        {
            get { return pluginDevice.deviceAccessLock; }
        }

        public IDevice device
        {
            get { return pluginDevice.device; }
        }

        public bool ShowCommunicationLinkControl
        {
            set { pluginDevice.ShowCommunicationLinkControl = value; }
        }

        public Guid SoftphoneInFocus
        { 
            get { return pluginDevice.SoftphoneInFocus; } 
            set { pluginDevice.SoftphoneInFocus = value; } 
        }


        public void NotifyPropertyChanged(string propertyName)
        {
            pluginDevice.NotifyPropertyChanged(propertyName);
        }
    }
}
