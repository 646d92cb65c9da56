/*
 * Manages headset devices as USB device paths are added and removed, and exposes the current
 * device along with the call manager that receives its events.
 */
using System;
using System.Collections.Generic;

namespace BroadSoftIntegration_Part
{
    public interface IHeadsetProvider : IDisposable
    {
        ICallManager CallManager { get; }
        FenlarioTelephonyApi.ITelephonyDevice CurrentDevice { get; }
        bool IsInFocus { get; set; }

        /// <summary>
        /// Receives a list of paths, so several devices can be reported in one call.
        /// </summary>
        void DeviceAdded ( List<string> usbDevicePaths );
        void DeviceRemoved ( List<string> usbDevicePaths );
        void Dispose ( bool disposing );
        void Start ();
        void Stop ();
    }
}
