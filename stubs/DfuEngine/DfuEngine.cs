// STAND-IN: the native half of 018 DfuApi (the DFU engine for the Bluetooth chips' USB DFU mode),
// over the simulated USB bus. The engine lists the CSR DFU devices in DFU mode, and runs each operation on
// a thread of its own, reporting through the callback the wrapper set: reconfigure (the device is
// in DFU mode), download (the image goes to the device, with progress), manifest (the device runs
// the new image and returns to normal mode). A file is valid when it has the DFU suffix.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using SimulatedUsbBus;

namespace DfuEngineWrapper
{
    public partial class DfuApi
    {
        public string[] GetAvailableDevices()
        {
            return CsrDfuDevices().Select(DeviceName).ToArray();
        }

        public unsafe bool CreateUSB(string deviceName)
        {
            var device = CsrDfuDevices().FirstOrDefault(d => DeviceName(d) == deviceName);
            DFUEngine.Get(m_pDfuEngineWrapper).Device = device;
            return device != null;
        }

        public bool StartReconfigure()
        {
            return Run(DfuState.reconfigure, DfuOperation.reconfigure_connect, (device, report) => DfuResultCode.success);
        }

        public bool StartDownload(string file)
        {
            return Run(DfuState.download, DfuOperation.download_prepare, (device, report) =>
            {
                int vid, pid;
                byte[] image;
                if (!File.Exists(file) || !FirmwareImage.ReadDfuFile(file, out vid, out pid, out image))
                {
                    return DfuResultCode.fail_file_suffix;
                }
                if (vid != device.VendorId || pid != device.ProductId)
                {
                    return DfuResultCode.fail_file_product;
                }
                const int Chunk = 4096;
                for (int done = 0; done < image.Length; done += Chunk)
                {
                    int bytesDone = Math.Min(done + Chunk, image.Length);
                    report.OnProgress(DfuState.download, DfuResultCode.success, DfuOperation.download_progress, bytesDone, image.Length, 100 * bytesDone / image.Length);
                }
                device.Download(image);
                return DfuResultCode.success;
            });
        }

        public bool StartManifest()
        {
            return Run(DfuState.manifest, DfuOperation.manifest_start_runtime, (device, report) =>
            {
                report.OnProgress(DfuState.manifest, DfuResultCode.success, DfuOperation.manifest_start_runtime, 0, 0, 100);
                // The device resets into its new firmware, which takes a moment.
                Thread.Sleep(300);
                device.LeaveFirmwareUpdateMode();
                return DfuResultCode.success;
            });
        }

        public bool IsDFUFileValid(string file, ref string comment, ref int vendorId, ref int productId, ref int status)
        {
            byte[] image;
            if (!File.Exists(file) || !FirmwareImage.ReadDfuFile(file, out vendorId, out productId, out image))
            {
                status = (int)DfuResultCode.fail_file_suffix;
                return false;
            }
            comment = FirmwareImage.Comment(image);
            status = (int)DfuResultCode.success;
            return true;
        }

        private unsafe bool Run(DfuState state, DfuOperation operation, Func<SimulatedDevice, DfuApi, DfuResultCode> work)
        {
            var engine = DFUEngine.Get(m_pDfuEngineWrapper);
            var device = engine.Device;
            var report = engine.Callback;
            if (device == null)
            {
                return false;
            }
            Task.Run(() =>
            {
                report.OnStarted(state, DfuResultCode.success, operation);
                var result = device.IsInFirmwareUpdateMode ? work(device, report) : DfuResultCode.fail_usb_open;
                report.OnCompleted(state, result, operation);
            });
            return true;
        }

        private static IEnumerable<SimulatedDevice> CsrDfuDevices()
        {
            return UsbBus.FirmwareUpdateModeDevices().Where(d => d.IsCsrDfuDevice);
        }

        private static string DeviceName(SimulatedDevice device)
        {
            return string.Format("CSR USB DFU PORT{3} VID_{0:X4}&PID_{1:X4} {2}", device.VendorId, device.ProductId, device.SerialNumber, device.UsbPort);
        }

        private unsafe void dispose()
        {
            DFUEngine.Release(m_pDfuEngineWrapper);
            UnmanagedCallback.Release(m_pCallback);
            NativeHeap.Delete(m_pDfuEngineWrapper);
            NativeHeap.Delete(m_pCallback);
            m_pDfuEngineWrapper = null;
            m_pCallback = null;
        }
    }

    internal static unsafe class NativeHeap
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
    }

    /// <summary>The engine object: its native memory holds a handle to the engine's managed state.</summary>
    internal unsafe struct DFUEngine
    {
        private IntPtr state;

        public struct Callback
        {
        }

        internal class State
        {
            public SimulatedDevice Device;
            public DfuApi Callback;
        }

        public static DFUEngine* Construct(DFUEngine* memory)
        {
            memory->state = GCHandle.ToIntPtr(GCHandle.Alloc(new State()));
            return memory;
        }

        public static void SetCallback(DFUEngine* engine, Callback* callback)
        {
            Get(engine).Callback = UnmanagedCallback.Target((UnmanagedCallback*)callback);
        }

        public static State Get(DFUEngine* engine)
        {
            return (State)GCHandle.FromIntPtr(engine->state).Target;
        }

        public static void Release(DFUEngine* engine)
        {
            if (engine != null)
            {
                GCHandle.FromIntPtr(engine->state).Free();
            }
        }
    }

    /// <summary>The callback object the engine reports to: a handle to the wrapper.</summary>
    internal unsafe struct UnmanagedCallback
    {
        private IntPtr target;

        public static UnmanagedCallback* Construct(UnmanagedCallback* memory)
        {
            memory->target = IntPtr.Zero;
            return memory;
        }

        public static void Init(UnmanagedCallback* callback, DfuApi api)
        {
            callback->target = GCHandle.ToIntPtr(GCHandle.Alloc(api, GCHandleType.Weak));
        }

        public static DfuApi Target(UnmanagedCallback* callback)
        {
            return (DfuApi)GCHandle.FromIntPtr(callback->target).Target;
        }

        public static void Release(UnmanagedCallback* callback)
        {
            if (callback != null && callback->target != IntPtr.Zero)
            {
                GCHandle.FromIntPtr(callback->target).Free();
            }
        }
    }
}
