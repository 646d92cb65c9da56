// STAND-IN: the OS side of a HID interface (see UsbBus.cs): the interface as enumerated, its button
// capabilities, and an open handle to it that reads and writes reports. Button reports are given
// as the list of buttons that are on, as the OS HID parser hands them over.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SimulatedUsbBus
{
    public class HidButton
    {
        public HidButton(int usagePage, int usage, HidReportKind kind)
        {
            UsagePage = usagePage;
            Usage = usage;
            Kind = kind;
        }

        public int UsagePage { get; private set; }
        public int Usage { get; private set; }
        public HidReportKind Kind { get; private set; }

        public override bool Equals(object obj)
        {
            var other = obj as HidButton;
            return other != null && UsagePage == other.UsagePage && Usage == other.Usage && Kind == other.Kind;
        }

        public override int GetHashCode()
        {
            return (UsagePage << 16) ^ Usage ^ ((int)Kind << 30);
        }
    }

    /// <summary>One top-level collection of a simulated device: a HID interface of its own.</summary>
    public class SimulatedCollection
    {
        internal SimulatedCollection(SimulatedDevice device, int usagePage, int number, IEnumerable<HidButton> buttons)
        {
            Device = device;
            UsagePage = usagePage;
            DevicePath = string.Format(@"\\?\hid#vid_{0:x4}&pid_{1:x4}&col{2:D2}#{3}", device.VendorId, device.ProductId, number, device.SerialNumber);
            Buttons = buttons.ToList().AsReadOnly();
            Pressed = new HashSet<HidButton>();
        }

        public SimulatedDevice Device { get; private set; }
        public int UsagePage { get; private set; }
        public string DevicePath { get; private set; }
        public IList<HidButton> Buttons { get; private set; }
        internal HashSet<HidButton> Pressed { get; private set; }
    }

    public class HidHandle : IDisposable
    {
        private readonly SimulatedDevice device;
        private bool closed;

        internal HidHandle(SimulatedDevice device, SimulatedCollection collection)
        {
            this.device = device;
            Collection = collection;
        }

        public SimulatedCollection Collection { get; private set; }
        public int UsagePage { get { return Collection.UsagePage; } }
        public IList<HidButton> ButtonCaps { get { return Collection.Buttons; } }

        public event Action<byte[]> InputReportReceived;
        /// <summary>The input buttons that are on, after each input report.</summary>
        public event Action<IList<HidButton>> InputButtonsReceived;
        public event Action Removed;

        public void WriteOutputReport(byte[] report)
        {
            Check();
            device.Receive(report);
        }

        public IList<HidButton> GetButtons(HidReportKind kind)
        {
            Check();
            return device.GetButtons(Collection, kind);
        }

        public void SetButtons(HidReportKind kind, IEnumerable<HidButton> on)
        {
            Check();
            device.SetButtons(Collection, kind, on);
        }

        public void Dispose()
        {
            closed = true;
            device.Close(this);
        }

        internal void RaiseInputReport(byte[] report)
        {
            InputReportReceived?.Invoke(report);
        }

        internal void RaiseInputButtons(IList<HidButton> on)
        {
            InputButtonsReceived?.Invoke(on);
        }

        internal void RaiseRemoved()
        {
            closed = true;
            Removed?.Invoke();
        }

        private void Check()
        {
            if (closed)
            {
                throw new IOException("The device is not connected");
            }
        }
    }
}
