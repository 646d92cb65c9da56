/*
 * Wraps one HID interface path. The Handle property opens the OS handle on its first use by any
 * member, so usage and feature queries work without Open. Open additionally subscribes to the
 * handle's input, button and removal events, once until Close. Button events come from comparing
 * each reported set of pressed buttons with the previous set. Close unsubscribes and disposes the
 * handle, so a later call opens a fresh one. sync guards handle, open and inputButtonsOn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SimulatedUsbBus;
using UsbHidDeviceInterface;

namespace UsbHidDevice
{
    /// <summary>
    /// One top-level collection. The OS handle is opened when first needed; Open starts reading
    /// input reports, and each input report is compared with the one before it, so that every button
    /// that changes raises ButtonInputReceived once.
    /// </summary>
    internal class TopLevelCollection : ITopLevelCollection
    {
        private readonly object sync = new object();
        private readonly string devicePath;
        private HidHandle handle;
        private bool open;
        /// <summary>
        /// Buttons reported on in the last input report. It starts empty, so every button already
        /// on in the first report raises a pressed event.
        /// </summary>
        private HashSet<HidButton> inputButtonsOn = new HashSet<HidButton>();

        public TopLevelCollection(IUsbHidDevice parentDevice, string devicePath, ushort mainUsagePage)
        {
            ParentDevice = parentDevice;
            this.devicePath = devicePath;
            MainUsagePage = mainUsagePage;
        }

        public ushort MainUsagePage { get; private set; }
        public IUsbHidDevice ParentDevice { get; private set; }

        public event EventHandler<HidButtonInputEventArgs> ButtonInputReceived;
        public event EventHandler<HidInputReportEventArgs> InputReportReceived;
        public event EventHandler DeviceRemoved;

        private HidHandle Handle
        {
            get
            {
                lock (sync)
                {
                    // Opening inside the lock means two first callers on different threads share
                    // one handle instead of opening the path twice.
                    return handle ?? (handle = UsbBus.Open(devicePath));
                }
            }
        }

        public void Open()
        {
            // The handle is fetched before open is set, so if opening throws, open stays false and
            // Open can be retried.
            var h = Handle;
            lock (sync)
            {
                if (open)
                {
                    return;
                }
                open = true;
            }
            h.InputReportReceived += OnInputReport;
            h.InputButtonsReceived += OnInputButtons;
            h.Removed += OnRemoved;
        }

        public void WriteOutputReport(byte[] report)
        {
            Handle.WriteOutputReport(report);
        }

        public bool HasUsage(int usagePage, int usage)
        {
            // Matches a button capability of any report kind.
            return Handle.ButtonCaps.Any(b => b.UsagePage == usagePage && b.Usage == usage);
        }

        /// <summary>An Output usage is one the host sets: it lies in an output or feature report.</summary>
        public bool HasUsage(int usagePage, int usage, UsageType usageType, ReportType reportType)
        {
            // Example: usageType Output with reportType Input gives Kind Input, and the last test
            // then rejects every capability, so the result is false. With Button, only page, usage
            // and kind must match.
            return Handle.ButtonCaps.Any(b => b.UsagePage == usagePage && b.Usage == usage
                && b.Kind == Kind(reportType)
                && (usageType != UsageType.Output || b.Kind != HidReportKind.Input));
        }

        public bool GetHidButtonFeature(int usagePage, int usage)
        {
            // Reads the current feature buttons from the device on each call instead of relying on
            // a cached value.
            return Handle.GetButtons(HidReportKind.Feature).Contains(new HidButton(usagePage, usage, HidReportKind.Feature));
        }

        public void SetHidButtonFeature(int usagePage, int usage, bool value)
        {
            SetButton(HidReportKind.Feature, usagePage, usage, value);
        }

        internal void SetButton(HidReportKind kind, int usagePage, int usage, bool value)
        {
            var button = new HidButton(usagePage, usage, kind);
            // Only usages the collection declares for this report kind can be set. Anything else
            // throws before the device is touched.
            if (!Handle.ButtonCaps.Contains(button))
            {
                throw new InvalidOperationException(string.Format("No {0} usage 0x{1:X4}/0x{2:X4} in collection 0x{3:X4}", kind, usagePage, usage, MainUsagePage));
            }
            // The other buttons currently on are kept. Example: with {Mute} on, setting Hook true
            // writes {Mute, Hook}, and setting Mute false writes {}.
            var on = Handle.GetButtons(kind).Where(b => !b.Equals(button)).ToList();
            if (value)
            {
                on.Add(button);
            }
            Handle.SetButtons(kind, on);
        }

        internal void Close()
        {
            HidHandle h;
            lock (sync)
            {
                // The handle is taken out under the lock. Unsubscribing and disposing happen
                // outside it.
                h = handle;
                handle = null;
                open = false;
            }
            if (h != null)
            {
                h.InputReportReceived -= OnInputReport;
                h.InputButtonsReceived -= OnInputButtons;
                h.Removed -= OnRemoved;
                h.Dispose();
            }
        }

        private void OnInputReport(byte[] report)
        {
            InputReportReceived?.Invoke(this, new HidInputReportEventArgs(report));
        }

        private void OnInputButtons(IList<HidButton> on)
        {
            // Example: before {A, B} and now {B, C} raise C as true and A as false. B is unchanged
            // and raises nothing.
            var now = new HashSet<HidButton>(on);
            HashSet<HidButton> before;
            lock (sync)
            {
                before = inputButtonsOn;
                // Swapping under the lock makes each report compare against the set stored by the
                // report before it.
                inputButtonsOn = now;
            }
            foreach (var button in now.Except(before).Concat(before.Except(now)))
            {
                ButtonInputReceived?.Invoke(this, new HidButtonInputEventArgs(
                    MainUsagePage, new UsageInfo((ushort)button.UsagePage, (ushort)button.Usage), now.Contains(button)));
            }
        }

        private void OnRemoved()
        {
            DeviceRemoved?.Invoke(this, EventArgs.Empty);
        }

        private static HidReportKind Kind(ReportType reportType)
        {
            // Any ReportType other than Feature or Output maps to Input.
            return reportType == ReportType.Feature ? HidReportKind.Feature
                : reportType == ReportType.Output ? HidReportKind.Output : HidReportKind.Input;
        }
    }
}
