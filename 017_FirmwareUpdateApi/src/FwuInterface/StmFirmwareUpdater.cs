/*
 * Drives a firmware update of a USB device through the StDfuApi library, reporting each step
 * through ProgressChanged. Construction runs Initialize, which checks the firmware file and
 * unpacks a .zip container to a temp folder, where it requires exactly one .dfu file. It then
 * reads the update-mode product id and current version from the device and validates the file,
 * leaving the result in preconditionStatus. StartUpdate starts the download at once if a device
 * with that vendor and product id is already present. Otherwise it commands the device to switch
 * modes and polls for it on a self-rearming five-second timer. Library callbacks in OnProgress
 * turn into events, and every ending outcome calls Cleanup, so one instance serves a single
 * attempt.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using MelbeTra;
using StDfuWrapper;

namespace FwuInterface
{
    /// <summary>
    /// ST firmware updater class
    /// </summary>
    public class StmFirmwareUpdater : IFirmwareUpdater, IDisposable
    {
        /// <summary>
        /// Vendor id used for every presence check, path lookup, validation and update call;
        /// together with fwUpdateModePid it identifies the device while in update mode.
        /// </summary>
        private const int UsbVendorId = 0x0B0E;

        /// <summary>
        /// Stays null when built from a RecoverableDevice and is set to null by Cleanup; without it
        /// StartUpdate cannot send the mode-switch command.
        /// </summary>
        private IFenlarioHidDevice device;
        private string firmwareFile;
        /// <summary>
        /// Set only when the firmware file was a .zip; Cleanup deletes the folder and clears this
        /// field.
        /// </summary>
        private string unzipTempFolder;
        private PreconditionStatusCode preconditionStatus;
        /// <summary>
        /// Product id the device reports in update mode, taken from the RecoverableDevice or read
        /// from the device parameter in Initialize.
        /// </summary>
        private int fwUpdateModePid;
        /// <summary>
        /// Counts polling ticks that found no device; StartUpdate resets it to 0.
        /// </summary>
        private int dfuModeDetectionRetryCount;
        /// <summary>
        /// Holds the ReturnCode or library error code of the most recent failure and is exposed
        /// through LibraryErrorCode; it stays 0 until a failure.
        /// </summary>
        private int lastStmErrorCode;
        private Version currentFirmwareVersion;

        /// <summary>
        /// One-shot timer used for polling: created in Initialize without a due time and armed by
        /// StartUpdate, after which each tick re-arms it.
        /// </summary>
        private Timer timerDfuDeviceDetection;
        /// <summary>
        /// Created in Initialize only when the file and device checks pass; Cleanup sets it to
        /// null, which the tick handler checks for.
        /// </summary>
        private StDfuApi stDfuApi;

        /// <summary>
        /// Occurs when firware update progress changed
        /// </summary>
        public event FirmwareUpdateProgressHandler ProgressChanged;

        /// <summary>
        /// StartUpdate runs only from Ready; it sets Started and then Downloading once the library
        /// accepts the file, and OnProgress sets Done after the boot to normal mode. Cleanup never
        /// resets the state, so an instance cannot be restarted.
        /// </summary>
        private enum StmDfuState { Ready, Started, Downloading, Done };
        private StmDfuState currentState;

        /// <summary>
        /// Initialize takes the current firmware version and the update-mode product id from this
        /// device.
        /// </summary>
        internal StmFirmwareUpdater(IFenlarioHidDevice device, string firmwareFile)
        {
            if (device == null)
            {
                throw new ArgumentNullException("device");
            }
            if (firmwareFile == null)
            {
                throw new ArgumentNullException("firmwareFile");
            }

            this.device = device;
            this.firmwareFile = firmwareFile;
            Initialize();
        }

        /// <summary>
        /// The device field stays null here, so StartUpdate can only proceed if the device is
        /// already present in update mode.
        /// </summary>
        internal StmFirmwareUpdater(RecoverableDevice device, string firmwareFile)
        {
            if (device == null)
            {
                throw new ArgumentNullException("device");
            }
            if (firmwareFile == null)
            {
                throw new ArgumentNullException("firmwareFile");
            }

            this.firmwareFile = firmwareFile;
            fwUpdateModePid = device.FirmwareUpdateModeUsbProductId;
            Initialize();
        }

        public PreconditionStatusCode PreconditionStatus
        {
            get { return preconditionStatus; }
        }

        public Version FirmwareFileVersion
        {
            // No file version is reported for ST firmware.
            get { return null; }
        }

        public Version DeviceFirmwareVersion 
        {
            get { return currentFirmwareVersion; }
        }

        public int LanguageCode { get; set; }

        public int LanguagePackRegion { get; set; }

        public BuildVectorInfo BuildVectorInfo
        {
            get { return null; }
        }

        public bool IsFirmwareUpToDate
        {
            // Always false, so Initialize never sets FirmwareAlreadyUpdated.
            get { return false; }
        }

        public bool SkipSubtargetUpdateIfUpToDate { get; set; }

        public bool CreateLogFile { get; set; }

        public bool IsCustomDriverRequired
        {
            get { return true; }
        }

        public bool IsAdminRightsRequiredForDriverInstallation
        {
            get { return false; }
        }

        public bool AllowNoDockedHeadset { get; set; }

        public bool HeadsetMustBeUndockedBeforeRecovery
        {
            get { return false; }
        }

        /// <summary>
        /// Gets the firmware update duration in seconds
        /// </summary>
        public int FirmwareUpdateDurationInSeconds
        {
            get
            {
                // Returns 0 when there is no device (including after Cleanup), the parameter is
                // unsupported, or reading it throws.
                if (device != null && device.IsParameterSupported(DeviceParameter.FIRMWARE_UPDATE_DURATION_SECS))
                {
                    try
                    {
                        return device.GetIntegerParameter(DeviceParameter.FIRMWARE_UPDATE_DURATION_SECS);
                    }
                    catch (Exception ex)
                    {
                        Trace.WriteLine("Get FIRMWARE_UPDATE_DURATION_SECS exception: " + ex.Message);
                    }
                }
                return 0;
            }
        }

        public int LibraryErrorCode
        {
            get { return lastStmErrorCode; }
        }

        public bool StartUpdate()
        {
            // Reset before any check so each polling run starts counting from zero.
            dfuModeDetectionRetryCount = 0;

            // A second call is always rejected and overwrites preconditionStatus with
            // RangeOrUsageError. A running attempt in Started or Downloading is left alone, while
            // any other state calls Cleanup.
            if (currentState != StmDfuState.Ready)
            {
                preconditionStatus = PreconditionStatusCode.RangeOrUsageError;
                if (ProgressChanged != null)
                {
                    ProgressChanged(0, FirmwareUpdateProgressStatus.None, true, "New instance required to start firmware update again");
                }
                if (currentState != StmDfuState.Started && currentState != StmDfuState.Downloading)
                {
                    Cleanup();
                }
                return false;
            }

            // Set before the precondition check, so even a call that fails on preconditions blocks
            // a later retry on the same instance.
            currentState = StmDfuState.Started;

            // FirmwareAlreadyUpdated is let through, so the update proceeds anyway. On a fresh
            // instance, passing this check means Initialize completed, so stDfuApi and the timer
            // exist.
            if (preconditionStatus != PreconditionStatusCode.Ok && preconditionStatus != PreconditionStatusCode.FirmwareAlreadyUpdated)
            {
                if (ProgressChanged != null)
                {
                    ProgressChanged(0, FirmwareUpdateProgressStatus.None, true, "Preconditions are not fulfilled");
                }
                Cleanup();
                return false;
            }

            // Fast path when the device is already in update mode. If no path is found, the code
            // falls through to the mode-switch command.
            if (UsbUtilities.IsUsbDevicePresent(UsbVendorId, fwUpdateModePid))
            {
                string usbDevicePath = stDfuApi.GetUsbDevicePath(UsbVendorId, fwUpdateModePid);

                if (usbDevicePath != null)
                {
                    // On success the download runs in the library, and its progress arrives later
                    // through OnProgress.
                    ReturnCode ret = stDfuApi.FirmwareUpdate(UsbVendorId, fwUpdateModePid, usbDevicePath, firmwareFile);
                    if (ret == ReturnCode.StDfuOk)
                    {
                        currentState = StmDfuState.Downloading;
                        if (ProgressChanged != null)
                        {
                            ProgressChanged(0, FirmwareUpdateProgressStatus.DownloadingData, false, "Device detected in firmware update mode");
                        }
                    }
                    else
                    {
                        Trace.WriteLine(string.Format("ST firmware update failed - error code: {0}", ret));

                        lastStmErrorCode = (int) ret;
                        if (ProgressChanged != null)
                        {
                            ProgressChanged(0, FirmwareUpdateProgressStatus.DownloadingDataFailed, true, "Failed to start firmware update");
                        }
                        Cleanup();
                        return false;
                    }

                    // True means the update was started, not that it finished; completion is
                    // reported through ProgressChanged.
                    return true;
                }
            }

            // Without a device object there is no way to request the mode switch, so the attempt
            // ends here.
            if (device == null)
            {
                if (ProgressChanged != null)
                {
                    ProgressChanged(0, FirmwareUpdateProgressStatus.NoCompatibleDeviceFound, true, "No compatible device found");
                }
                Cleanup();
                return false;
            }

            try
            {
                // Any exception from the command ends the attempt with EnterFirmwareModeFailed.
                device.SendCommand(Command.NORMAL_MODE_TO_FIRMWARE_UPDATE_MODE);
            }
            catch (Exception)
            {
                if (ProgressChanged != null)
                {
                    ProgressChanged(0, FirmwareUpdateProgressStatus.EnterFirmwareModeFailed, true, "Enter firmware update mode command failed");
                }

                Cleanup();
                return false;
            }

            if (ProgressChanged != null)
            {
                ProgressChanged(0, FirmwareUpdateProgressStatus.EnteringFirmwareMode, false, "Switching device to firmware update mode");
            }

            // First poll after 5 seconds with no period; each tick re-arms the timer itself, so
            // polling continues until the device is found, an error occurs or the retry limit is
            // hit.
            timerDfuDeviceDetection.Change(5000, Timeout.Infinite);

            return true;
        }

        /// <summary>
        /// Call after reconnect to indicate completion of firmware update.
        /// </summary>
        /// <param name="device"></param>
        public bool OnDeviceAttachedAfterUpdate(IFenlarioHidDevice device)
        {
            // Completion is reported from OnProgress, so this ignores its argument and always
            // returns true.
            return true;
        }

        private void Initialize()
        {
            // Each failing step below sets preconditionStatus before returning; all except the
            // missing-file case also call Cleanup, which clears firmwareFile.
            currentState = StmDfuState.Ready;

            // 1. Check if firmware file exists
            if (!File.Exists(firmwareFile))
            {
                preconditionStatus = PreconditionStatusCode.FileNotFound;
                return;
            }

            // 2. Extract firmware if needed
            if (firmwareFile.EndsWith(".zip", StringComparison.InvariantCultureIgnoreCase))
            {
                // GUID in "N" format (32 hex digits, no hyphens) gives each instance its own
                // folder.
                unzipTempFolder = Path.Combine(Path.GetTempPath(), "FenlarioTempFiles" + Guid.NewGuid().ToString("N"));
                try
                {
                    if (Directory.Exists(unzipTempFolder))
                    {
                        // Clears a leftover folder of the same name before extracting into it.
                        FileUtilities.DeleteFolder(unzipTempFolder);
                    }

                    var dirInfo = Directory.CreateDirectory(unzipTempFolder);
                    ZipTool.Unzip(firmwareFile, unzipTempFolder);

                    // GetFiles searches only the top level of the extracted folder, so a .dfu file
                    // inside a subfolder is not found.
                    var files = dirInfo.GetFiles("*.dfu");
                    if (files.Length != 1)
                    {
                        // If there are none or more than 1 file in the container, we are done
                        preconditionStatus = PreconditionStatusCode.FileNotFound;
                        Cleanup();
                        return;
                    }

                    // From here on firmwareFile points into the temp folder, which must survive
                    // until the update ends; Cleanup deletes it.
                    firmwareFile = files[0].FullName; 
                }
                catch (Exception)
                {
                    // Covers any exception from creating the folder, unzipping or listing files.
                    preconditionStatus = PreconditionStatusCode.FileExtractionFailed;
                    Cleanup();
                    return;
                }
            }

            // 3. Check device (if argument is device)
            if (device != null)
            {
                // Skip file version check

                currentFirmwareVersion = device.FirmwareVersion;

                try
                {
                    // Overwrites the product id only for the live-device constructor; for a
                    // RecoverableDevice it was already set.
                    fwUpdateModePid = device.GetIntegerParameter(DeviceParameter.FIRMWARE_UPDATE_MODE_PID);
                }
                catch (Exception)
                {
                    preconditionStatus = PreconditionStatusCode.CheckCompatibilityFailed;
                    Cleanup();
                    return;
                }
            }

            timerDfuDeviceDetection = new Timer(TimerDfuDeviceDetectionTick);
            stDfuApi = new StDfuApi();
            // The library reports erase, download and completion through OnProgress.
            stDfuApi.SetProgressHandler(OnProgress);

            // 4. Check dfu file, type and version
            bool isValid = IsValidDfuFile();
            // IsValidDfuFile has already set preconditionStatus to the failure reason.
            if (!isValid)
            {
                Cleanup();
                return;
            }

            // Because IsFirmwareUpToDate is always false, this always stores Ok.
            preconditionStatus = IsFirmwareUpToDate ? PreconditionStatusCode.FirmwareAlreadyUpdated : PreconditionStatusCode.Ok;
        }

        private bool IsValidDfuFile()
        {
            preconditionStatus = PreconditionStatusCode.Ok;
            // Maps the library's validation result to a precondition code; any code not listed
            // below is treated as CompatibilityMismatch, so only StDfuOk yields true.
            ReturnCode ret = stDfuApi.ValidateFirmwareFile(UsbVendorId, fwUpdateModePid, firmwareFile);
            switch (ret)
            {
                case ReturnCode.StDfuOk:
                    {
                        preconditionStatus = PreconditionStatusCode.Ok;
                    }
                    break;
                case ReturnCode.StDfuInvalidFile:
                    {
                        preconditionStatus = PreconditionStatusCode.CompatibilityMismatch;
                    }
                    break;
                case ReturnCode.StDfuDriverProblem:
                    {
                        preconditionStatus = PreconditionStatusCode.DriverProblemSuspected;
                    }
                    break;
                case ReturnCode.StDfuFileNotFound:
                    {
                        preconditionStatus = PreconditionStatusCode.FileNotFound;
                    }
                    break;
                default:
                    {
                        preconditionStatus = PreconditionStatusCode.CompatibilityMismatch;
                    }
                    break;
            }

            return preconditionStatus == PreconditionStatusCode.Ok;
        }

        private void OnProgress(Status status, int percent, uint stErrorCode)
        {
            // Erasing and FirmwareUpdate pass the library percentage through unchanged. Every
            // failure status records the library error code and then calls Cleanup.
            Trace.WriteLine(string.Format("StmFirmwareUpdater.OnProgress: {0} {1}%", status, percent));

            switch (status)
            {
                case Status.StatusErasing:

                    if(ProgressChanged!=null)
                    {
                        ProgressChanged(percent, FirmwareUpdateProgressStatus.Erasing, false, "Erasing old firmware");
                    }
                    
                    break;
                case Status.StatusFirmwareUpdate:

                    if (ProgressChanged != null)
                    {
                        ProgressChanged(percent, FirmwareUpdateProgressStatus.UpdatingFirmware, false, "Updating firmware");
                    }
                    break;
                case Status.StatusFirmwareUpToDate:
                    {
                        // After this have to wait few ms before normal reset
                        if (ProgressChanged != null)
                        {
                            ProgressChanged(100, FirmwareUpdateProgressStatus.ReturningToNormalMode, false, "Returning device to normal mode");
                        }

                        // Blocks the thread that delivered this callback for half a second before
                        // rebooting.
                        Thread.Sleep(500);

                        // stDfuApi is still set here because Cleanup is called only after this
                        // point on this path.
                        ReturnCode ret = stDfuApi.BootNormal();
                        if (ret != ReturnCode.StDfuOk)
                        {
                            lastStmErrorCode = (int)ret;
                            if (ProgressChanged != null)
                            {
                                ProgressChanged(0, FirmwareUpdateProgressStatus.ReturnToNormalModeFailed, true, "Failed to return to normal mode");
                            }

                            Cleanup();
                            return;
                        }

                        // Set before Cleanup, so a later StartUpdate sees Done and is rejected.
                        currentState = StmDfuState.Done;

                        // 100% - Done
                        if (ProgressChanged != null)
                        {
                            ProgressChanged(100, FirmwareUpdateProgressStatus.Done, true, "Update completed");
                        }
                        Cleanup();
                    }
                    break;
                case Status.StatusErasingFailed:
                    {
                        // The library's own error code is kept for LibraryErrorCode rather than a
                        // ReturnCode.
                        lastStmErrorCode = (int)stErrorCode;
                        if (ProgressChanged != null)
                        {
                            ProgressChanged(0, FirmwareUpdateProgressStatus.EraseFailed, true, "Failed to erase flash");
                        }
                        Cleanup();
                    }
                    break;
                case Status.StatusDownLoadFailed:
                    {
                        lastStmErrorCode = (int)stErrorCode;
                        if (ProgressChanged != null)
                        {
                            ProgressChanged(0, FirmwareUpdateProgressStatus.Failed, true, "Update failed");
                        }
                        Cleanup();
                    }
                    break;
                case Status.StatusFailed:
                    {
                        Trace.WriteLine("OnSTM32Progress: stErrorCode=" + stErrorCode);
                        lastStmErrorCode = (int)stErrorCode;
                        if (ProgressChanged != null)
                        {
                            ProgressChanged(0, FirmwareUpdateProgressStatus.Failed, true, "Update failed");
                        }
                        Cleanup();
                    }
                    break;
                default:
                    {
                        // Any status not handled above is treated as a failure.
                        Trace.WriteLine("OnSTM32Progress: stErrorCode=" + stErrorCode);
                        lastStmErrorCode = (int)stErrorCode;
                        if (ProgressChanged != null)
                        {
                            ProgressChanged(0, FirmwareUpdateProgressStatus.Failed, true, "Update failed");
                        }
                        Cleanup();
                    }
                    break;
            }
        }

        private void TimerDfuDeviceDetectionTick(object state)
        {
            // Runs on a thread-pool thread when the one-shot timer fires.
            Trace.WriteLine("TimerDfuDeviceDetectionTick called");

            // Reads the field once so the null check and the calls below use the same reference,
            // even if Cleanup clears the field meanwhile.
            StDfuApi api = stDfuApi;
            if (api == null)
            {
                return;
            }

            // While a driver installation is in progress the tick only reports waiting and
            // re-arms; it does not count toward the timeout.
            if (UsbUtilities.IsDriverInstallationInProgress())
            {
                if (ProgressChanged != null)
                {
                    ProgressChanged(0, FirmwareUpdateProgressStatus.WaitingForDriver, false, "Loading firmware update driver");
                }
            }
            else
            {
                if (UsbUtilities.IsUsbDevicePresent(UsbVendorId, fwUpdateModePid))
                {
                    // Same detection and start sequence as the StartUpdate fast path.
                    string usbDevicePath = api.GetUsbDevicePath(UsbVendorId, fwUpdateModePid);

                    if (usbDevicePath != null)
                    {
                        ReturnCode ret = api.FirmwareUpdate(UsbVendorId, fwUpdateModePid, usbDevicePath, firmwareFile);
                        if (ret == ReturnCode.StDfuOk)
                        {
                            currentState = StmDfuState.Downloading;
                            if (ProgressChanged != null)
                            {
                                ProgressChanged(0, FirmwareUpdateProgressStatus.DownloadingData, false, "Device detected in firmware update mode");
                            }
                        }
                        else
                        {
                            Trace.WriteLine(string.Format("ST firmware update failed - error code: {0}", ret));

                            lastStmErrorCode = (int)ret;
                            if (ProgressChanged != null)
                            {
                                ProgressChanged(0, FirmwareUpdateProgressStatus.DownloadingDataFailed, true, "Failed to start firmware update");
                            }
                            Cleanup();
                        }
                        // Returns without re-arming: on success the library now drives progress,
                        // and on failure Cleanup has already disposed the timer.
                        return;
                    }
                }

                if (ProgressChanged != null)
                {
                    ProgressChanged(0, FirmwareUpdateProgressStatus.CheckIfDeviceInFirmwareMode, false, "Detecting device in firmware update mode");
                }

                // Timeout after approximately 1 minute
                dfuModeDetectionRetryCount++;
                if (dfuModeDetectionRetryCount > 10)
                {
                    Trace.WriteLine("Device detection in FW update mode timeout");
                    if (ProgressChanged != null)
                    {
                        ProgressChanged(0, FirmwareUpdateProgressStatus.NoCompatibleDeviceFound, true, "Device not detected in firmware update mode");
                    }

                    Cleanup();
                    return;
                }
            }

            // The timer may have been disposed by a concurrent Cleanup; Change then throws
            // ObjectDisposedException, which is ignored so polling simply stops.
            Timer timer = timerDfuDeviceDetection;
            if (timer != null)
            {
                try
                {
                    timer.Change(5000, Timeout.Infinite);
                }
                catch (ObjectDisposedException) { }
            }
        }

        private void Cleanup()
        {
            // Disposing the timer stops further polling; setting the field to null makes later
            // Cleanup calls skip this step.
            if (timerDfuDeviceDetection != null)
            {
                timerDfuDeviceDetection.Dispose();
                timerDfuDeviceDetection = null;
            }

            // Clearing these makes FirmwareUpdateDurationInSeconds return 0 and makes a pending
            // tick exit early; currentState is left as is.
            device = null;
            firmwareFile = null;
            stDfuApi = null;

            if (unzipTempFolder != null)
            {
                if (Directory.Exists(unzipTempFolder))
                {
                    try
                    {
                        // Deletion errors are ignored so Cleanup never throws out of a callback or
                        // Dispose.
                        FileUtilities.DeleteFolder(unzipTempFolder);
                    }
                    catch { }
                }
                unzipTempFolder = null;
            }
        }

        // IDisposable.Dispose
        public void Dispose()
        {
            // Repeated calls are harmless because Cleanup checks or clears each field it touches.
            Cleanup();
        }

    }
}
