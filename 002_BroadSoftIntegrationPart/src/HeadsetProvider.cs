/*
 * Opens one device for each USB path the host reports and makes the last one in the list current.
 * Wire and Unwire keep one rule: the current device is subscribed to the call manager's handlers
 * exactly while started is true, and the call manager's Headset is that device, or null when not
 * started. Every public change runs under one lock. Paths are matched without regard to letter
 * case.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FenlarioTelephonyApi;

namespace BroadSoftIntegration_Part
{
    /// <summary>
    /// Opens the telephony devices of the headsets the host hands over and gives the one attached
    /// last to the call manager: its buttons go to the call manager, and the softphone learns it as
    /// its call control device. While another softphone is in focus, the headset is left alone.
    /// </summary>
    public class HeadsetProvider : IHeadsetProvider
    {
        private readonly object sync = new object();
        private readonly List<ITelephonyDevice> devices = new List<ITelephonyDevice>();
        /// <summary>
        /// Starts true, so devices added before any focus change are wired at once.
        /// </summary>
        private bool started = true;

        public HeadsetProvider(ICallManager callManager)
        {
            CallManager = callManager;
        }

        public ICallManager CallManager { get; private set; }
        public ITelephonyDevice CurrentDevice { get; private set; }

        /// <summary>Whether the host has this softphone as the headsets' preferred one: only then are the headset's buttons and lights the call manager's.</summary>
        public bool IsInFocus
        {
            get { return started; }
            set
            {
                if (value)
                {
                    Start();
                }
                else
                {
                    Stop();
                }
            }
        }

        public void DeviceAdded(List<string> usbDevicePaths)
        {
            lock (sync)
            {
                // Paths already open are skipped, and a path that differs only in letter case
                // counts as the same device.
                foreach (var path in usbDevicePaths.Where(p => !devices.Any(d => Same(d, p))))
                {
                    var device = TelephonyDevice.Open(path);
                    // A device that fails to open is not added; it is tried again if the host
                    // reports the path again.
                    if (device != null)
                    {
                        devices.Add(device);
                    }
                }
                SelectDevice();
            }
        }

        public void DeviceRemoved(List<string> usbDevicePaths)
        {
            lock (sync)
            {
                var removed = devices.Where(d => usbDevicePaths.Any(p => Same(d, p))).ToList();
                // Taken out of the list before SelectDevice, so a removed current device is
                // unwired and replaced before it is disposed.
                devices.RemoveAll(removed.Contains);
                SelectDevice();
                removed.ForEach(d => d.Dispose());
            }
        }

        public void Start()
        {
            lock (sync)
            {
                // Wires only when started goes from false to true, because wiring twice would add
                // the handlers twice and each button would act twice.
                if (!started && CurrentDevice != null)
                {
                    Wire(CurrentDevice);
                }
                started = true;
                // Set on every Start, including when it was already started.
                CallManager.Headset = CurrentDevice;
            }
        }

        public void Stop()
        {
            lock (sync)
            {
                // Unwires only when started goes from true to false, matching Start.
                if (started && CurrentDevice != null)
                {
                    Unwire(CurrentDevice);
                }
                started = false;
                CallManager.Headset = null;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public void Dispose(bool disposing)
        {
            if (!disposing)
            {
                return;
            }
            lock (sync)
            {
                // Stop unwires the device and clears the call manager's headset before the devices
                // are disposed.
                Stop();
                devices.ForEach(d => d.Dispose());
                devices.Clear();
                CurrentDevice = null;
                CallManager.Headset = null;
            }
        }

        private void SelectDevice()
        {
            // The last device added wins: with A then B, removing B makes A current again.
            var next = devices.LastOrDefault();
            // The same device means nothing to do, so the softphone is not told again.
            if (next == CurrentDevice)
            {
                return;
            }
            if (CurrentDevice != null && started)
            {
                Unwire(CurrentDevice);
            }
            CurrentDevice = next;
            if (next != null && started)
            {
                Wire(next);
            }
            // While not in focus, the device stays current but the call manager gets no headset.
            CallManager.Headset = started ? next : null;
            if (CallManager.Softphone != null)
            {
                // The softphone is told even when not in focus, with a null path and name when no
                // device is left.
                CallManager.Softphone.CallControlDeviceChanged(next == null ? null : next.DevicePath, next == null ? null : next.Name);
            }
        }

        private void Wire(ITelephonyDevice device)
        {
            // Method groups compare equal, so Unwire removes these same handlers.
            device.HookSwitch += CallManager.FromHeadsetHookSwitch;
            device.Flash += CallManager.FromHeadsetFlash;
            device.Redial += CallManager.FromHeadsetRedial;
            device.MicrophoneMute += CallManager.FromHeadsetMicrophoneMute;
            device.LineBusy += CallManager.FromHeadsetLineBusyChanged;
            device.PhoneKey += CallManager.FromHeadsetPhoneKeyNumber;
        }

        private void Unwire(ITelephonyDevice device)
        {
            device.HookSwitch -= CallManager.FromHeadsetHookSwitch;
            device.Flash -= CallManager.FromHeadsetFlash;
            device.Redial -= CallManager.FromHeadsetRedial;
            device.MicrophoneMute -= CallManager.FromHeadsetMicrophoneMute;
            device.LineBusy -= CallManager.FromHeadsetLineBusyChanged;
            device.PhoneKey -= CallManager.FromHeadsetPhoneKeyNumber;
        }

        private static bool Same(ITelephonyDevice device, string path)
        {
            return string.Equals(device.DevicePath, path, StringComparison.OrdinalIgnoreCase);
        }
    }
}
