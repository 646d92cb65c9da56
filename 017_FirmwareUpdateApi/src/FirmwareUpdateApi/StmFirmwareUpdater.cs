/*
 * Drives a firmware update through the StDfuApi library for a device that must first be switched
 * into its firmware-update USB mode. Construction runs Initialize, which checks the firmware file,
 * reads the update-mode product id, creates the detection timer and the StDfuApi with OnProgress
 * as its progress callback, and records a precondition status. StartUpdate either starts the
 * download at once when the update-mode device is already on USB, or tells the device to enter
 * that mode and lets a one-shot timer poll for it. Library progress then arrives in OnProgress,
 * which forwards it to ProgressChanged and ends by booting the device back to normal. Failures and
 * completion of a running update end in Cleanup, which drops the timer, device, file and library
 * references, so an instance runs at most one update.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using FwBuildVectorReader;
using StDfuWrapper;

namespace FirmwareUpdateApi
{
    public class StmFirmwareUpdater : IFirmwareUpdater, IDisposable
    {
        /// <summary>
        /// Lifecycle of one instance: Ready after construction, Started once StartUpdate accepts
        /// the call, Downloading after the library accepts the transfer, and Done after the device
        /// boots back to normal. Nothing sets it back to Ready, so a second StartUpdate is refused.
        /// </summary>
        private enum StmDfuState
        {
            Ready,
            Started,
            Downloading,
            Done
        }

        /// <summary>
        /// Null for instances built from an IRecoverableDevice and after Cleanup; StartUpdate can
        /// then only use a device that is already present in update mode.
        /// </summary>
        private IDevice device;
        private string firmwareFile;
        private string unzipTempFolder;
        private PreconditionStatusCode preconditionStatus;
        /// <summary>
        /// Product id the device reports while in firmware-update mode; it is paired with the fixed
        /// id 2830 in every USB lookup and library call.
        /// </summary>
        private int fwUpdateModePid;
        /// <summary>
        /// Number of detection ticks that did not find the update-mode device; reset by StartUpdate
        /// and checked against 10 in TimerDfuDeviceDetectionTick.
        /// </summary>
        private int dfuModeDetectionRetryCount;
        /// <summary>
        /// Last failing library return code or status error code, exposed through LibraryErrorCode;
        /// successful steps leave it unchanged.
        /// </summary>
        private int lastStmErrorCode;
        private Version currentFirmwareVersion;
        /// <summary>
        /// Created idle in Initialize, armed only by StartUpdate and by each tick re-arming it, and
        /// disposed by Cleanup.
        /// </summary>
        private Timer timerDfuDeviceDetection;
        private StDfuApi stDfuApi;
        private StmDfuState currentState;

        #region Public Properties

        /// <summary>
        /// A user defined language code.
        /// </summary>
        public int LanguageCode { get; set; }

        /// <summary>
        /// Language region.
        /// Default value is 0.
        /// </summary>
        public int LanguagePackRegion { get; set; }

        /// <summary>
        /// Tune Pack region.
        /// Default value is 0.
        /// </summary>
        public int TunePackRegion { get; set; }

        /// <summary>
        /// Event handler for update in progress.
        /// </summary>
        public event FirmwareUpdateProgressHandler ProgressChanged;

        /// <summary>
        /// Get the precondition status of the update.
        /// </summary>
        public PreconditionStatusCode PreconditionStatus
        {
            // Set by Initialize and IsValidDfuFile, and overwritten with InvalidState when
            // StartUpdate is called on an instance that has already been used.
            get { return preconditionStatus; }
        }

        /// <summary>
        /// Get the version of the firmware file to be updated.
        /// </summary>
        public Version FirmwareFileVersion
        {
            get { return null; }
        }

        /// <summary>
        /// Get the current firmware version on the device.
        /// </summary>
        public Version DeviceFirmwareVersion
        {
            get { return currentFirmwareVersion; }
        }

        /// <summary>
        /// Get build vector information 
        /// </summary>
        public FirmwareBuildVector BuildVectorInfo
        {
            get { return null; }
        }

        /// <summary>
        /// Get the flag indicating if the device firmware is up to date.
        /// </summary>
        public bool IsFirmwareUpToDate
        {
            get { return false; }
        }

        /// <summary>
        /// Set the firmware updater to update, even if it is not necessary.
        /// Default value is false.
        /// </summary>
        public bool SkipSubtargetUpdateIfUpToDate { get; set; }

        /// <summary>
        /// Create log file for any Updater API internal logs.
        /// </summary>
        public bool CreateLogFile { get; set; }

        /// <summary>
        /// Get library error code
        /// </summary>
        public int LibraryErrorCode
        {
            get { return lastStmErrorCode; }
        }

        /// <summary>
        /// Get the flag indicating if this instance requires a custom MS updater driver to be installed 
        /// </summary>
        public bool IsCustomDriverRequired
        {
            get { return true; }
        }
        
        /// <summary>
        /// Get the flag indicating if admin rights are required to install Updater driver
        /// </summary>
        public bool IsAdminRightsRequiredForDriverInstallation
        {
            get { return false; }
        }

        /// <summary>
        /// Should this instance continue with update process even if no docked headset found
        /// </summary>
        public bool AllowNoDockedHeadset { get; set; }

        /// <summary>
        /// Flag indicating if headset must be undocked before headset recovery
        /// </summary>
        public bool HeadsetMustBeUndockedBeforeRecovery
        {
            get { return false; }
        }

        #endregion

        #region Constructor

        /// <summary>
        /// Constructor that takes device to be updated and dfu file name as input
        /// </summary>
        /// <param name="device"></param>
        /// <param name="firmwareFile"></param>
        internal StmFirmwareUpdater(IDevice device, string firmwareFile)
        {
            if (device == null)
            {
                throw new ArgumentNullException("device");
            }
            if (firmwareFile == null)
            {
                throw new ArgumentNullException("firmwareFile");
            }
            // Initialize reads the version and the update-mode product id from this device, so the
            // field must be assigned before it runs.
            this.device = device;
            this.firmwareFile = firmwareFile;
            Initialize();
        }

        /// <summary>
        /// constructor that takes recoverable device as input 
        /// </summary>
        /// <param name="device"></param>
        /// <param name="firmwareFile"></param>
        internal StmFirmwareUpdater(IRecoverableDevice device, string firmwareFile)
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
            // The product id is read here because this device is not stored; Initialize skips its
            // device branch when the field is null.
            fwUpdateModePid = device.FirmwareUpdateModeProductId;
            Initialize();
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Start update process asynchronously, notification 
        /// </summary>
        /// <returns>true/false</returns> 
        public bool StartUpdate()
        {
            // Reset first so a detection sequence begun by this call starts counting from zero.
            dfuModeDetectionRetryCount = 0;

            if (currentState != StmDfuState.Ready)
            {
                preconditionStatus = PreconditionStatusCode.InvalidState;
                if (ProgressChanged != null)
                {
                    ProgressChanged(0, FirmwareUpdateProgressStatus.ErrorInvalidState, true, "New instance required to start firmware update again");
                }
                // Only a Done instance is cleaned up here. A Started or Downloading one still has
                // an update running on the timer or in the library, so its resources are left
                // alone.
                if (currentState != StmDfuState.Started && currentState != StmDfuState.Downloading)
                {
                    Cleanup();
                }
                return false;
            }
            
            // Claimed before the precondition check, so even a call that fails below leaves the
            // instance unable to start another update.
            currentState = StmDfuState.Started;

            // An already up-to-date firmware does not block the update; only other statuses abort.
            // When Initialize stopped early because the file was missing, stDfuApi and the timer
            // were never created, and this check returns before they are used.
            if (preconditionStatus != PreconditionStatusCode.Ok && preconditionStatus != PreconditionStatusCode.FirmwareAlreadyUpToDate)
            {
                if (ProgressChanged != null)
                {
                    ProgressChanged(0, FirmwareUpdateProgressStatus.ErrorInvalidState, true, "Preconditions are not fulfilled");
                }
                Cleanup();
                return false;
            }

            // if in dfu mode, start firmware update
            if (UsbUtilities.IsUsbDevicePresent(2830, fwUpdateModePid))
            {
                // This is the fast path: the device is already in update mode, so the download
                // starts at once and no timer is armed. If the path lookup returns null, control
                // falls through to the switching path below.
                string devicePath = stDfuApi.GetUsbDevicePath(2830, fwUpdateModePid);
                if (devicePath != null)
                {
                    // Success here only means the library accepted the transfer; its progress and
                    // final outcome arrive later through OnProgress.
                    ReturnCode result = stDfuApi.FirmwareUpdate(2830, fwUpdateModePid, devicePath, firmwareFile);
                    if (result == ReturnCode.Success)
                    {
                        currentState = StmDfuState.Downloading;
                        if (ProgressChanged != null)
                        {
                            ProgressChanged(0, FirmwareUpdateProgressStatus.DfuModeDetected, false, "Device detected in firmware update mode");
                        }
                    }
                    else
                    {
                        Trace.WriteLine(string.Format("ST firmware update failed - error code: {0}", result));
                        lastStmErrorCode = (int)result;
                        if (ProgressChanged != null)
                        {
                            ProgressChanged(0, FirmwareUpdateProgressStatus.ErrorFailedToStart, true, "Failed to start firmware update");
                        }
                        Cleanup();
                        return false;
                    }
                    return true;
                }
            }

            // Only a recoverable-device instance gets here with a null device, because every
            // earlier Cleanup also leaves a precondition status that fails the check above.
            if (device == null)
            {
                if (ProgressChanged != null)
                {
                    ProgressChanged(0, FirmwareUpdateProgressStatus.ErrorDeviceNotFound, true, "No compatible device found");
                }
                Cleanup();
                return false;
            }

            try
            {
                // Any exception from the device counts as a failure to switch, and the exception
                // itself is discarded.
                device.EnterFwUpdateMode();
            }
            catch (Exception)
            {
                if (ProgressChanged != null)
                {
                    ProgressChanged(0, FirmwareUpdateProgressStatus.ErrorFailedToSwitchToDfu, true, "Enter firmware update mode command failed");
                }
                Cleanup();
                return false;
            }

            if (ProgressChanged != null)
            {
                ProgressChanged(0, FirmwareUpdateProgressStatus.SwitchingDeviceToDfuMode, false, "Switching device to firmware update mode");
            }

            // start timer for subsequent steps 
            timerDfuDeviceDetection.Change(5000, Timeout.Infinite);

            // True only means switching was requested. The first detection tick runs about 5000 ms
            // later, and success or failure is reported through ProgressChanged.
            return true;
        }

        /// <summary>
        /// release all acquired resources
        /// </summary>
        public void Dispose()
        {
            // This can run more than once, since Cleanup null-checks the timer and the folder
            // before releasing them.
            Cleanup();
        }

        #endregion Public Methods

        #region Private Methods

        private void Initialize()
        {
            // Set before any check so the instance is Ready even when a precondition fails;
            // StartUpdate then rejects it through preconditionStatus rather than through the
            // state.
            currentState = StmDfuState.Ready;
            // check if the firmware file exists
            if (!File.Exists(firmwareFile))
            {
                // This returns before the timer and StDfuApi exist; StartUpdate never reaches them
                // because this status fails its precondition check.
                preconditionStatus = PreconditionStatusCode.InvalidParameter;
                return;
            }
            if (device != null)
            {
                currentFirmwareVersion = device.FirmwareVersion;
                try
                {
                    // Reading the product id may throw for devices that cannot be updated, and
                    // that case becomes UpdateNotSupported.
                    fwUpdateModePid = device.FirmwareUpdateModeProductId;
                }
                catch (Exception)
                {
                    preconditionStatus = PreconditionStatusCode.UpdateNotSupported;
                    Cleanup();
                    return;
                }
            }
            // The single-argument constructor leaves the timer unscheduled until StartUpdate calls
            // Change.
            timerDfuDeviceDetection = new Timer(TimerDfuDeviceDetectionTick);
            stDfuApi = new StDfuApi();
            // From here on, library progress reaches ProgressChanged only through OnProgress.
            stDfuApi.SetProgressHandler(OnProgress);

            // An invalid file releases the library and the timer at once; the status set by
            // IsValidDfuFile is what StartUpdate later checks.
            if (!IsValidDfuFile())
            {
                Cleanup();
                return;
            }

            // Both outcomes pass StartUpdate's precondition check.
            preconditionStatus = IsFirmwareUpToDate ? PreconditionStatusCode.FirmwareAlreadyUpToDate : PreconditionStatusCode.Ok;
        }

        private bool IsValidDfuFile()
        {
            // Reset first so the return value depends only on this validation.
            preconditionStatus = PreconditionStatusCode.Ok;

            // Validation uses the update-mode product id, so fwUpdateModePid must already be set,
            // which both constructors and Initialize do before this call.
            ReturnCode result = stDfuApi.ValidateFirmwareFile(2830, fwUpdateModePid, firmwareFile);
            if (result == ReturnCode.Success)
            {
                preconditionStatus = PreconditionStatusCode.Ok;
            }
            else if (result == ReturnCode.InvalidImageFormat)
            {
                preconditionStatus = PreconditionStatusCode.FirmwareImageNotSupported;
            }
            else if (result == ReturnCode.DeviceNotFound)
            {
                preconditionStatus = PreconditionStatusCode.DevicePidUnknown;
            }
            else if (result == ReturnCode.InvalidParameter)
            {
                preconditionStatus = PreconditionStatusCode.InvalidParameter;
            }
            else
            {
                // Any library code not matched above is reported the same way as
                // InvalidImageFormat.
                preconditionStatus = PreconditionStatusCode.FirmwareImageNotSupported;
            }

            return (preconditionStatus == PreconditionStatusCode.Ok);
        }

        /// <summary>
        /// STM DFU progress handler routine
        /// </summary>
        /// <param name="status"></param>
        /// <param name="percent"></param>
        /// <param name="stErrorCode"></param>
        private void OnProgress(Status status, int percent, uint stErrorCode)
        {
            // Called by StDfuApi after FirmwareUpdate has started the transfer. Percent is
            // forwarded only for the erase and write phases, while terminal reports use 100 or 0.
            Trace.WriteLine(string.Format("StmFirmwareUpdater.OnProgress: {0} {1}%", status, percent));

            switch (status)
            {
                case Status.ErasingOldFirmware:
                    if (ProgressChanged != null)
                    {
                        ProgressChanged(percent, FirmwareUpdateProgressStatus.DfuErasingOldFirmware, false, "Erasing old firmware");
                    }
                    break;

                case Status.UpdatingFirmware:
                    if (ProgressChanged != null)
                    {
                        ProgressChanged(percent, FirmwareUpdateProgressStatus.DfuUpdatingFirmware, false, "Updating firmware");
                    }
                    break;

                case Status.WrappingDone:
                    if (ProgressChanged != null)
                    {
                        // WrappingDone is the only success outcome. The device is told to boot
                        // normally, and only if that succeeds is the update marked Done.
                        ProgressChanged(100, FirmwareUpdateProgressStatus.WaitingForDeviceToExitDfu, false, "Returning device to normal mode");
                    }
                    // Give device time to enter normal mode before send the BootNormal command to avoid an TimeOut error response from device.
                    Thread.Sleep(500);
                    ReturnCode ret = stDfuApi.BootNormal();
                    if (ret != ReturnCode.Success)
                    {
                        // On failure the state stays Downloading, but Cleanup still releases
                        // everything, so the instance cannot be reused.
                        lastStmErrorCode = (int)ret;
                        if (ProgressChanged != null)
                        {
                            ProgressChanged(0, FirmwareUpdateProgressStatus.ErrorFailedToExitDfu, true, "Failed to return to normal mode");
                        }
                        Cleanup();
                        return;
                    }
                    currentState = StmDfuState.Done;
                    if (ProgressChanged != null)
                    {
                        ProgressChanged(100, FirmwareUpdateProgressStatus.CompleteIndication, true, "Update completed");
                    }
                    // Resources are released only after the completion report has been raised.
                    Cleanup();
                    break;

                case Status.ErrorErasingOldFirmware:
                    // In the default unchecked context the uint code is cast without a check, so
                    // values above int.MaxValue appear negative in LibraryErrorCode; for example,
                    // 0x80000000 becomes -2147483648.
                    lastStmErrorCode = (int)stErrorCode;
                    if (ProgressChanged != null)
                    {
                        ProgressChanged(0, FirmwareUpdateProgressStatus.ErrorFailedToPerformErase, true, "Failed to erase flash");
                    }
                    Cleanup();
                    break;

                case Status.ErrorUpdatingFirmware:
                    lastStmErrorCode = (int)stErrorCode;
                    if (ProgressChanged != null)
                    {
                        ProgressChanged(0, FirmwareUpdateProgressStatus.ErrorFwUpdate, true, "Update failed");
                    }
                    Cleanup();
                    break;

                case Status.ErrorUnknown:
                    // ErrorUnknown and any unlisted status are handled the same way: the raw code
                    // is traced and stored, and the update is reported as failed.
                    Trace.WriteLine("OnSTM32Progress: stErrorCode=" + stErrorCode);
                    lastStmErrorCode = (int)stErrorCode;
                    if (ProgressChanged != null)
                    {
                        ProgressChanged(0, FirmwareUpdateProgressStatus.ErrorFwUpdate, true, "Update failed");
                    }
                    Cleanup();
                    break;

                default:
                    Trace.WriteLine("OnSTM32Progress: stErrorCode=" + stErrorCode);
                    lastStmErrorCode = (int)stErrorCode;
                    if (ProgressChanged != null)
                    {
                        ProgressChanged(0, FirmwareUpdateProgressStatus.ErrorFwUpdate, true, "Update failed");
                    }
                    Cleanup();
                    break;
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread about 5000 ms after it was armed, once per arming. While a
        /// driver install is in progress it only reports that and re-arms, without counting a
        /// retry, so the ten-retry limit applies only to ticks with no driver activity.
        /// </summary>
        private void TimerDfuDeviceDetectionTick(Object state)
        {
            Trace.WriteLine("TimerDfuDeviceDetectionTick called");

            if (UsbUtilities.IsDriverInstallationInProgress())
            {
                if (ProgressChanged != null)
                {
                    ProgressChanged(0, FirmwareUpdateProgressStatus.InstallingDfuModeDriver, false, "Loading firmware update driver");
                }
            }
            else
            {
                // Local copies keep the calls below from seeing null if Cleanup clears these
                // fields from another thread after this check.
                StDfuApi dfuApi = stDfuApi;
                string dfuFile = firmwareFile;
                // After Cleanup the tick returns without re-arming, and Cleanup has already
                // disposed the timer.
                if (dfuApi == null || dfuFile == null)
                {
                    return;
                }
                if (UsbUtilities.IsUsbDevicePresent(2830, fwUpdateModePid))
                {
                    // A device that is present but has no path is treated as not yet found, and
                    // the tick counts a retry.
                    string devicePath = dfuApi.GetUsbDevicePath(2830, fwUpdateModePid);
                    if (devicePath != null)
                    {
                        // This repeats the start sequence of StartUpdate's fast path. Whether it
                        // succeeds or fails, the tick returns without re-arming, so detection
                        // stops here.
                        ReturnCode result = dfuApi.FirmwareUpdate(2830, fwUpdateModePid, devicePath, dfuFile);
                        if (result == ReturnCode.Success)
                        {
                            currentState = StmDfuState.Downloading;
                            if (ProgressChanged != null)
                            {
                                ProgressChanged(0, FirmwareUpdateProgressStatus.DfuModeDetected, false, "Device detected in firmware update mode");
                            }
                        }
                        else
                        {
                            Trace.WriteLine(string.Format("ST firmware update failed - error code: {0}", result));
                            lastStmErrorCode = (int)result;
                            if (ProgressChanged != null)
                            {
                                ProgressChanged(0, FirmwareUpdateProgressStatus.ErrorFailedToStart, true, "Failed to start firmware update");
                            }
                            Cleanup();
                        }
                        return;
                    }
                }

                if (ProgressChanged != null)
                {
                    ProgressChanged(0, FirmwareUpdateProgressStatus.SearchingFirmwareUpdateMode, false, "Detecting device in firmware update mode");
                }
                // Example: if no device ever appears, ticks one through ten re-arm, and the
                // eleventh, roughly 55 seconds after StartUpdate, reports ErrorDeviceNotFound
                // right after its searching report.
                dfuModeDetectionRetryCount++;
                if (dfuModeDetectionRetryCount > 10)
                {
                    Trace.WriteLine("Device detection in FW update mode timeout");
                    if (ProgressChanged != null)
                    {
                        ProgressChanged(0, FirmwareUpdateProgressStatus.ErrorDeviceNotFound, true, "Device not detected in firmware update mode");
                    }
                    Cleanup();
                    return;
                }
            }

            // Reached by driver-install ticks and by ticks still within the retry limit; it passes
            // the same 5000 ms interval that StartUpdate first used.
            OneShotTimer.Restart(timerDfuDeviceDetection, 5000);
        }

        /// <summary>
        /// release all acquired resources
        /// </summary>
        private void Cleanup()
        {
            // Disposing and then nulling the timer makes repeated Cleanup calls skip it.
            if (timerDfuDeviceDetection != null)
            {
                timerDfuDeviceDetection.Dispose();
                timerDfuDeviceDetection = null;
            }
            // With the file and the library nulled, later timer ticks return early at their null
            // check, and the instance cannot run another update.
            device = null;
            firmwareFile = null;

            stDfuApi = null;

            if (unzipTempFolder != null)
            {
                if (Directory.Exists(unzipTempFolder))
                {
                    try
                    {
                        // Deletion errors are swallowed so Cleanup, which runs on error and
                        // completion paths, does not throw; the field is cleared either way.
                        FileUtilities.DeleteFolder(unzipTempFolder);
                    }
                    catch
                    {
                        // ignored
                    }
                }
                unzipTempFolder = null;
            }
        }

        #endregion Private Methods
    }
}
