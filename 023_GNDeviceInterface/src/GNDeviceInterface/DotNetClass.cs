				/*
				 * Plain data records with no behavior, describing USB HID devices: a device record
				 * carries identity fields plus three usage arrays named for input, output and
				 * feature reports, and each usage record gives its page, usage, report type,
				 * report ID and value form.
				 */
				namespace GNDeviceInterface
				{
					public enum GN_USB_ReportType
					{
						/// <summary>
						/// Counting from zero makes the output and feature reports 1 and 2.
						/// </summary>
						GN_USB_INPUT_REPORT = 0,
						GN_USB_OUTPUT_REPORT,
						GN_USB_FEATURE_REPORT
					}

					public enum GN_USB_UsageType
					{
						GN_USB_GENERIC_VALUE = 0,
						GN_USB_ARRAY_VALUE,
					}


					public class GN_USB_UsageInfo
					{
						public ushort DeviceID;
						public ushort UsagePage;
						public ushort Usage;
						public GN_USB_ReportType ReportType;
						public byte ReportID;
						public bool IsAbsolute;
						public GN_USB_UsageType UsageType;
						public ushort ValueBytes;
					};

					public class GN_USB_DeviceInfo
					{
						public ushort DeviceID;
						public ushort VendorID;
						public ushort ProductID;
						public ushort VersionNumber;
						public string DeviceName;
						public string SerialNumber;
						public ushort MainUsagePage;
						/// <summary>
						/// Elements are usage records.
						/// </summary>
						public GN_USB_UsageInfo[] InputHIDUsagesList;
						public GN_USB_UsageInfo[] OutputHIDUsagesList;
						public GN_USB_UsageInfo[] FeatureHIDUsagesList;
					};
				}
