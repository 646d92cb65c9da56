/*
 * Two firmware updaters run the same flow: the constructor checks its arguments and calls
 * Initialize, which extracts the firmware package into a private temp folder, reads the device's
 * firmware version and update-mode PID, and records a precondition status. StartUpdate refuses
 * unless that status is OK and the instance is still Ready. After that, one-shot thread-pool
 * timers drive the work: a detection tick polls for the device in update mode and installs the
 * update driver when needed, and a start tick runs the blocking download and reports the result.
 * Outcomes reach subscribers only through ProgressChanged, and terminal paths end in Cleanup,
 * which disposes the timers and deletes the temp folder. The first class sends a live device into
 * update mode itself, while the second installs the driver up front and uninstalls it after
 * downloading.
 */
using System;
using System.IO;
using System.Threading;
using System.Diagnostics;
using System.Collections.Generic;
using TridentFwUpdate;
using MelbeTra;

namespace FwuInterface
{    
    /// <summary>
    /// For a live device with nothing yet in update mode, this updater sends ENTER_FW_UPDATE_MODE
    /// and then waits for the device to reappear in update mode. Its two timers are created at the
    /// end of Initialize, only after every check has passed, so they exist whenever
    /// PreconditionStatus can read OK. vendorId starts at the audio-class value and switches to the
    /// HID value when a device is found only under that ID.
    /// </summary>
    public class NewTridentFirmwareUpdater : IFirmwareUpdater, IDisposable
    {
        /// <summary>
        /// Lifecycle of one instance: Ready until StartUpdate passes its gates, Started while
        /// switching mode or waiting for the driver, Downloading during the blocking download, and
        /// Done afterwards; StartUpdate works only from Ready, so each instance updates at most
        /// once.
        /// </summary>
        enum State
        {
            Ready,
            Started,
            Downloading,
            Done
        }

        // Constructor arguments
        IJabraHidDevice device;
        string firmwareFile;
        /// <summary>
        /// Unique folder under the temp path that the package is extracted into; Cleanup deletes it
        /// and sets this to null, so deletion happens at most once.
        /// </summary>
        string unzipTempFolder;
        // Members initialized by Initialize()
        PreconditionStatusCode preconditionStatus;

        /// <summary>
        /// Parsed package that supplies the file version, the MainMpu image name and the list of
        /// supported product IDs.
        /// </summary>
        BuildVectorInfo buildVector;
        /// <summary>
        /// Second accepted PID for the compatibility check; the two-argument constructors pass 0.
        /// </summary>
        int additionalTargetPid;

        /// <summary>
        /// Product ID the device has in firmware update mode; Initialize reads it from a live
        /// device, and the recoverable-device constructor takes it from that device.
        /// </summary>
        int fwUpdateModePid;
        /// <summary>
        /// Consecutive detection ticks that found no device in update mode; once it exceeds 10 the
        /// update is abandoned.
        /// </summary>
        int dfuModeDetectionRetryCount;
        /// <summary>
        /// Last percent forwarded by OnProgress; starts at 0.
        /// </summary>
        int lastProgressPercent;
        /// <summary>
        /// Name of the MainMpu image taken from the package and passed to the download.
        /// </summary>
        string fwFile;
        
        /// <summary>
        /// Both timers are one-shot: each is armed with Change(due, Timeout.Infinite) and must be
        /// rearmed explicitly, so a tick never repeats by itself.
        /// </summary>
        Timer timerDfuDeviceDetection;
        Timer startFirmwareUpdateTimer;
        /// <summary>
        /// Progress delegate created once in Initialize and kept for the instance's lifetime; the
        /// same object is handed to the download call.
        /// </summary>
        TridentFwUpdateApi.ProgressHandler progressCallback;
        State currentState;

        /// <summary>
        /// Vendor ID used for detection, driver installation and download; StartUpdate may switch
        /// it to the HID value.
        /// </summary>
        int vendorId = (int)UsbConstants.VendorIdType.Jabra_UsbAudioClass;

        public event FirmwareUpdateProgressHandler ProgressChanged;

        /// <summary>
        /// For Trident and Legend devices: Constructor with updated firmware Java-file.
        /// </summary>
        /// <param name="device">Device to update</param>
        /// <param name="firmwareFile">Full path to the firmware file</param>
        internal NewTridentFirmwareUpdater(IJabraHidDevice device, string firmwareFile) : this(device, firmwareFile, 0)
        {
        }

        /// <summary>
        /// For Trident and Legend devices: Constructor with updated firmware Java-file.
        /// </summary>
        /// <param name="device">Device to update</param>
        /// <param name="firmwareFile">Full path to the firmware file</param>
        /// <param name="additionalTargetPid">An additional PID beyond the target PIDs in the firmware file that this device can be updated wit (supported only for legacy devices).</param>
        internal NewTridentFirmwareUpdater(IJabraHidDevice device, string firmwareFile, int additionalTargetPid)
        {
            if (device == null)
                throw new ArgumentNullException("device");

            if (firmwareFile == null)
                throw new ArgumentNullException("firmwareFile");

            this.device = device;
            this.firmwareFile = firmwareFile;
            this.additionalTargetPid = additionalTargetPid;
            // Initialize records the problems it checks for in PreconditionStatus instead of
            // throwing them.
            Initialize();
        }
        
        /// <summary>
        /// For Trident and Legend devices: Constructor with updated firmware Java-file. 
        /// </summary>
        /// <param name="device">RecoverableDevice</param>
        /// <param name="firmwareFile">Full path to the firmware file</param>
        internal NewTridentFirmwareUpdater(RecoverableDevice device, string firmwareFile) : this(device, firmwareFile, 0)
        {
        } 

        /// <summary>
        /// For Trident and Legend devices: Constructor with updated firmware Java-file.
        /// </summary>
        /// <param name="device">Device to update</param>
        /// <param name="firmwareFile">Full path to the firmware file</param>
        /// <param name="additionalTargetPid">An additional PID beyond the target PIDs in the firmware file that this device can be updated wit (supported only for legacy devices).</param>
        internal NewTridentFirmwareUpdater(RecoverableDevice device, string firmwareFile, int additionalTargetPid)
        {
            if (device == null)
                throw new ArgumentNullException("device");

            if (firmwareFile == null)
                throw new ArgumentNullException("firmwareFile");

            // The device field stays null on this path, so Initialize skips the device queries and
            // keeps the update-mode PID taken from the recoverable device.
            this.firmwareFile = firmwareFile;
            this.fwUpdateModePid = device.FirmwareUpdateModeUsbProductId;
            this.additionalTargetPid = additionalTargetPid;
            Initialize();
        }

        /// <summary>
        /// Reading this property can change the stored status: an up-to-date result blocks the
        /// update only when SkipSubtargetUpdateIfUpToDate is set, and otherwise it is rewritten to
        /// OK for good. Example: with the flag false, a device already at the file's version reads
        /// OK here, and StartUpdate goes on to flash it again.
        /// </summary>
        public PreconditionStatusCode PreconditionStatus
        {
            get
            {
                if ((preconditionStatus == PreconditionStatusCode.FIRMWARE_IS_ALREADY_UP_TO_DATE) && (!SkipSubtargetUpdateIfUpToDate))
                {
                    preconditionStatus = PreconditionStatusCode.OK;
                }
                return preconditionStatus;
            }
        }

        /// <summary>
        /// Set from the package in Initialize; stays null if the file is missing or cannot be
        /// loaded.
        /// </summary>
        public Version FirmwareFileVersion { get; private set; }

        /// <summary>
        /// Read from a live device; stays null for the recoverable-device constructors.
        /// </summary>
        public Version DeviceFirmwareVersion { get; private set; }

        public int LanguageCode { get; set; }

        public int LanguagePackRegion { get; set; }

        public BuildVectorInfo BuildVectorInfo { get { return buildVector; } }

        /// <summary>
        /// True only when both versions are known and equal. A Version built from two parts has
        /// Build -1, so such a value is widened to Major.Minor.0 before comparing; for example, a
        /// device reporting 2.10 matches a file version of 2.10.0.
        /// </summary>
        public bool IsFirmwareUpToDate
        {
            get
            {
                if ((FirmwareFileVersion == null) || (DeviceFirmwareVersion == null))
                    return false;
                Version deviceFirmwareVersion = DeviceFirmwareVersion;
                Version firmwareFileVersion = FirmwareFileVersion;
                if (deviceFirmwareVersion.Build < 0)
                {
                    deviceFirmwareVersion = new Version(deviceFirmwareVersion.Major, deviceFirmwareVersion.Minor, 0);
                }
                if (firmwareFileVersion.Build < 0)
                {
                    firmwareFileVersion = new Version(firmwareFileVersion.Major, firmwareFileVersion.Minor, 0);
                }
                return (deviceFirmwareVersion.CompareTo(firmwareFileVersion) == 0);
            }
        }

        public bool SkipSubtargetUpdateIfUpToDate { get; set; }

        public bool CreateLogFile { get; set; }

        public bool IsCustomDriverRequired { get { return true; } }

        public bool IsAdminRightsRequiredForDriverInstallation { get { return false; } }

        public bool AllowNoDockedHeadset { get; set; }

        public bool HeadsetMustBeUndockedBeforeRecovery { get { return false; } }

        /// <summary>
        /// Asks the device for its expected update duration. Returns 0 when there is no live
        /// device, when the parameter is unsupported, or when reading it throws.
        /// </summary>
        public int FirmwareUpdateDurationInSeconds
        {
            get
            {
                if ((device != null) && device.IsParameterSupported((int)Std_params_enum_t.FIRMWARE_UPDATE_DURATION_SECS))
                {
                    try
                    {
                        return device.GetIntegerParameter((int)Std_params_enum_t.FIRMWARE_UPDATE_DURATION_SECS);
                    }
                    catch (Exception ex)
                    {
                        Trace.WriteLine("Get FIRMWARE_UPDATE_DURATION_SECS exception: " + ex.Message);
                    }
                }
                return 0;
            }
        }

        /// <summary>
        /// Holds a non-zero download return code; stays 0 unless a download reports failure.
        /// </summary>
        public int LibraryErrorCode { get; private set; }

        /// <summary>
        /// Runs the precondition gates, then picks a way to reach update mode: reuse a device
        /// already in update mode, install the driver for a device visible only over HID, or send a
        /// live device into update mode. Returns true once a timer-driven update is under way; the
        /// final outcome arrives later through ProgressChanged.
        /// </summary>
        public bool StartUpdate()
        {
            // A repeated call is rejected and the status is forced to OTHER; only a finished
            // instance is cleaned up here, so the timers of an update still in progress keep
            // running.
            if (currentState != State.Ready)
            {
                preconditionStatus = PreconditionStatusCode.OTHER;
                if (ProgressChanged != null)
                    ProgressChanged(0, FirmwareUpdateProgressStatus.Warning, true, "New instance required to start firmware update again");
                if (currentState == State.Done)
                    Cleanup();
                return false;
            }

            // Reading the property here applies the skip-if-up-to-date rule before the check.
            if (PreconditionStatus != PreconditionStatusCode.OK)
            {
                if (ProgressChanged != null)
                    ProgressChanged(0, FirmwareUpdateProgressStatus.Warning, true, preconditionStatus == PreconditionStatusCode.FIRMWARE_IS_ALREADY_UP_TO_DATE ? "Firmware is already up-to-date" : "Preconditions are not fulfilled");
                Cleanup();
                return false;
            }

            // Counts devices already in update mode under the audio-class vendor ID; more than one
            // would leave the target ambiguous.
            var count = TridentFwUpdateApi.GetNumberOfTridentDevicesInFirmwareUpdateMode((int)UsbConstants.VendorIdType.Jabra_UsbAudioClass, fwUpdateModePid);
            if (count > 1)
            {
                preconditionStatus = PreconditionStatusCode.ONLY_SINGLE_DFU_SUPPORTED;
                if (ProgressChanged != null)
                    ProgressChanged(0, FirmwareUpdateProgressStatus.Warning, true, "Multiple identical devices connected");
                Cleanup();
                return false;
            }

            // If there are no devices in fw update mode yet (with the standard VID) also check if there are some with the alternate VID.
            if (count == 0)
            {
                count = TridentFwUpdateApi.GetNumberOfTridentDevicesInFirmwareUpdateMode((int)UsbConstants.VendorIdType.Jabra_UsbHid, fwUpdateModePid);
                if (count > 1)
                {
                    preconditionStatus = PreconditionStatusCode.ONLY_SINGLE_DFU_SUPPORTED;
                    if (ProgressChanged != null)
                        ProgressChanged(0, FirmwareUpdateProgressStatus.Warning, true, "Multiple identical devices connected");
                    Cleanup();
                    return false;
                }

                // Exactly one device under the HID vendor ID, so all later detection and download
                // calls use that ID.
                if (count == 1)
                {
                    vendorId = (int)UsbConstants.VendorIdType.Jabra_UsbHid;
                }

                // No device is in update mode, but a USB device with the update-mode PID is
                // present under the HID ID; it needs the driver before it can be counted. This
                // path returns before the state changes, and InstallFirmwareUpdateDriver sets
                // Started itself when it succeeds.
                if (count == 0 && UsbUtilities.IsUsbDevicePresent((int)UsbConstants.VendorIdType.Jabra_UsbHid, fwUpdateModePid))
                {
                    // This is the case for older Trident FW version
                    vendorId = (int)UsbConstants.VendorIdType.Jabra_UsbHid;
                    return InstallFirmwareUpdateDriver();
                }
            }

            // From here on the instance cannot be started again, even if the following steps fail.
            currentState = State.Started;

            // count is 0 only when nothing was found under either vendor ID, so the device has to
            // be told to switch modes.
            if (count == 0)
            {
                // The recoverable-device constructors leave device null, so without a device
                // already in update mode there is nothing to send the command to.
                if (device == null)
                {
                    if (ProgressChanged != null)
                        ProgressChanged(0, FirmwareUpdateProgressStatus.Error, true, "No compatible device found");
                    Cleanup();
                    return false;
                }

                try
                {
                    device.SendCommand((int)Command_type_t.ENTER_FW_UPDATE_MODE);
                }
                catch(Exception)
                {
                    // The failure is reported with status StartUpdateStarted and ends the attempt;
                    // the state stays Started, so this instance cannot be reused.
                    if (ProgressChanged != null)
                        ProgressChanged(0, FirmwareUpdateProgressStatus.StartUpdateStarted, true, "Enter firmware update mode command failed");
                    Cleanup();
                    return false;
                }

                // After this report, the first detection tick is armed for 5 seconds later, which
                // gives the device time to re-enumerate in update mode.
                if (ProgressChanged != null)
                    ProgressChanged(0, FirmwareUpdateProgressStatus.EnteringFirmwareUpdateMode, false, "Switching device to firmware update mode");
                // Start timer to check if device has switched to firmware update mode
                timerDfuDeviceDetection.Change(5000, Timeout.Infinite);

                return true;
            }
            else
            {
                // Start updating immediately
                startFirmwareUpdateTimer.Change(500, Timeout.Infinite);
                // The start tick fires after 500 ms and runs the download on a thread-pool thread,
                // so StartUpdate returns before any data is sent.
                return true;
            }
        }

        /// <summary>
        /// Always accepts the reattached device; no check is made after the update.
        /// </summary>
        public bool OnDeviceAttachedAfterUpdate(IJabraHidDevice updatedDevice)
        {
            return true;
        }

        /// <summary>
        /// Runs each check in order and stops at the first failure, which leaves a non-OK status
        /// and calls Cleanup to remove any extracted files, so StartUpdate will refuse. The order
        /// matters: the PID check needs both the loaded package and fwUpdateModePid, and the
        /// up-to-date check needs both versions.
        /// </summary>
        void Initialize()
        {
            currentState = State.Ready;
            progressCallback = new TridentFwUpdateApi.ProgressHandler(OnProgress);
            if (!File.Exists(firmwareFile))
            {
                // File not found
                preconditionStatus = PreconditionStatusCode.FIRMWARE_FILE_NOT_FOUND;
                Cleanup();
                return;
            }

            // Load build vector and get the firmware file version and the file name for the channel to use
            buildVector = new BuildVectorInfo();
            // A GUID in "N" format (32 hex digits, no hyphens) makes the folder name unique per
            // instance, so separate updaters never share extracted files.
            unzipTempFolder = Path.Combine(Path.GetTempPath(), "JabraTempFiles" + Guid.NewGuid().ToString("N"));
            try
            {
                // If Load throws partway through, some files may already be in the folder; Cleanup
                // deletes whatever is there.
                buildVector.Load(firmwareFile, unzipTempFolder);
            }
            catch (Exception ex)
            {
                Trace.WriteLine("BuildVector.Load exception: " + ex.Message);
                preconditionStatus = PreconditionStatusCode.INVALID_FIRMWARE_FILE;
                Cleanup();
                return;
            }

            FirmwareFileVersion = buildVector.MainVersion;
            try
            {
                // A package without a MainMpu entry makes the dictionary indexer throw
                // KeyNotFoundException, which is treated as an invalid firmware file.
                BuildVectorInfo.FirmwareInfo mainFW = buildVector.FirmwareFiles[BuildVectorInfo.TargetID.MainMpu];
                fwFile = mainFW.Filename;
            }
            catch (KeyNotFoundException)
            {
                preconditionStatus = PreconditionStatusCode.INVALID_FIRMWARE_FILE;
                Cleanup();
                return;
            }

            // Only a live device is queried. For a recoverable device, DeviceFirmwareVersion stays
            // null, so IsFirmwareUpToDate is false and the status ends as OK.
            if (device != null)
            {
                DeviceFirmwareVersion = device.FirmwareVersion;

                try
                {
                    // If the update-mode PID cannot be read, the update is abandoned, because both
                    // detection and download need it.
                    fwUpdateModePid = device.GetIntegerParameter((int)Std_params_enum_t.USB_FW_UPDATE_MODE_PRODUCT_ID);
                }
                catch (Exception)
                {
                    preconditionStatus = PreconditionStatusCode.FAILED_TO_READ_DFU_PID;
                    Cleanup();
                    return;
                }
            }

            // Check that the device product ID is among the product IDs that are listed in the build vector file
            if (!buildVector.IsUsbPidSupported(fwUpdateModePid) && !buildVector.IsUsbPidSupported(additionalTargetPid))
            {
                // Rejected only when neither the device's update-mode PID nor the additional PID
                // is listed in the package.
                preconditionStatus = PreconditionStatusCode.INCOMPATIBLE_TARGET_DEVICE;
                Cleanup();
                return;
            }

            // Created only after every check has passed. The single-argument Timer constructor
            // leaves a timer unarmed until StartUpdate or a tick calls Change.
            startFirmwareUpdateTimer = new Timer(new TimerCallback(StartFirmwareUpdateTimerTick));
            // Timer used to detect when device has gone in DFU mode
            timerDfuDeviceDetection = new Timer(new TimerCallback(TimerDfuDeviceDetectionTick));
            // Set last, so an earlier failure status is never overwritten.
            preconditionStatus = IsFirmwareUpToDate ? PreconditionStatusCode.FIRMWARE_IS_ALREADY_UP_TO_DATE : PreconditionStatusCode.OK;
        }

        /// <summary>
        /// Polls every 5 seconds for the device in update mode; ticks that find a driver
        /// installation in progress are not counted. On misses 3 to 10 it tries to install the
        /// driver if a HID device with the update-mode PID is visible, and on the 11th miss it
        /// abandons the update. Once the device is found, the start tick is armed for 1 second
        /// later.
        /// </summary>
        void TimerDfuDeviceDetectionTick(object state)
        {
            Trace.WriteLine("TimerDfuDeviceDetectionTick called");
            if (UsbUtilities.IsDriverInstallationInProgress())
            {
                if (ProgressChanged != null)
                    ProgressChanged(0, FirmwareUpdateProgressStatus.LoadingDfuDriver, false, "Loading firmware update driver");
                RestartTimer(timerDfuDeviceDetection, 5000);
                return;
            }

            if (TridentFwUpdateApi.GetNumberOfTridentDevicesInFirmwareUpdateMode(vendorId, fwUpdateModePid) == 0)
            {
                dfuModeDetectionRetryCount++;
                // InstallFirmwareUpdateDriver resets the miss count to 0 and rearms this timer, so
                // the count is saved and restored to keep the 10-miss limit. Example: at miss 3
                // with the device visible, the driver is installed, and the next miss becomes 4
                // rather than 1.
                if (dfuModeDetectionRetryCount > 2 && dfuModeDetectionRetryCount <= 10 && UsbUtilities.IsUsbHidDevicePresent(vendorId, fwUpdateModePid))
                {
                    int retryCount = dfuModeDetectionRetryCount;
                    InstallFirmwareUpdateDriver();
                    dfuModeDetectionRetryCount = retryCount;
                    return;
                }

                // With no driver installs and no installation waits, the 11th miss comes about 55
                // seconds after the first tick was armed: ticks at 5, 10, up to 55 seconds.
                if (dfuModeDetectionRetryCount > 10)
                {
                    if (ProgressChanged != null)
                        ProgressChanged(0, FirmwareUpdateProgressStatus.Error, true, "Device not detected in firmware update mode");
                    Cleanup();
                    return;
                }

                RestartTimer(timerDfuDeviceDetection, 5000);
            }
            else
            {
                // The device was found, so the download starts on the other timer 1 second later.
                RestartTimer(startFirmwareUpdateTimer, 1000);
            }
        }

        /// <summary>
        /// Runs on a timer thread and blocks for the whole download, while progress arrives through
        /// OnProgress. Each of its paths ends in Cleanup.
        /// </summary>
        void StartFirmwareUpdateTimerTick(object state)
        {
            Trace.WriteLine("StartFirmwareUpdateTimerTick called");
            if (vendorId == (int)UsbConstants.VendorIdType.Jabra_UsbHid)
            {
                // For the older Trident FW version we must check product Id after driver has been loaded (we could not do that earlier for devices in FW
                // update mode, only devices in reset mode)
                int pidFromDevice = 0;

                // The PID check applies only when the read succeeds and returns a non-zero PID; in
                // any other case the download goes ahead without it.
                if (TridentFwUpdateApi.ReadFwuModeProductId(ref pidFromDevice) == (TridentFwUpdate.ReturnCode)0)
                {
                    Trace.WriteLine("StartFirmwareUpdateTimerTick: PID read from device = " + pidFromDevice);
                    if (pidFromDevice != 0 && buildVector != null && !buildVector.IsUsbPidSupported(pidFromDevice))
                    {
                        if (ProgressChanged != null)
                            ProgressChanged(0, FirmwareUpdateProgressStatus.IncompatibleFirmware, true, "Firmware does not match device");
                        Cleanup();
                        return;
                    }
                }
            }

            // Because the state becomes Downloading before the call, a concurrent StartUpdate is
            // rejected without cleaning up the running download.
            currentState = State.Downloading;
            var returnCode = (int)TridentFwUpdateApi.DownloadFirmware(vendorId, fwUpdateModePid, fwFile, progressCallback);

            // A return code of 0 means success; any other code is stored in LibraryErrorCode for
            // callers.
            if (returnCode == 0)
            {
                if (ProgressChanged != null)
                    ProgressChanged(100, FirmwareUpdateProgressStatus.UpdateCompleted, true, "Update completed");
            }
            else
            {
                LibraryErrorCode = returnCode;
                if (ProgressChanged != null)
                    ProgressChanged(0, FirmwareUpdateProgressStatus.UpdateFailed, true, "Update failed");
            }

            currentState = State.Done;
            Cleanup();
        }

        /// <summary>
        /// Forwards the percent when it is 100 or differs from the last forwarded value by at least
        /// 1. Since percent is an integer, this means any change, so only repeats of the same value
        /// are dropped. A first report of 0 matches the starting lastProgressPercent and is not
        /// forwarded.
        /// </summary>
        void OnProgress(int bytesTotal, int bytesDone, int percent)
        {
            Trace.WriteLine(string.Format("TridentFirmwareUpdater.OnProgress: {0}%", percent));
            if (percent == 100 || Math.Abs(percent - lastProgressPercent) >= 1)
            {
                // Notify new percent value if 100% or at least 1% different than last time
                lastProgressPercent = percent;
                if (ProgressChanged != null)
                    ProgressChanged(percent, FirmwareUpdateProgressStatus.Updating, false, "Updating firmware");
            }
        }

        /// <summary>
        /// Installs the driver from the "DFU Drivers" folder next to the executable, for the
        /// current vendorId and update-mode PID. On success it resets the miss count, rearms
        /// detection for 5 seconds and marks the state Started, which is how the early driver path
        /// in StartUpdate leaves Ready. On failure it sets FAILED_TO_LOAD_CUSTOM_DRIVER and cleans
        /// up.
        /// </summary>
        bool InstallFirmwareUpdateDriver()
        {
            // The path is built from the main module's file name, so it does not depend on the
            // working directory.
            String driverfile = Path.Combine(Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName), @"DFU Drivers\Trident\New\JabraTrident.inf");
            Trace.WriteLine("Attempting to load Trident driver at " + driverfile);
            if (TridentFwUpdateApi.InstallTridentFirmwareUpdateDriver(vendorId, fwUpdateModePid, driverfile))
            {
                // Driver installed successfully. Start timer to check for device in dfu mode (again)
                Trace.WriteLine("InstallTridentFirmwareUpdateDriver succeeded");
                dfuModeDetectionRetryCount = 0;
                if (ProgressChanged != null)
                    ProgressChanged(0, FirmwareUpdateProgressStatus.LoadingDfuDriver, false, "Loading firmware update driver");
                RestartTimer(timerDfuDeviceDetection, 5000);

                currentState = State.Started;

                return true;
            }

            preconditionStatus = PreconditionStatusCode.FAILED_TO_LOAD_CUSTOM_DRIVER;
            if (ProgressChanged != null)
                ProgressChanged(0, FirmwareUpdateProgressStatus.Warning, true, "Failed to load firmware update driver");
            Cleanup();
            return false;
        }

        /// <summary>
        /// Rearms a one-shot timer. A null timer is ignored. A timer that Cleanup disposed on
        /// another thread throws ObjectDisposedException, which is swallowed so that a late tick
        /// simply stops.
        /// </summary>
        static void RestartTimer(Timer timer, int dueTime)
        {
            if (timer == null)
                return;
            try
            {
                timer.Change(dueTime, Timeout.Infinite);
            }
            catch (ObjectDisposedException)
            { }
        }

        /// <summary>
        /// Can run more than once, because each resource is set to null after it is released, so a
        /// second call does nothing. It does not reset the state or the precondition status, and
        /// any failure while deleting the temp folder is ignored.
        /// </summary>
        void Cleanup()
        {
            Trace.WriteLine("Cleanup() called");
            if (timerDfuDeviceDetection != null)
            {
                timerDfuDeviceDetection.Dispose();
                timerDfuDeviceDetection = null;
            }

            if (startFirmwareUpdateTimer != null)
            {
                startFirmwareUpdateTimer.Dispose();
                startFirmwareUpdateTimer = null;
            }

            if (unzipTempFolder != null)
            {
                if (Directory.Exists(unzipTempFolder))
                {
                    try
                    {
                        FileUtilities.DeleteFolder(unzipTempFolder);
                    }
                    catch
                    { }
                }
                unzipTempFolder = null;
            }
        }

        /// <summary>
        /// Releases only the timers and the temp folder; disposing a timer does not interrupt a
        /// download already running inside its callback.
        /// </summary>
        public void Dispose()
        {
            Cleanup();
        }
    }
    
    /// <summary>
    /// Never sends the device into update mode. When no device is found in update mode it installs
    /// an update driver chosen by vendor ID, and after a download under a non-HID vendor ID it
    /// uninstalls that driver. startFirmwareUpdateTimer is created in StartUpdate and
    /// timerDfuDeviceDetection in InstallFirmwareUpdateDriver, not in Initialize.
    /// </summary>
    public class TridentFirmwareUpdater : IFirmwareUpdater, IDisposable
    {
        enum State
        {
            Ready,
            Started,
            Downloading,
            Done
        }

        // Constructor arguments
        IJabraHidDevice device;
        string firmwareFile;
        string unzipTempFolder;
        // Members initialized by Initialize()
        PreconditionStatusCode preconditionStatus;

        BuildVectorInfo buildVector;
        int additionalTargetPid;

        /// <summary>
        /// Set by each constructor: the audio-class value for a live device, or the recoverable
        /// device's own vendor ID. StartUpdate may switch it to the HID value.
        /// </summary>
        int vendorId;
        int fwUpdateModePid;
        int dfuModeDetectionRetryCount;
        int lastProgressPercent;
        string fwFile;
        
        /// <summary>
        /// Null until InstallFirmwareUpdateDriver creates it; RestartTimer on a null timer does
        /// nothing.
        /// </summary>
        Timer timerDfuDeviceDetection;
        Timer startFirmwareUpdateTimer;
        TridentFwUpdateApi.ProgressHandler progressCallback;
        State currentState;

        public event FirmwareUpdateProgressHandler ProgressChanged;

        /// <summary>
        /// For Trident and Legend devices: Constructor with updated firmware Java-file.
        /// </summary>
        /// <param name="device">Device to update</param>
        /// <param name="firmwareFile">Full path to the firmware file</param>
        internal TridentFirmwareUpdater(IJabraHidDevice device, string firmwareFile) : this(device, firmwareFile, 0)
        {
        }

        /// <summary>
        /// For Trident and Legend devices: Constructor with updated firmware Java-file.
        /// </summary>
        /// <param name="device">Device to update</param>
        /// <param name="firmwareFile">Full path to the firmware file</param>
        /// <param name="additionalTargetPid">An additional PID beyond the target PIDs in the firmware file that this device can be updated wit (supported only for legacy devices).</param>
        internal TridentFirmwareUpdater(IJabraHidDevice device, string firmwareFile, int additionalTargetPid)
        {
            if (device == null)
                throw new ArgumentNullException("device");

            if (firmwareFile == null)
                throw new ArgumentNullException("firmwareFile");

            vendorId = (int)UsbConstants.VendorIdType.Jabra_UsbAudioClass;
            this.device = device;
            this.firmwareFile = firmwareFile;
            this.additionalTargetPid = additionalTargetPid;
            Initialize();
        }
        
        /// <summary>
        /// For Trident and Legend devices: Constructor with updated firmware Java-file. 
        /// </summary>
        /// <param name="device">RecoverableDevice</param>
        /// <param name="firmwareFile">Full path to the firmware file</param>
        internal TridentFirmwareUpdater(RecoverableDevice device, string firmwareFile) : this(device, firmwareFile, 0)
        {
        } 

        /// <summary>
        /// For Trident and Legend devices: Constructor with updated firmware Java-file.
        /// </summary>
        /// <param name="device">Device to update</param>
        /// <param name="firmwareFile">Full path to the firmware file</param>
        /// <param name="additionalTargetPid">An additional PID beyond the target PIDs in the firmware file that this device can be updated wit (supported only for legacy devices).</param>
        internal TridentFirmwareUpdater(RecoverableDevice device, string firmwareFile, int additionalTargetPid)
        {
            if (device == null)
                throw new ArgumentNullException("device");

            if (firmwareFile == null)
                throw new ArgumentNullException("firmwareFile");

            this.firmwareFile = firmwareFile;
            // The recoverable device supplies both vendor ID and update-mode PID, and the device
            // field stays null, so Initialize skips the device queries.
            this.vendorId = device.UsbVendorId;
            this.fwUpdateModePid = device.FirmwareUpdateModeUsbProductId;
            this.additionalTargetPid = additionalTargetPid;
            Initialize();
        }

        /// <summary>
        /// An up-to-date status blocks the update only when SkipSubtargetUpdateIfUpToDate is set;
        /// otherwise reading it stores OK in its place.
        /// </summary>
        public PreconditionStatusCode PreconditionStatus
        {
            get
            {
                if ((preconditionStatus == PreconditionStatusCode.FIRMWARE_IS_ALREADY_UP_TO_DATE) && (!SkipSubtargetUpdateIfUpToDate))
                {
                    preconditionStatus = PreconditionStatusCode.OK;
                }
                return preconditionStatus;
            }
        }

        public Version FirmwareFileVersion { get; private set; }

        public Version DeviceFirmwareVersion { get; private set; }

        public int LanguageCode { get; set; }

        public int LanguagePackRegion { get; set; }

        public BuildVectorInfo BuildVectorInfo { get { return buildVector; } }

        /// <summary>
        /// Equal versions count as up to date after two-part versions are widened to Major.Minor.0;
        /// for example, 3.4 against 3.4.0 is up to date.
        /// </summary>
        public bool IsFirmwareUpToDate
        {
            get
            {
                if ((FirmwareFileVersion == null) || (DeviceFirmwareVersion == null))
                    return false;
                Version deviceFirmwareVersion = DeviceFirmwareVersion;
                Version firmwareFileVersion = FirmwareFileVersion;
                if (deviceFirmwareVersion.Build < 0)
                {
                    deviceFirmwareVersion = new Version(deviceFirmwareVersion.Major, deviceFirmwareVersion.Minor, 0);
                }
                if (firmwareFileVersion.Build < 0)
                {
                    firmwareFileVersion = new Version(firmwareFileVersion.Major, firmwareFileVersion.Minor, 0);
                }
                return (deviceFirmwareVersion.CompareTo(firmwareFileVersion) == 0);
            }
        }

        public bool SkipSubtargetUpdateIfUpToDate { get; set; }

        public bool CreateLogFile { get; set; }

        public bool IsCustomDriverRequired { get { return true; } }

        public bool IsAdminRightsRequiredForDriverInstallation { get { return true; } }

        public bool AllowNoDockedHeadset { get; set; }
        
        public bool HeadsetMustBeUndockedBeforeRecovery { get { return false; } }

        /// <summary>
        /// Returns 0 when there is no live device, when the parameter is unsupported, or when
        /// reading it throws.
        /// </summary>
        public int FirmwareUpdateDurationInSeconds
        {
            get
            {
                if ((device != null) && device.IsParameterSupported((int)Std_params_enum_t.FIRMWARE_UPDATE_DURATION_SECS))
                {
                    try
                    {
                        return device.GetIntegerParameter((int)Std_params_enum_t.FIRMWARE_UPDATE_DURATION_SECS);
                    }
                    catch (Exception ex)
                    {
                        Trace.WriteLine("Get FIRMWARE_UPDATE_DURATION_SECS exception: " + ex.Message);
                    }
                }
                return 0;
            }
        }

        public int LibraryErrorCode { get; private set; }

        /// <summary>
        /// Uses the same gates as the other updater, but a device missing from update mode leads to
        /// driver installation instead of a mode-switch command. Returns true when the download is
        /// scheduled or the driver has been installed.
        /// </summary>
        public bool StartUpdate()
        {
            if (currentState != State.Ready)
            {
                preconditionStatus = PreconditionStatusCode.OTHER;
                if (ProgressChanged != null)
                    ProgressChanged(0, FirmwareUpdateProgressStatus.Warning, true, "New instance required to start firmware update again");
                if (currentState == State.Done)
                    Cleanup();
                return false;
            }
            
            if (PreconditionStatus != PreconditionStatusCode.OK)
            {
                if (ProgressChanged != null)
                    ProgressChanged(0, FirmwareUpdateProgressStatus.Warning, true, preconditionStatus == PreconditionStatusCode.FIRMWARE_IS_ALREADY_UP_TO_DATE ? "Firmware is already up-to-date" : "Preconditions are not fulfilled");
                Cleanup();
                return false;
            }

            // Set only when no device is in update mode under either vendor ID.
            bool driverInstallationNeeded = false;
            var count = TridentFwUpdateApi.GetNumberOfTridentDevicesInFirmwareUpdateMode((int)UsbConstants.VendorIdType.Jabra_UsbAudioClass, fwUpdateModePid);
            if (count > 1)
            {
                preconditionStatus = PreconditionStatusCode.ONLY_SINGLE_DFU_SUPPORTED;
                if (ProgressChanged != null)
                    ProgressChanged(0, FirmwareUpdateProgressStatus.Warning, true, "Multiple identical devices connected");
                Cleanup();
                return false;
            }

            // If there are no devices in fw update mode yet (with the standard VID) also check if there are some with the alternate VID.
            if (count == 0)
            {
                count = TridentFwUpdateApi.GetNumberOfTridentDevicesInFirmwareUpdateMode((int)UsbConstants.VendorIdType.Jabra_UsbHid, fwUpdateModePid);
                if (count > 1)
                {
                    preconditionStatus = PreconditionStatusCode.ONLY_SINGLE_DFU_SUPPORTED;
                    if (ProgressChanged != null)
                        ProgressChanged(0, FirmwareUpdateProgressStatus.Warning, true, "Multiple identical devices connected");
                    Cleanup();
                    return false;
                }

                if (count == 1)
                {
                    vendorId = (int)UsbConstants.VendorIdType.Jabra_UsbHid;
                    // We need to check the product Id later (after driver has been loaded), not now.
                }

                if(count == 0)
                {
                    driverInstallationNeeded = true;
                }
            }
            
            // The state and start timer are set before any driver installation, so a later
            // detection tick has a timer to arm when it finds the device.
            currentState = State.Started;
            startFirmwareUpdateTimer = new Timer(new TimerCallback(StartFirmwareUpdateTimerTick));

            if (driverInstallationNeeded)
            {
                // Installs the driver file chosen by the current vendorId; if that fails, Cleanup
                // has already run and false is returned.
                return InstallFirmwareUpdateDriver();
            }
            else
            {
                // Start updating immediately
                startFirmwareUpdateTimer.Change(500, Timeout.Infinite);
                return true;
            }
        }

        public bool OnDeviceAttachedAfterUpdate(IJabraHidDevice updatedDevice)
        {
            return true;
        }

        /// <summary>
        /// Same check sequence as the other updater, except that no timers are created here. A
        /// failure leaves a non-OK status and removes the temp folder.
        /// </summary>
        void Initialize()
        {
            currentState = State.Ready;
            progressCallback = new TridentFwUpdateApi.ProgressHandler(OnProgress);
            if (!File.Exists(firmwareFile))
            {
                // File not found
                preconditionStatus = PreconditionStatusCode.FIRMWARE_FILE_NOT_FOUND;
                Cleanup();
                return;
            }

            // Load build vector and get the firmware file version and the file name for the channel to use
            buildVector = new BuildVectorInfo();
            // The GUID in "N" format keeps each instance's extraction folder separate.
            unzipTempFolder = Path.Combine(Path.GetTempPath(), "JabraTempFiles" + Guid.NewGuid().ToString("N"));
            try
            {
                buildVector.Load(firmwareFile, unzipTempFolder);
            }
            catch (Exception ex)
            {
                Trace.WriteLine("BuildVector.Load exception: " + ex.Message);
                preconditionStatus = PreconditionStatusCode.INVALID_FIRMWARE_FILE;
                Cleanup();
                return;
            }

            FirmwareFileVersion = buildVector.MainVersion;
            try
            {
                BuildVectorInfo.FirmwareInfo mainFW = buildVector.FirmwareFiles[BuildVectorInfo.TargetID.MainMpu];
                fwFile = mainFW.Filename;
            }
            catch (KeyNotFoundException)
            {
                preconditionStatus = PreconditionStatusCode.INVALID_FIRMWARE_FILE;
                Cleanup();
                return;
            }

            // Only a live device is queried. For a recoverable device the update-mode PID came
            // from its constructor, and DeviceFirmwareVersion stays null.
            if (device != null)
            {
                DeviceFirmwareVersion = device.FirmwareVersion;

                try
                {
                    fwUpdateModePid = device.GetIntegerParameter((int)Std_params_enum_t.USB_FW_UPDATE_MODE_PRODUCT_ID);
                }
                catch (Exception)
                {
                    preconditionStatus = PreconditionStatusCode.FAILED_TO_READ_DFU_PID;
                    Cleanup();
                    return;
                }
            }

            // Check that the device product ID is among the product IDs that are listed in the build vector file
            if (!buildVector.IsUsbPidSupported(fwUpdateModePid) && !buildVector.IsUsbPidSupported(additionalTargetPid))
            {
                // Neither the update-mode PID nor the additional PID appears in the package.
                preconditionStatus = PreconditionStatusCode.INCOMPATIBLE_TARGET_DEVICE;
                Cleanup();
                return;
            }

            preconditionStatus = IsFirmwareUpToDate ? PreconditionStatusCode.FIRMWARE_IS_ALREADY_UP_TO_DATE : PreconditionStatusCode.OK;
        }

        /// <summary>
        /// Same polling rules as the other updater: 5-second polls, no count while a driver
        /// installation is in progress, reinstall attempts on misses 3 to 10, and failure on the
        /// 11th miss.
        /// </summary>
        void TimerDfuDeviceDetectionTick(object state)
        {
            Trace.WriteLine("TimerDfuDeviceDetectionTick called");
            if (UsbUtilities.IsDriverInstallationInProgress())
            {
                if (ProgressChanged != null)
                    ProgressChanged(0, FirmwareUpdateProgressStatus.LoadingDfuDriver, false, "Loading firmware update driver");
                RestartTimer(timerDfuDeviceDetection, 5000);
                return;
            }

            if(TridentFwUpdateApi.GetNumberOfTridentDevicesInFirmwareUpdateMode(vendorId, fwUpdateModePid) == 0)
            {
                dfuModeDetectionRetryCount++;
                if (dfuModeDetectionRetryCount > 2 && dfuModeDetectionRetryCount <= 10 && UsbUtilities.IsUsbHidDevicePresent(vendorId, fwUpdateModePid))
                {
                    // Keeps the miss count across the reset inside InstallFirmwareUpdateDriver,
                    // which also disposes this timer and replaces it with a new one.
                    int retryCount = dfuModeDetectionRetryCount;
                    InstallFirmwareUpdateDriver();
                    dfuModeDetectionRetryCount = retryCount;
                    return;
                }

                if (dfuModeDetectionRetryCount > 10)
                {
                    if (ProgressChanged != null)
                        ProgressChanged(0, FirmwareUpdateProgressStatus.Error, true, "Device not detected in firmware update mode");
                    Cleanup();
                    return;
                }

                RestartTimer(timerDfuDeviceDetection, 5000);
            }
            else
            {
                // The device is in update mode, so the download starts 1 second later on the start
                // timer.
                RestartTimer(startFirmwareUpdateTimer, 1000);
            }
        }

        /// <summary>
        /// Downloads the image, then, for non-HID vendor IDs, uninstalls the driver before
        /// reporting. A failed uninstall is reported as FailedToUninstallDfuDriver and ends the
        /// update without reporting the download result or setting LibraryErrorCode.
        /// </summary>
        void StartFirmwareUpdateTimerTick(object state)
        {
            Trace.WriteLine("StartFirmwareUpdateTimerTick called");
            if (vendorId == (int)UsbConstants.VendorIdType.Jabra_UsbHid)
            {
                // For the older Trident FW version we must check product Id after driver has been loaded (we could not do that earlier for devices in FW
                // update mode, only devices in reset mode)
                int pidFromDevice = 0;

                // All four parts must hold to reject; a failed read or a zero PID lets the
                // download go ahead without the PID check.
                if (TridentFwUpdateApi.ReadFwuModeProductId(ref pidFromDevice) == (TridentFwUpdate.ReturnCode)0 && pidFromDevice != 0 && buildVector != null && !buildVector.IsUsbPidSupported(pidFromDevice))
                {
                    if (ProgressChanged != null)
                        ProgressChanged(0, FirmwareUpdateProgressStatus.IncompatibleFirmware, true, "Firmware does not match device");
                    Cleanup();
                    return;
                }
            }

            currentState = State.Downloading;
            var returnCode = (int)TridentFwUpdateApi.DownloadFirmware(vendorId, fwUpdateModePid, fwFile, progressCallback);
            // The uninstall runs whatever the download returned; under the HID vendor ID the
            // driver is left in place.
            if(vendorId != (int)UsbConstants.VendorIdType.Jabra_UsbHid)
            {
                if (TridentFwUpdateApi.UninstallTridentFirmwareUpdateDriver(vendorId, fwUpdateModePid))                
                {
                    Trace.WriteLine("Trident FW update driver successfully uninstalled");
                }
                else
                {
                    Trace.WriteLine("Failed to uninstall Trident FW update driver");
                    if (ProgressChanged != null)
                        ProgressChanged(0, FirmwareUpdateProgressStatus.FailedToUninstallDfuDriver, true, "Failed to uninstall Trident driver");
                    currentState = State.Done;
                    Cleanup();
                    return;
                }
            }

            // A return code of 0 means success; any other value is kept in LibraryErrorCode.
            if (returnCode == 0)
            {
                if (ProgressChanged != null)
                    ProgressChanged(100, FirmwareUpdateProgressStatus.UpdateCompleted, true, "Update completed");
            }
            else
            {
                LibraryErrorCode = returnCode;
                if (ProgressChanged != null)
                    ProgressChanged(0, FirmwareUpdateProgressStatus.UpdateFailed, true, "Update failed");
            }

            currentState = State.Done;
            Cleanup();
        }

        /// <summary>
        /// Same throttling as the other updater: forwards 100 and any changed integer percent, and
        /// drops repeats, including an initial 0.
        /// </summary>
        void OnProgress(int bytesTotal, int bytesDone, int percent)
        {
            Trace.WriteLine(string.Format("OnProgress: {0}%", percent));
            if (percent == 100 || Math.Abs(percent - lastProgressPercent) >= 1)
            {
                // Notify new percent value if 100% or at least 1% different than last time
                lastProgressPercent = percent;
                if (ProgressChanged != null)
                    ProgressChanged(percent, FirmwareUpdateProgressStatus.Updating, false, "Updating firmware");
            }
        }

        /// <summary>
        /// Chooses the driver by vendorId: the audio-class ID gets the file under Old, and any
        /// other ID the file under New. The path is resolved against the executable's directory.
        /// </summary>
        bool InstallFirmwareUpdateDriver()
        {
            String driverfile;

            if (vendorId == (int)UsbConstants.VendorIdType.Jabra_UsbAudioClass)
            {
                driverfile = @"DFU Drivers\Trident\Old\JabraUac2.inf";
            }
            else
            {
                driverfile = @"DFU Drivers\Trident\New\JabraTrident.inf";
            }

            driverfile = Path.Combine(Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName), driverfile);
            Trace.WriteLine("Attempting to load Trident driver at " + driverfile);
            if (TridentFwUpdateApi.InstallTridentFirmwareUpdateDriver(vendorId, fwUpdateModePid, driverfile))
            {
                // Driver installed successfully. Start timer to check for device in dfu mode (again)
                Trace.WriteLine("InstallTridentFirmwareUpdateDriver succeeded");
                // Resets the miss count so the detection limit starts over after a new driver
                // install.
                dfuModeDetectionRetryCount = 0;
                if (ProgressChanged != null)
                    ProgressChanged(0, FirmwareUpdateProgressStatus.LoadingDfuDriver, false, "Loading firmware update driver");

                // Each successful install replaces the detection timer with a new one armed for 5
                // seconds; the old one is disposed first so it cannot fire again.
                if (timerDfuDeviceDetection != null)
                    timerDfuDeviceDetection.Dispose();
                timerDfuDeviceDetection = new Timer(new TimerCallback(TimerDfuDeviceDetectionTick));
                timerDfuDeviceDetection.Change(5000, Timeout.Infinite);

                return true;
            }

            // A failed install sets FAILED_TO_LOAD_CUSTOM_DRIVER and cleans up, which ends the
            // update.
            Trace.WriteLine("InstallTridentFirmwareUpdateDriver failed");
            preconditionStatus = PreconditionStatusCode.FAILED_TO_LOAD_CUSTOM_DRIVER;
            if (ProgressChanged != null)
                ProgressChanged(0, FirmwareUpdateProgressStatus.Warning, true, "Failed to load firmware update driver");
            Cleanup();
            return false;
        }

        /// <summary>
        /// Rearms a one-shot timer, ignoring null and swallowing ObjectDisposedException from a
        /// timer that Cleanup has already released.
        /// </summary>
        static void RestartTimer(Timer timer, int dueTime)
        {
            if (timer == null)
                return;
            try
            {
                timer.Change(dueTime, Timeout.Infinite);
            }
            catch (ObjectDisposedException)
            { }
        }

        /// <summary>
        /// Releases both timers and the temp folder, setting each to null so repeated calls do
        /// nothing; errors while deleting the folder are ignored.
        /// </summary>
        void Cleanup()
        {
            Trace.WriteLine("Cleanup() called");
            if (timerDfuDeviceDetection != null)
            {
                timerDfuDeviceDetection.Dispose();
                timerDfuDeviceDetection = null;
            }

            if (startFirmwareUpdateTimer != null)
            {
                startFirmwareUpdateTimer.Dispose();
                startFirmwareUpdateTimer = null;
            }

            if (unzipTempFolder != null)
            {
                if (Directory.Exists(unzipTempFolder))
                {
                    try
                    {
                        FileUtilities.DeleteFolder(unzipTempFolder);
                    }
                    catch
                    { }
                }
                unzipTempFolder = null;
            }
        }

        /// <summary>
        /// Frees the timers and extracted files; a download already running in a timer callback
        /// keeps running.
        /// </summary>
        public void Dispose()
        {
            Cleanup();  
        }
    }
}
