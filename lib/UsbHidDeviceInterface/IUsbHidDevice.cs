using System;
using System.Collections.Generic;

namespace UsbHidDeviceInterface
{
    /// <summary>An opened USB HID device with its top-level collections.</summary>
    public interface IUsbHidDevice : IDisposable
    {
        int VendorId { get; }
        int ProductId { get; }
        string Name { get; }
        Version FirmwareVersion { get; }
        string DeviceInstanceId { get; }
        bool HasGnProtocolSupport { get; }
        IEnumerable<ITopLevelCollection> TopLevelCollections { get; }

        /// <summary>Sets a button usage in the output report of the collection with the given main usage page.</summary>
        void SetHidButtonOutput(int mainUsagePage, int usagePage, int usage, bool value);
    }

    /// <summary>One top-level collection of a HID device.</summary>
    public interface ITopLevelCollection
    {
        ushort MainUsagePage { get; }
        IUsbHidDevice ParentDevice { get; }

        /// <summary>Raised for each button usage whose value changes in an input report, once the collection is open.</summary>
        event EventHandler<HidButtonInputEventArgs> ButtonInputReceived;

        /// <summary>Raised for each vendor-defined input report (the GN protocol), once the collection is open.</summary>
        event EventHandler<HidInputReportEventArgs> InputReportReceived;

        /// <summary>Raised once when the device is removed while the collection is open.</summary>
        event EventHandler DeviceRemoved;

        void Open();
        void WriteOutputReport(byte[] report);
        bool HasUsage(int usagePage, int usage);
        bool HasUsage(int usagePage, int usage, UsageType usageType, ReportType reportType);
        bool GetHidButtonFeature(int usagePage, int usage);
        void SetHidButtonFeature(int usagePage, int usage, bool value);
    }
}
