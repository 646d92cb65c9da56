// STAND-IN: the native half of 020 StDfuApi (the DFU library of the ARM co-processors), over the
// simulated USB bus. A firmware update runs on the library's own thread (here: the wrapper's poll
// timer over the thread context): erase, then write the image, then "completed"; BootNormal returns
// the device to normal mode, where it runs the new image. A file is valid when it has the DFU
// suffix with the vendor and product id of the device in DFU mode.
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using SimulatedUsbBus;

namespace StDfuWrapper
{
    public partial class StDfuApi
    {
        private const int Step = 25;
        private SimulatedDevice m_device;
        private byte[] m_image;

        public string GetUsbDevicePath(int vendorId, int productId)
        {
            var device = UsbBus.FindUsbDevices(vendorId, productId).FirstOrDefault(d => d.IsInFirmwareUpdateMode);
            return device == null ? null : DevicePath(device);
        }

        public ReturnCode ValidateFirmwareFile(int vendorId, int productId, string file)
        {
            byte[] image;
            return Read(vendorId, productId, file, out image);
        }

        public unsafe ReturnCode FirmwareUpdate(int vendorId, int productId, string devicePath, string file)
        {
            var result = Read(vendorId, productId, file, out m_image);
            if (result != ReturnCode.SUCCESS)
            {
                return result;
            }
            m_device = UsbBus.FindUsbDevices(vendorId, productId).FirstOrDefault(d => d.IsInFirmwareUpdateMode && DevicePath(d) == devicePath);
            if (m_device == null)
            {
                return ReturnCode.OPEN_DEVICE_FAILED;
            }
            CleanUpDfu();
            m_pDfuContext = (DFUThreadContext*)Marshal.AllocHGlobal(sizeof(DFUThreadContext));
            m_pDfuContext->Status = (int)Status.ERASING;
            m_pDfuContext->Percent = 0;
            m_erasingFlash = 1;
            m_timerCallback = Poll;
            m_pollTimer = new Timer(m_timerCallback, null, 50, 50);
            return ReturnCode.SUCCESS;
        }

        public ReturnCode BootNormal()
        {
            if (m_device == null || !m_device.IsInFirmwareUpdateMode)
            {
                return ReturnCode.OPEN_DEVICE_FAILED;
            }
            m_device.LeaveFirmwareUpdateMode();
            m_device = null;
            return ReturnCode.SUCCESS;
        }

        /// <summary>The library's thread: one step of the operation, reported to the wrapper.</summary>
        private unsafe void Poll(object state)
        {
            Status status;
            int percent;
            lock (this)
            {
                if (m_pDfuContext == null)
                {
                    return;
                }
                status = (Status)m_pDfuContext->Status;
                percent = m_pDfuContext->Percent;
                if (percent < 100)
                {
                    m_pDfuContext->Percent += Step;
                }
                else if (status == Status.ERASING)
                {
                    m_erasingFlash = 0;
                    m_pDfuContext->Status = (int)Status.WRITING;
                    m_pDfuContext->Percent = 0;
                }
                else
                {
                    m_device.Download(m_image);
                    status = Status.COMPLETED;
                    m_pollTimer.Dispose();
                    Marshal.FreeHGlobal((IntPtr)m_pDfuContext);
                    m_pDfuContext = null;
                }
                // Reported under the lock, so that a late tick cannot report after the completion.
                if (m_progressHandler != null)
                {
                    m_progressHandler(status, percent, 0);
                }
            }
        }

        private static ReturnCode Read(int vendorId, int productId, string file, out byte[] image)
        {
            int vid, pid;
            image = null;
            if (string.IsNullOrEmpty(file))
            {
                return ReturnCode.InvalidParameter;
            }
            if (!File.Exists(file))
            {
                return ReturnCode.FILE_NOT_FOUND;
            }
            if (!FirmwareImage.ReadDfuFile(file, out vid, out pid, out image))
            {
                return ReturnCode.BAD_DFU_FILE;
            }
            return vid == vendorId && pid == productId ? ReturnCode.SUCCESS : ReturnCode.DFU_TARGET_MISMATCH;
        }

        private static string DevicePath(SimulatedDevice device)
        {
            return string.Format(@"\\?\usb#vid_{0:x4}&pid_{1:x4}#{2}", device.VendorId, device.ProductId, device.SerialNumber);
        }

        private unsafe void CleanUpDfu()
        {
            lock (this)
            {
                if (m_pollTimer != null)
                {
                    m_pollTimer.Dispose();
                    m_pollTimer = null;
                }
                if (m_pDfuContext != null)
                {
                    Marshal.FreeHGlobal((IntPtr)m_pDfuContext);
                    m_pDfuContext = null;
                }
            }
        }
    }

    /// <summary>The state of the library's operation thread.</summary>
    internal struct DFUThreadContext
    {
        public int Status;
        public int Percent;
    }

    /// <summary>The memory mapping of a target; the simulated device has one flat image.</summary>
    internal struct MAPPING
    {
        public uint Size;
    }
}
