/*
 * Declares the Win32 entry points, constants and structures used to find devices through SetupAPI
 * and the configuration manager, open and query HID devices, wait for pending installs and
 * subscribe a window to device arrival and removal messages. Structures passed to these calls must
 * match their native layout and, where they have a size field, have it set before the call.
 * RegisterForDeviceNotifications is the only method with a body: it builds a device-interface
 * filter in unmanaged memory and hands it to RegisterDeviceNotification.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace FwuInterface
{
	internal class NativeMethods
	{
		// ========================= API declarations: Setupapi.dll ==================
		[DllImport("Setupapi.dll", CharSet = CharSet.Auto)]
		internal static extern IntPtr SetupDiGetClassDevs(
			ref Guid ClassGuid,
			IntPtr Enumerator,
			IntPtr hwndParent,
			Int32 Flags
			);

		/// <summary>
		/// Overload taking the class GUID as an Int32 so a caller can pass 0 for the class pointer,
		/// as when DIGCF_ALLCLASSES makes the class irrelevant, together with an enumerator string.
		/// </summary>
		[DllImport("Setupapi.dll", CharSet = CharSet.Auto)]
		internal static extern IntPtr SetupDiGetClassDevs(
			Int32 ClassGuid,
			String Enumerator,
			IntPtr hwndParent,
			Int32 Flags
			);

		/// <summary>
		/// Enumerates devices by index until it returns false; DeviceInfoData.cbSize must be set to
		/// the structure's marshalled size first.
		/// </summary>
		[DllImport("Setupapi.dll")]
		internal static extern bool SetupDiEnumDeviceInfo(
			IntPtr DeviceInfoSet,
			Int32 MemberIndex,
			ref SP_DEVINFO_DATA DeviceInfoData
			);

		[DllImport("Setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
		internal static extern bool SetupDiEnumDeviceInterfaces(
			IntPtr DeviceInfoSet,
			IntPtr DeviceInfoData,
			ref Guid InterfaceClassGuid,
			Int32 MemberIndex,
			ref SP_DEVICE_INTERFACE_DATA DeviceInterfaceData
			);

		/// <summary>
		/// Same native function bound with a raw buffer pointer, for the first call with a null
		/// buffer and size 0 that only fills RequiredSize, and for callers that allocate the buffer
		/// themselves.
		/// </summary>
		[DllImport("Setupapi.dll", EntryPoint = "SetupDiGetDeviceInterfaceDetail", CharSet = CharSet.Auto, SetLastError = true)]
		internal static extern bool SetupDiGetDeviceInterfaceDetailBuffer(
			IntPtr DeviceInfoSet,
			ref SP_DEVICE_INTERFACE_DATA DeviceInterfaceData,
			IntPtr DeviceInterfaceDetailData,
			Int32 DeviceInterfaceDetailDataSize,
			ref Int32 RequiredSize,
			IntPtr DeviceInfoData
			);

		/// <summary>
		/// Fixed-size variant writing into SP_DEVICE_INTERFACE_DETAIL_DATA, whose path holds at
		/// most 256 characters.
		/// </summary>
		[DllImport("Setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
		internal static extern bool SetupDiGetDeviceInterfaceDetail(
			IntPtr DeviceInfoSet,
			ref SP_DEVICE_INTERFACE_DATA DeviceInterfaceData,
			ref SP_DEVICE_INTERFACE_DETAIL_DATA DeviceInterfaceDetailData,
			Int32 DeviceInterfaceDetailDataSize,
			ref Int32 RequiredSize,
			ref SP_DEVINFO_DATA DeviceInfoData
			);

		/// <summary>
		/// Reads a property such as SPDRP_DEVICEDESC or SPDRP_HARDWAREID into a caller-allocated
		/// buffer; a call with a zero-size buffer reports the needed size in RequiredSize.
		/// </summary>
		[DllImport("Setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
		internal static extern bool SetupDiGetDeviceRegistryProperty(
			IntPtr DeviceInfoSet,
			ref SP_DEVINFO_DATA DeviceInfoData,
			Int32 iProperty,
			ref Int32 PropertyRegDataType,
			IntPtr PropertyBuffer,
			Int32 PropertyBufferSize,
			ref Int32 RequiredSize
			);

		/// <summary>
		/// Writes the instance ID into the StringBuilder, whose capacity should match
		/// deviceInstanceIdSize.
		/// </summary>
		[DllImport("Setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
		internal static extern bool SetupDiGetDeviceInstanceId(
			IntPtr deviceInfoSet,
			ref SP_DEVINFO_DATA deviceInfoData,
			StringBuilder deviceInstanceId,
			Int32 deviceInstanceIdSize,
			out int requiredSize
			);

		/// <summary>
		/// Releases a set returned by SetupDiGetClassDevs; each successful SetupDiGetClassDevs call
		/// needs one matching call.
		/// </summary>
		[DllImport("Setupapi.dll", SetLastError = true)]
		internal static extern bool SetupDiDestroyDeviceInfoList(IntPtr DeviceInfoSet);

		/// <summary>
		/// Moves from a device node, such as SP_DEVINFO_DATA.DevInst, to its parent; returns a
		/// configuration-manager result code where 0 means success.
		/// </summary>
		[DllImport("setupapi.dll")]
		internal static extern Int32 CM_Get_Parent(
			out UInt32 pdnDevInst,
			UInt32 dnDevInst,
			Int32 ulFlags
			);

		/// <summary>
		/// Copies a node's device ID into a caller-allocated buffer whose length is counted in
		/// characters.
		/// </summary>
		[DllImport("setupapi.dll", CharSet = CharSet.Auto)]
		internal static extern Int32 CM_Get_Device_ID(
			UInt32 dnDevInst,
			IntPtr Buffer,
			Int32 BufferLen,
			Int32 ulFlags
			);

		// ========================= API declarations: Hid.dll =======================
		[DllImport("Hid.dll", SetLastError = true)]
		internal static extern void HidD_GetHidGuid(ref Guid hidGuid);

		/// <summary>
		/// attributes.Size must be set before the call.
		/// </summary>
		[DllImport("Hid.dll", SetLastError = true)]
		internal static extern bool HidD_GetAttributes(
			SafeFileHandle hidDeviceObject,
			ref HIDD_ATTRIBUTES attributes
			);

		/// <summary>
		/// These HidD string calls write wide characters into the caller's buffer, whose length is
		/// given in bytes.
		/// </summary>
		[DllImport("hid.dll", SetLastError = true)]
		internal static extern bool HidD_GetProductString(
			SafeFileHandle hidDeviceObject,
			IntPtr buffer,
			UInt32 bufferLength
			);

		[DllImport("Hid.dll", SetLastError = true)]
		internal static extern bool HidD_GetSerialNumberString(
			SafeFileHandle hidDeviceObject,
			IntPtr buffer,
			UInt32 bufferLength
			);

		[DllImport("hid.dll", SetLastError = true)]
		internal static extern bool HidD_GetIndexedString(
			SafeFileHandle hidDeviceObject,
			UInt32 stringIndex,
			IntPtr buffer,
			UInt32 bufferLength
			);

		/// <summary>
		/// Each successful call allocates preparsed data that must be released with
		/// HidD_FreePreparsedData once HidP_GetCaps has read it.
		/// </summary>
		[DllImport("Hid.dll", SetLastError = true)]
		internal static extern bool HidD_GetPreparsedData(
			SafeFileHandle hidDeviceObject,
			out IntPtr hData
			);

		[DllImport("Hid.dll", SetLastError = true)]
		internal static extern bool HidD_FreePreparsedData(IntPtr hData);

		/// <summary>
		/// The status is compared with HIDP_STATUS_SUCCESS rather than with zero.
		/// </summary>
		[DllImport("Hid.dll", SetLastError = true)]
		internal static extern Int32 HidP_GetCaps(IntPtr hData, out HIDP_CAPS capabilities);

		public const Int32 HIDP_STATUS_SUCCESS = 0x00110000;

		// ========================= API declarations: Cfgmgr32.dll ==================
		[DllImport("cfgmgr32.dll")]
		internal static extern Int32 CMP_WaitNoPendingInstallEvents(Int32 dwTimeout);

		// ========================= API declarations: Kernel32.dll ==================
		[DllImport("Kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
		internal static extern SafeFileHandle CreateFile(
			String lpFileName,
			UInt32 nAccess,
			UInt32 nShareMode,
			IntPtr lpSecurity,
			UInt32 nCreationFlags,
			UInt32 nAttributes,
			IntPtr hTemplate
			);

		/// <summary>
		/// Access, share and creation values for CreateFile; access and share flags combine with
		/// OR, for example GENERIC_READ | GENERIC_WRITE.
		/// </summary>
		public const UInt32 GENERIC_READ = 0x80000000;
		public const UInt32 GENERIC_WRITE = 0x40000000;
		public const UInt32 FILE_SHARE_WRITE = 0x00000002;
		public const UInt32 FILE_SHARE_READ = 0x00000001;
		/// <summary>
		/// Opening with this flag makes reads and writes on the handle asynchronous.
		/// </summary>
		public const UInt32 FILE_FLAG_OVERLAPPED = 0x40000000;
		public const UInt32 OPEN_EXISTING = 3;
		public const UInt32 OPEN_ALWAYS = 4;

		/// <summary>Closes an open object handle.
		/// <para>See http://msdn.microsoft.com/en-us/library/ms724211(VS.85).aspx
		/// for more information.
		/// </para></summary>
		/// <param name="hObject"> a valid handle to an open object.</param>
		/// <return>True on success. False on failure, get extended information by calling
		/// <i>Marshal.GetLastWin32Error</i>.</return>
		[DllImport("Kernel32.dll", SetLastError = true)]
		public static extern bool CloseHandle(IntPtr hObject);

		// ========================= API declarations: User32.dll ====================
		[DllImport("User32.dll", SetLastError = true)]
		internal static extern IntPtr RegisterDeviceNotification(
			IntPtr hwnd,
			IntPtr notificationFilter,
			UInt32 flags
			);

		/// <summary>
		/// Takes the handle returned by RegisterDeviceNotification; returns nonzero on success.
		/// </summary>
		[DllImport("User32.dll", SetLastError = true)]
		internal static extern UInt32 UnregisterDeviceNotification(IntPtr handle);

		// ========================= Constants and data type definitions =============
		internal const String GUID_DEVINTERFACE_USB_DEVICE = "A5DCBF10-6530-11D2-901F-00C04FB951ED";
		/// <summary>
		/// Once a window is registered, WM_DEVICECHANGE messages carry DBT_DEVICEARRIVAL or
		/// DBT_DEVICEREMOVECOMPLETE in wParam.
		/// </summary>
		internal const Int32 WM_DEVICECHANGE = 0x0219;
		internal const Int32 DBT_DEVICEARRIVAL = 0x8000;
		internal const Int32 DBT_DEVICEREMOVECOMPLETE = 0x8004;
		internal const Int32 DBT_DEVTYP_DEVICEINTERFACE = 5;
		internal const Int32 DEVICE_NOTIFY_WINDOW_HANDLE = 0;

		/// <summary>
		/// Window style bits that combine with OR.
		/// </summary>
		internal const Int32 WS_OVERLAPPED = 0;
		internal const Int32 WS_VISIBLE = 0x10000000;
		internal const Int32 WS_CAPTION = 0xC00000;
		internal const Int32 WS_THICKFRAME = 0x40000;

		/// <summary>
		/// SetupDiGetClassDevs flags, combined with OR; DIGCF_PRESENT limits the set to devices
		/// currently attached.
		/// </summary>
		internal const Int32 DIGCF_PRESENT = 0x02;
		internal const Int32 DIGCF_ALLCLASSES = 0x00000004;
		internal const Int32 DIGCF_DEVICEINTERFACE = 0x10;

		internal const Int32 SPDRP_DEVICEDESC = 0;
		internal const Int32 SPDRP_HARDWAREID = 1;

		/// <summary>
		/// SetupDiGetClassDevs reports failure with this value, so its IntPtr result is compared
		/// against -1, not IntPtr.Zero.
		/// </summary>
		internal const Int32 INVALID_HANDLE_VALUE = -1;

		/// <summary>
		/// Possible results of CMP_WaitNoPendingInstallEvents.
		/// </summary>
		internal const Int32 WAIT_OBJECT_0 = 0;
		internal const Int32 WAIT_TIMEOUT = 258;
		internal const Int32 WAIT_FAILED = -1;

		/// <summary>
		/// Notification filter laid out as the wide-character form of the native structure.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		internal struct DEV_BROADCAST_DEVICEINTERFACE
		{
			public Int32 dbcc_size;
			public Int32 dbcc_devicetype;
			public Int32 dbcc_reserved;
			public Guid dbcc_classguid;
			/// <summary>
			/// Holds only the first character of the variable-length name, which is enough for a
			/// filter where the name is unused.
			/// </summary>
			public UInt16 dbcc_name;
		}

		internal struct HIDD_ATTRIBUTES
		{
			public Int32 Size;
			/// <summary>
			/// Declared signed, so vendor or product IDs above 0x7FFF read as negative; cast to
			/// UInt16 before comparing them with PIDs such as those in the build vector.
			/// </summary>
			public Int16 VendorID;
			public Int16 ProductID;
			public Int16 VersionNumber;
		}

		/// <summary>
		/// Reserved holds 17 values so the count fields after it land at their native offsets.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		internal struct HIDP_CAPS
		{
			public UInt16 Usage;
			public UInt16 UsagePage;
			public UInt16 InputReportByteLength;
			public UInt16 OutputReportByteLength;
			public UInt16 FeatureReportByteLength;
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)]
			public UInt16[] Reserved;
			public UInt16 NumberLinkCollectionNodes;
			public UInt16 NumberInputButtonCaps;
			public UInt16 NumberInputValueCaps;
			public UInt16 NumberInputDataIndices;
			public UInt16 NumberOutputButtonCaps;
			public UInt16 NumberOutputValueCaps;
			public UInt16 NumberOutputDataIndices;
			public UInt16 NumberFeatureButtonCaps;
			public UInt16 NumberFeatureValueCaps;
			public UInt16 NumberFeatureDataIndices;
		}

		/// <summary>
		/// cbSize must be set to Marshal.SizeOf of this struct before enumeration; the IntPtr field
		/// makes that size differ between 32- and 64-bit processes.
		/// </summary>
		internal struct SP_DEVICE_INTERFACE_DATA
		{
			public Int32 cbSize;
			public Guid InterfaceClassGuid;
			public Int32 Flags;
			public IntPtr Reserved;
		}

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
		internal struct SP_DEVICE_INTERFACE_DETAIL_DATA
		{
			/// <summary>
			/// cbSize must be the size the native function expects for its fixed header, which
			/// differs from the marshalled size of this struct.
			/// </summary>
			public Int32 cbSize;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
			public String devicePath;
		}

		internal struct SP_DEVINFO_DATA
		{
			public Int32 cbSize;
			public Guid ClassGuid;
			/// <summary>
			/// Device node handle accepted by CM_Get_Parent and CM_Get_Device_ID.
			/// </summary>
			public UInt32 DevInst;
			public IntPtr Reserved;
		}

		/// <summary>Registers to receive notification when a USB device is attached.</summary>
		/// <param name="windowHandle"></param>
		internal static IntPtr RegisterForDeviceNotifications(IntPtr windowHandle)
		{
			IntPtr deviceNotificationHandle;
			DEV_BROADCAST_DEVICEINTERFACE devBroadcastDeviceInterface;
			devBroadcastDeviceInterface = new DEV_BROADCAST_DEVICEINTERFACE();
			IntPtr devBroadcastDeviceInterfaceBuffer = IntPtr.Zero;
			try
			{
				// dbcc_size reports the marshalled size of the filter so the system reads the
				// right number of bytes.
				int size = Marshal.SizeOf(devBroadcastDeviceInterface);
				devBroadcastDeviceInterface.dbcc_size = size;
				devBroadcastDeviceInterface.dbcc_devicetype = DBT_DEVTYP_DEVICEINTERFACE;
				devBroadcastDeviceInterface.dbcc_reserved = 0;
				devBroadcastDeviceInterface.dbcc_classguid = new Guid(GUID_DEVINTERFACE_USB_DEVICE);
				devBroadcastDeviceInterface.dbcc_name = 0;
				// The filter is copied into unmanaged memory because RegisterDeviceNotification
				// takes a pointer; the finally block frees it whether or not the call succeeds.
				devBroadcastDeviceInterfaceBuffer = Marshal.AllocHGlobal(size);
				Marshal.StructureToPtr(devBroadcastDeviceInterface, devBroadcastDeviceInterfaceBuffer, true);
				deviceNotificationHandle = RegisterDeviceNotification(
					windowHandle, devBroadcastDeviceInterfaceBuffer, DEVICE_NOTIFY_WINDOW_HANDLE);
			}
			finally
			{
				if (devBroadcastDeviceInterfaceBuffer != IntPtr.Zero)
				{
					Marshal.FreeHGlobal(devBroadcastDeviceInterfaceBuffer);
				}
			}
			// IntPtr.Zero means failure, with the reason in Marshal.GetLastWin32Error; a nonzero
			// handle must later go to UnregisterDeviceNotification.
			return deviceNotificationHandle;
		}
	}
}
