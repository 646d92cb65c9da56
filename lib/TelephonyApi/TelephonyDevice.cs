/*
 * Wraps the telephony collection of a USB HID headset behind events and setters. The constructor
 * finds that collection, subscribes to its button input and opens it, and OnButton filters each
 * incoming button report and maps it to an event. The host's call state goes out through Set,
 * which writes an output usage only where the collection declares one, so a headset without a
 * given light or ringer ignores that call. Open finds the device by path through a scanner, and
 * Dispose detaches the handler and disposes the device.
 */
using System;
using System.Linq;
using UsbDeviceInfo;
using UsbHidDeviceInterface;

namespace FenlarioTelephonyApi
{
    /// <summary>A headset's telephony controls: the buttons it reports and the lights and ringer the host sets.</summary>
    public interface ITelephonyDevice : IDisposable
    {
        string DevicePath { get; }
        string Name { get; }

        /// <summary>The hook switch: true when the user takes the call (off hook).</summary>
        event Action<bool> HookSwitch;
        event Action Flash;
        event Action Redial;
        event Action MicrophoneMute;
        event Action<bool> LineBusy;
        event Action<char, bool> PhoneKey;

        void SetRinger(bool on);
        void SetOffHook(bool on);
        void SetMute(bool on);
        void SetHold(bool on);
        void SetBusyLight(bool on);
    }

    /// <summary>
    /// The telephony top-level collection (usage page 0x0B) of a USB HID headset: its button input
    /// reports become the events above, and the host's state goes out as its LED page and ringer
    /// output usages, where the headset has them.
    /// </summary>
    public class TelephonyDevice : ITelephonyDevice
    {
        private const int TelephonyPage = 0x0B, LedPage = 0x08;
        private const int HookSwitchUsage = 0x20, FlashUsage = 0x21, RedialUsage = 0x24, PhoneMuteUsage = 0x2F,
            LineBusyToneUsage = 0x97, RingerUsage = 0x9E, PhoneKey0 = 0xB0, PhoneKeyPound = 0xBB;
        private const int MuteLed = 0x09, OffHookLed = 0x17, RingLed = 0x18, HoldLed = 0x20, BusyLed = 0x2C;
        /// <summary>
        /// Indexed by usage minus PhoneKey0: 0xB0 gives '0', 0xBA gives '*' and 0xBB gives '#', one
        /// key for each of the twelve usages in the range.
        /// </summary>
        private const string Keys = "0123456789*#";

        private readonly IUsbHidDevice device;
        private readonly ITopLevelCollection collection;

        public TelephonyDevice(UsbHidDeviceInfo deviceInfo, string devicePath)
        {
            DevicePath = devicePath;
            Name = deviceInfo.Name;
            device = new UsbHidDevice.UsbHidDevice(deviceInfo);
            // First throws InvalidOperationException when the device has no telephony collection;
            // Open only passes devices that have one.
            collection = device.TopLevelCollections.First(c => c.MainUsagePage == TelephonyPage);
            // The handler is attached before Open, so it is already in place when the collection
            // opens.
            collection.ButtonInputReceived += OnButton;
            collection.Open();
        }

        /// <summary>The telephony device of the attached headset that has this telephony collection; null if none is attached.</summary>
        public static TelephonyDevice Open(string devicePath)
        {
            using (var scanner = new UsbDeviceScanner.UsbDeviceScanner())
            {
                scanner.Start();
                // The path is compared without regard to case, and it must belong to a collection
                // on the telephony page, not to just any collection of the device.
                var info = scanner.AttachedFenlarioHidDevices.FirstOrDefault(d => d.TopLevelCollections.Any(
                    c => c.MainUsagePage == TelephonyPage && string.Equals(c.DevicePath, devicePath, StringComparison.OrdinalIgnoreCase)));
                return info == null ? null : new TelephonyDevice(info, devicePath);
            }
        }

        public string DevicePath { get; private set; }
        public string Name { get; private set; }

        public event Action<bool> HookSwitch;
        public event Action Flash;
        public event Action Redial;
        public event Action MicrophoneMute;
        public event Action<bool> LineBusy;
        public event Action<char, bool> PhoneKey;

        public void SetRinger(bool on)
        {
            // The ringer usage and the ring light are set together, and each one is skipped on its
            // own if the headset lacks it.
            Set(TelephonyPage, RingerUsage, on);
            Set(LedPage, RingLed, on);
        }

        public void SetOffHook(bool on)
        {
            Set(LedPage, OffHookLed, on);
        }

        public void SetMute(bool on)
        {
            Set(LedPage, MuteLed, on);
        }

        public void SetHold(bool on)
        {
            Set(LedPage, HoldLed, on);
        }

        public void SetBusyLight(bool on)
        {
            Set(LedPage, BusyLed, on);
        }

        public void Dispose()
        {
            // The handler is detached first, and then the device that owns the collection is
            // disposed.
            collection.ButtonInputReceived -= OnButton;
            device.Dispose();
        }

        private void Set(int usagePage, int usage, bool on)
        {
            if (collection.HasUsage(usagePage, usage, UsageType.Output, ReportType.Output))
            {
                // The report is addressed by the telephony page as its collection, together with
                // the LED or telephony page and the usage of the control.
                device.SetHidButtonOutput(TelephonyPage, usagePage, usage, on);
            }
        }

        private void OnButton(object sender, HidButtonInputEventArgs e)
        {
            // Buttons from other usage pages in the same collection are ignored.
            if (e.UsageInfo.UsagePage != TelephonyPage)
            {
                return;
            }
            int usage = e.UsageInfo.Usage;
            // Hook switch, line busy and phone keys pass on both a press (true) and a release
            // (false). The other usages fire only on a press, and unknown usages and releases of
            // flash, redial and mute are dropped.
            if (usage == HookSwitchUsage) HookSwitch?.Invoke(e.Value);
            else if (usage == LineBusyToneUsage) LineBusy?.Invoke(e.Value);
            else if (usage >= PhoneKey0 && usage <= PhoneKeyPound) PhoneKey?.Invoke(Keys[usage - PhoneKey0], e.Value);
            else if (!e.Value) return;
            else if (usage == FlashUsage) Flash?.Invoke();
            else if (usage == RedialUsage) Redial?.Invoke();
            else if (usage == PhoneMuteUsage) MicrophoneMute?.Invoke();
        }
    }
}
