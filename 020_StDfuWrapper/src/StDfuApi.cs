using System;
using System.Threading;

namespace StDfuWrapper
{
    public enum ReturnCode
    {
        SUCCESS,
        /// <summary>
        /// The specified file was not found on the disk.
        /// </summary>
        FILE_NOT_FOUND,
        /// <summary>
        /// The specified File is not a valid .dfu file.
        /// </summary>
        BAD_DFU_FILE,
        /// <summary>
        /// The .dfu image file is not compatible with the target.
        /// </summary>
        DFU_TARGET_MISMATCH,
        /// <summary>
        /// An error that occurred when the system tried to open the device driver.
        /// </summary>
        OPEN_DEVICE_FAILED,
        /// <summary>
        /// The DFU utility was unable to read the requested amount of bytes from the file.
        /// </summary>
        READ_IMAGE_FROM_FILE_FAILED,
        /// <summary>
        /// The DFU utility was unable to read bytes from the DFU target.
        /// </summary>
        CREATE_MAPPING_FROM_DEVICE_FAILED,
        /// <summary>
        /// The DFU utility was unable to create an image from the given memory locations.
        /// </summary>
        CREATE_IMAGE_FROM_MAPPING_FAILED,
        /// <summary>
        /// An error occurred while filtering an image.
        /// </summary>
        FILTER_IMAGE_FAILED,
        /// <summary>
        /// The Provided File is not compatible with this version of the DFU Utility. Please get a newer version of the Utility.
        /// </summary>
        WRONG_DFU_PROTOCOL_VERSION,
        /// <summary>
        /// The API was unable to create the threads for the requested operation. 
        /// </summary>
        LAUNCH_OPERATION_FAILED,
        /// <summary>
        /// No file or device was given.
        /// </summary>
        InvalidParameter,

        // The names the updaters use.
        Success = SUCCESS,
        InvalidImageFormat = BAD_DFU_FILE,
        DeviceNotFound = DFU_TARGET_MISMATCH,
    }
    public enum Status
    {
        ERASING,
        WRITING,
        COMPLETED,
        ERASE_FAILED,
        WRITE_FAILED,
        UNKNOWN_ERROR,
        STDFUPRT_ERROR,

        // The names the updaters use.
        ErasingOldFirmware = ERASING,
        UpdatingFirmware = WRITING,
        WrappingDone = COMPLETED,
        ErrorErasingOldFirmware = ERASE_FAILED,
        ErrorUpdatingFirmware = WRITE_FAILED,
        ErrorUnknown = UNKNOWN_ERROR,
        Idle = ERASING,
        ManipulatingFlash = WRITING,
        Completed = COMPLETED,
        ErrorErasingFlash = ERASE_FAILED,
        ErrorWritingFlash = WRITE_FAILED,
        ErrorApplyingLanguageFile = STDFUPRT_ERROR
    }

    public partial class StDfuApi : IDisposable 
    {       
        

        public delegate void ProgressHandler(Status status, int percent, uint StDfuPrtErrorCode);

        unsafe DFUThreadContext* m_pDfuContext = null;
        unsafe void * m_hImage = null;
        unsafe void * m_hBufferedImage = null;
        unsafe MAPPING * m_pMapping = null;
        Byte m_target;
        UInt32 m_operation;
        int m_erasingFlash;
        System.Threading.Timer m_pollTimer;
        TimerCallback m_timerCallback;
        ProgressHandler m_progressHandler;

        public void SetProgressHandler(ProgressHandler handler)
        {
            m_progressHandler = handler;
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                CleanUpDfu();
            }
        }

        public void Dispose()
        {
            // Normal cleanup
            Dispose(true);
            
            GC.SuppressFinalize(this);

        }
    }
}
