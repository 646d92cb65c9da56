/*
 * Wraps a native firmware-update device link for managed callers, offering device open and close,
 * a normal-boot command and status notifications. The constructor allocates a native callback
 * object bound to this instance. The native side reports back through OnDeviceConnected,
 * OnDeviceDisconnected and OnProgress, which pass the reports on to handlers stored by the
 * Set...Handler methods. Status and Target hold the numeric codes that cross that boundary.
 * OpenDevice and CloseDevice share the opened-device pointer, and Progress is a separate event
 * raised only through raise_Progress.
 */
#region imports
using System;
using System.Collections.Generic;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security;
using System.Security.Permissions;
#endregion

namespace IxriFen
{
    using System;

    /// <summary>
    /// Progress and result codes in which each STATUS_ alias shares a value with a short name, so
    /// STATUS_UPDATING and WRITING are both 3, while the codes from 0x20 up have only an alias
    /// name.
    /// </summary>
    public enum Status
    {
        INFO_MMI = 0x11,
        INFO_HS = 0x10,
        INFO_USB = 15,
        INFO_BASE = 14,
        REBOOTED = 13,
        TIMEOUT = 12,
        DEVICE_ERROR = 11,
        VERIFY_FAILED = 10,
        FILE_MISMATCH = 9,
        BAD_FILE = 8,
        NOT_READY = 7,
        RESETTING = 6,
        SUCCESS = 5,
        VERIFYING = 4,
        WRITING = 3,
        ERASING = 2,
        CHECKING = 1,
        IDLE = 0,

        // The names the updaters use.
        STATUS_IDLE = IDLE,
        STATUS_CHECKING = CHECKING,
        STATUS_ERASING = ERASING,
        STATUS_UPDATING = WRITING,
        STATUS_VERIFYING = VERIFYING,
        STATUS_MCU_REBOOTED = REBOOTED,
        STATUS_INIT = NOT_READY,
        STATUS_UPGRADE_IMAGE_CHECK_ERROR = FILE_MISMATCH,
        STATUS_HIDDAT_MISMATCH = BAD_FILE,
        STATUS_FLASH_WRITE_ERROR = DEVICE_ERROR,
        STATUS_FLASH_VERIFY_ERROR = VERIFY_FAILED,
        STATUS_MSGLOST = TIMEOUT,
        STATUS_NULL = 0x20,
        STATUS_FLASH_ERASE_ERROR = 0x21,
        STATUS_FLASH_READ_ERROR = 0x22,
        STATUS_OUT_OF_MEMORY = 0x23,
        STATUS_FW_UPDATE_LIMITED_TO_YYYYMMDD = 0x24,
        STATUS_FW_UPDATE_LIMITED_TO_YYMMDD = 0x25
    }

    /// <summary>
    /// Firmware image targets in which the four _BIN names alias the CPH_ADV_BASE entries, so
    /// BASE_ARM_INTFLASH_BIN equals CPH_ADV_BASE at 0x11.
    /// </summary>
    public enum Target
    {
        DECT_BASE_VOICE_PROMPTS = 0x1b,
        RIO1_GRAPHIC = 0x1a,
        RIO1_LANGUAGE = 0x19,
        RIO1_PSR = 0x18,
        RIO1_BC = 0x17,
        RIO1_MMI = 0x16,
        RIO1 = 0x15,
        CPH_ADV_BASE_LANGUAGE = 20,
        CPH_ADV_BASE_GRAPHIC = 0x13,
        CPH_ADV_BASE_EXT = 0x12,
        CPH_ADV_BASE = 0x11,
        BC_PSR_HS = 0x10,
        BC_PSR_BASE = 15,
        STM_MANILA_HS = 14,
        BC_MANILA_HS = 13,
        STM_MANILA_BASE = 12,
        BC_MANILA_BASE = 11,
        MONO_LANGUAGE = 10,
        MONO_GRAPHIC = 9,
        BASE_CHIBA = 8,
        DECT_USB_SCORPIO = 7,
        DECT_BASE_SCORPIO = 6,
        DECT_BASE_LANGUAGE = 5,
        DECT_BASE_GRAPHICS = 4,
        DECT_BASE_BASIC = 3,
        BC_BASE = 2,
        DECT_HEADSET = 1,
        DECT_BASE = 0,

        // The names the updaters use.
        BASE_ARM_INTFLASH_BIN = CPH_ADV_BASE,
        BASE_ARM_EXTFLASH_BIN = CPH_ADV_BASE_EXT,
        BASE_GRAPHICS_BIN = CPH_ADV_BASE_GRAPHIC,
        BASE_LANGMUIPACK_BIN = CPH_ADV_BASE_LANGUAGE
    }

    public partial class SysalorHidFwUpdateApi : IDisposable
    {
        /// <summary>
        /// Multicast list behind the Progress event, kept apart from m_progressHandler, which
        /// OnProgress uses instead.
        /// </summary>
        private ProgressHandler progress;
        private unsafe CDeviceLink* m_pDeviceLink;
        private unsafe UnmanagedCallback* m_pCallback;
        /// <summary>
        /// Set by OpenDevice; null means no device is open, and CloseDevice resets it to null.
        /// </summary>
        private unsafe NotifyDataType* m_pOpenDevice;
        /// <summary>
        /// The three single handlers are replaced, not combined, by each Set...Handler call.
        /// </summary>
        private DevicePresentHandler m_devicePresentHandler = null;
        private DeviceAbsentHandler m_deviceAbsentHandler = null;
        private ProgressHandler m_progressHandler = null;
        private object m_cleanupLock = new object();

        public unsafe SysalorHidFwUpdateApi()
        {
            this.m_pDeviceLink = null;
            // Eight bytes of native memory that CreateUnmanagedCallback fills with a callback tied
            // to this instance.
            UnmanagedCallback* memory = (UnmanagedCallback*) NativeMethods.New(8u);
            bool constructed = false;
            UnmanagedCallback* callback;
            try
            {
                if (memory != null)
                {
                    callback = NativeMethods.CreateUnmanagedCallback(memory, this);
                }
                else
                {
                    // A failed allocation leaves m_pCallback null instead of throwing.
                    callback = null;
                }
                constructed = true;
            }
            finally
            {
                // If CreateUnmanagedCallback throws, constructed stays false and the native block
                // is freed before the exception propagates; on success the block stays with
                // m_pCallback.
                if (!constructed)
                {
                    NativeMethods.Delete(memory);
                }
            }
            this.m_pCallback = callback;
        }

        [SpecialName]
        protected void raise_Progress(Status status, int percent)
        {
            // Copying to a local means a concurrent remove between the null check and the call
            // can't leave a null delegate to invoke.
            ProgressHandler handler = this.progress;
            if (handler != null)
            {
                handler(status, percent);
            }
        }

        public unsafe void BootNormal()
        {
            NativeMethods.BootNormal(this.m_pDeviceLink);
        }

        public unsafe void CloseDevice()
        {
            NotifyDataType* openDevice = this.m_pOpenDevice;
            if (openDevice != null)
            {
                NativeMethods.CloseDevice(this.m_pDeviceLink, openDevice);
                // Clearing the pointer makes a second CloseDevice call do nothing.
                this.m_pOpenDevice = null;
            }
        }

        public delegate void DeviceAbsentHandler();

        public delegate void DevicePresentHandler([MarshalAs(UnmanagedType.U1)] bool headsetPresent);

        public delegate void ProgressHandler(Status status, int percent);

        public void Dispose()
        {
            this.Dispose(true);
            // Native release already happened above, so the finalizer is not needed.
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            // Native resources are released only on the explicit Dispose path; a call with false
            // does nothing here.
            if (disposing)
            {
                this.ReleaseNativeResources();
            }
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool OpenDevice(int vendorID, int fwuModeProductID)
        {
            NotifyDataType* openDevice = NativeMethods.OpenDevice(this.m_pDeviceLink, vendorID, fwuModeProductID);
            this.m_pOpenDevice = openDevice;
            // The new pointer replaces the stored one, and a null return from the native open
            // yields false.
            return (this.m_pOpenDevice != null);
        }

        public void OnDeviceConnected(int headsetPresent)
        {
            if (this.m_devicePresentHandler != null)
            {
                // BeginInvoke runs the handler asynchronously, so the native caller returns
                // without waiting; any nonzero flag, such as 2, becomes true.
                this.m_devicePresentHandler.BeginInvoke(headsetPresent != 0, null, null);
            }
        }

        public void OnDeviceDisconnected()
        {
            if (this.m_deviceAbsentHandler != null)
            {
                // Also asynchronous, so disconnection handling may overlap with other callbacks.
                this.m_deviceAbsentHandler.BeginInvoke(null, null);
            }
        }

        public void OnProgress(int status, int percent)
        {
            if (this.m_progressHandler != null)
            {
                // Runs synchronously on the calling thread and casts the raw int without a range
                // check, so a code such as 0x30 arrives as an unnamed Status value; the Progress
                // event is not raised from here.
                this.m_progressHandler((Status) status, percent);
            }
        }

        public void SetDeviceAbsentHandler(DeviceAbsentHandler handler)
        {
            this.m_deviceAbsentHandler = handler;
        }

        public void SetDevicePresentHandler(DevicePresentHandler handler)
        {
            this.m_devicePresentHandler = handler;
        }

        public void SetProgressHandler(ProgressHandler handler)
        {
            this.m_progressHandler = handler;
        }

        public event ProgressHandler Progress
        {
            // Synchronized locks on the instance, so concurrent add and remove calls can't lose a
            // subscriber when they combine delegates.
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                this.progress = (ProgressHandler) Delegate.Combine(this.progress, value);
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                this.progress = (ProgressHandler) Delegate.Remove(this.progress, value);
            }
        }
    }
}
