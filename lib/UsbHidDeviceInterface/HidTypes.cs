/*
 * Shared HID value types: named usage pages, the usage and report kinds that HasUsage filters on,
 * and the event arguments for button changes and raw input reports.
 */
using System;

namespace UsbHidDeviceInterface
{
    public enum HidUsagePage
    {
        /// <summary>
        /// These two pages are the only ones the scanner names. It reports every other page as
        /// vendor defined.
        /// </summary>
        Telephony = 0x0B,
        Consumer = 0x0C
    }

    public enum UsageType
    {
        /// <summary>
        /// In HasUsage, Button adds no condition, while Output rejects capabilities in input
        /// reports.
        /// </summary>
        Button,
        Output
    }

    public enum ReportType
    {
        Input,
        Output,
        Feature
    }

    public class UsageInfo
    {
        public UsageInfo(ushort usagePage, ushort usage)
        {
            UsagePage = usagePage;
            Usage = usage;
        }

        public ushort UsagePage { get; private set; }
        public ushort Usage { get; private set; }
    }

    public class HidButtonInputEventArgs : EventArgs
    {
        public HidButtonInputEventArgs(ushort mainUsagePage, UsageInfo usageInfo, bool value)
        {
            MainUsagePage = mainUsagePage;
            UsageInfo = usageInfo;
            Value = value;
        }

        public ushort MainUsagePage { get; private set; }
        public UsageInfo UsageInfo { get; private set; }
        public bool Value { get; private set; }
    }

    public class HidInputReportEventArgs : EventArgs
    {
        public HidInputReportEventArgs(byte[] report)
        {
            Report = report;
        }

        /// <summary>
        /// The constructor stores the array it is given, so a handler sees the same array the event
        /// was raised with.
        /// </summary>
        public byte[] Report { get; private set; }
    }
}
