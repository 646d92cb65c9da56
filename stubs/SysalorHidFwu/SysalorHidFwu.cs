// STAND-IN: the native half of 007 SysalorHidFwUpdateApi (the HID bootloader library), over the
// simulated USB bus. Init creates the device link; OpenDevice opens the device in its bootloader
// (firmware update) mode and reports it present; FirmwareUpdate sends one image to a target of the
// device on the library's thread, reporting erasing, writing and verifying; BootNormal restarts the
// device into normal mode, where it runs the images it took, and reports the reboot.
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using SimulatedUsbBus;

namespace IxriFen
{
    public partial class SysalorHidFwUpdateApi
    {
        /// <summary>Creates the device link; a log file name is accepted and not written.</summary>
        public unsafe void Init(string logFileName)
        {
            if (m_pDeviceLink == null)
            {
                m_pDeviceLink = NativeMethods.CreateDeviceLink(m_pCallback);
            }
        }

        public unsafe bool FirmwareUpdate(Target target, string file)
        {
            var device = m_pOpenDevice == null ? null : NativeMethods.Device(m_pOpenDevice);
            if (device == null || !File.Exists(file))
            {
                return false;
            }
            var image = File.ReadAllBytes(file);
            Task.Run(() =>
            {
                foreach (var status in new[] { Status.ERASING, Status.WRITING, Status.VERIFYING })
                {
                    for (int percent = 0; percent <= 100; percent += 25)
                    {
                        OnProgress((int)status, percent);
                    }
                    if (status == Status.WRITING)
                    {
                        device.Download(image);
                    }
                }
            });
            return true;
        }

        public unsafe void Cleanup()
        {
            CloseDevice();
            NativeMethods.DeleteDeviceLink(m_pDeviceLink);
            m_pDeviceLink = null;
        }

        private unsafe void ReleaseNativeResources()
        {
            lock (m_cleanupLock)
            {
                Cleanup();
                NativeMethods.Delete(m_pCallback);
                m_pCallback = null;
            }
        }
    }

    /// <summary>The device link: the callback, and the device it has open.</summary>
    internal struct CDeviceLink
    {
        public IntPtr Callback;
        public IntPtr Open;
    }

    /// <summary>The callback object: a handle to the wrapper it reports to.</summary>
    internal struct UnmanagedCallback
    {
        public IntPtr Target;
    }

    /// <summary>An opened device: a handle to the simulated device.</summary>
    internal struct NotifyDataType
    {
        public IntPtr Device;
    }

    internal static unsafe class NativeMethods
    {
        public static void* New(uint size)
        {
            return (void*)Marshal.AllocHGlobal((int)size);
        }

        public static void Delete(void* memory)
        {
            if (memory != null)
            {
                Marshal.FreeHGlobal((IntPtr)memory);
            }
        }

        public static UnmanagedCallback* CreateUnmanagedCallback(UnmanagedCallback* memory, SysalorHidFwUpdateApi api)
        {
            memory->Target = GCHandle.ToIntPtr(GCHandle.Alloc(api, GCHandleType.Weak));
            return memory;
        }

        public static CDeviceLink* CreateDeviceLink(UnmanagedCallback* callback)
        {
            var link = (CDeviceLink*)New((uint)sizeof(CDeviceLink));
            link->Callback = (IntPtr)callback;
            link->Open = IntPtr.Zero;
            return link;
        }

        public static void DeleteDeviceLink(CDeviceLink* link)
        {
            Delete(link);
        }

        public static NotifyDataType* OpenDevice(CDeviceLink* link, int vendorId, int productId)
        {
            var device = link == null ? null : UsbBus.FindUsbDevices(vendorId, productId).FirstOrDefault(d => d.IsInFirmwareUpdateMode);
            if (device == null)
            {
                return null;
            }
            var open = (NotifyDataType*)New((uint)sizeof(NotifyDataType));
            open->Device = GCHandle.ToIntPtr(GCHandle.Alloc(device));
            link->Open = (IntPtr)open;
            var api = Api(link);
            // The device answers the open a moment later.
            Task.Delay(100).ContinueWith(t => api.OnDeviceConnected(1));
            return open;
        }

        public static void CloseDevice(CDeviceLink* link, NotifyDataType* open)
        {
            link->Open = IntPtr.Zero;
            GCHandle.FromIntPtr(open->Device).Free();
            Delete(open);
        }

        /// <summary>The device restarts a moment later, in normal mode.</summary>
        public static void BootNormal(CDeviceLink* link)
        {
            var api = Api(link);
            if (link->Open != IntPtr.Zero)
            {
                var device = Device((NotifyDataType*)link->Open);
                Task.Delay(500).ContinueWith(t =>
                {
                    device.LeaveFirmwareUpdateMode();
                    api.OnProgress((int)Status.REBOOTED, 100);
                });
            }
        }

        public static SimulatedDevice Device(NotifyDataType* open)
        {
            return (SimulatedDevice)GCHandle.FromIntPtr(open->Device).Target;
        }

        private static SysalorHidFwUpdateApi Api(CDeviceLink* link)
        {
            return (SysalorHidFwUpdateApi)GCHandle.FromIntPtr(((UnmanagedCallback*)link->Callback)->Target).Target;
        }
    }
}
