/*
 * Drives a one-shot firmware update of a Trident device through TridentFwUpdateApi and reports
 * every step and outcome through ProgressChanged. Construction runs Initialize, which validates
 * the firmware package, unpacks its build vector into a temporary folder, picks the main firmware
 * image, checks the PID and records a precondition status. StartUpdate looks for a device already
 * in firmware update mode under two vendor IDs. Depending on what it finds, it starts the download
 * timer, installs the update driver, or asks the device to enter update mode and then polls for it
 * with the detection timer. The timer callbacks share the vendorId, PID, state and timer fields,
 * and they end in Cleanup, which disposes both timers and deletes the temporary folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using FwBuildVectorReader;
using TridentFwUpdate;

namespace FirmwareUpdateApi
{
    /// <summary>
    /// Firmware updater for Trident headsets.
    /// </summary>
    public class NewTridentFirmwareUpdater : IFirmwareUpdater, IDisposable
    {
        /// <summary>
        /// The third argument is true on every aborting or finishing call and false on interim
        /// ones. Calls made from the timer callbacks arrive on thread-pool threads, not on the
        /// caller's thread.
        /// </summary>
        public event FirmwareUpdateProgressHandler ProgressChanged;

        /// <summary>
        /// StartUpdate proceeds only from Ready. Started covers entering update mode, loading the
        /// driver and detecting the device. Downloading lasts while DownloadFirmware runs, and Done
        /// follows it.
        /// </summary>
        private enum State
        {
            Ready,
            Started,
            Downloading,
            Done
        }

        /// <summary>
        /// The IRecoverableDevice constructors leave this null, so StartUpdate then has no device
        /// it can ask to enter update mode.
        /// </summary>
        private IDevice device;
        private string firmwareFile;
        private string unzipTempFolder;
        private PreconditionStatusCode preconditionStatus;
        private FirmwareBuildVector buildVector;

        /// <summary>
        /// A second PID that the build-vector check in Initialize also accepts. It is 0 when a
        /// two-argument constructor is used.
        /// </summary>
        private int additionalTargetPid;
        /// <summary>
        /// The product ID the device has in firmware update mode. Every device count, driver
        /// install and download uses it.
        /// </summary>
        private int fwUpdateModePid;
        /// <summary>
        /// Counts consecutive detection ticks that found no device in update mode. A successful
        /// driver install resets it to 0.
        /// </summary>
        private int dfuModeDetectionRetryCount;
        /// <summary>
        /// The last percent forwarded by OnProgress. It starts at 0.
        /// </summary>
        private int lastProgressPercent;
        private string fwFile;
        private Timer timerDfuDeviceDetection;
        private Timer startFirmwareUpdateTimer;
        /// <summary>
        /// Held in a field so the delegate passed to DownloadFirmware stays referenced for the
        /// whole download.
        /// </summary>
        private TridentFwUpdateApi.ProgressHandler progressCallback;
        private State currentState;

        /// <summary>
        /// Vendor IDs that StartUpdate probes in this order. vendorId starts at the first and
        /// switches to the second only when a device is found under it.
        /// </summary>
        private const int DefaultVendorId = 2830;
        private const int AlternateVendorId = 1869;

        private int vendorId = DefaultVendorId;

        #region Constructors
        internal NewTridentFirmwareUpdater(IDevice device, string firmwareFile)
            : this(device, firmwareFile, 0)
        {
        }

        /// <summary>
        /// Throws ArgumentNullException for a null device or file path. Problems Initialize detects
        /// are recorded in preconditionStatus instead of thrown.
        /// </summary>
        internal NewTridentFirmwareUpdater(IDevice device, string firmwareFile, int additionalTargetPid)
        {
            if (device == null)
                throw new ArgumentNullException("device");
            if (firmwareFile == null)
                throw new ArgumentNullException("firmwareFile");

            this.device = device;
            this.firmwareFile = firmwareFile;
            this.additionalTargetPid = additionalTargetPid;

            Initialize();
        }

        internal NewTridentFirmwareUpdater(IRecoverableDevice device, string firmwareFile)
            : this(device, firmwareFile, 0)
        {
        }

        /// <summary>
        /// Takes only the update-mode PID from the device and never stores the device, so the
        /// device field stays null. As a result, Initialize skips the firmware version read,
        /// IsFirmwareUpToDate is false, and StartUpdate aborts with AbortedDeviceNotFound when no
        /// device is found in update mode or as a plain USB device.
        /// </summary>
        internal NewTridentFirmwareUpdater(IRecoverableDevice device, string firmwareFile, int additionalTargetPid)
        {
            if (device == null)
                throw new ArgumentNullException("device");
            if (firmwareFile == null)
                throw new ArgumentNullException("firmwareFile");

            this.firmwareFile = firmwareFile;
            fwUpdateModePid = device.FirmwareUpdateModeProductId;
            this.additionalTargetPid = additionalTargetPid;

            Initialize();
        }
        #endregion

        #region IFirmwareUpdater implementation
        /// <summary>
        /// Reading this property has a side effect. If Initialize found the firmware up to date and
        /// SkipSubtargetUpdateIfUpToDate is false, the field is reset to NoError for good, so
        /// setting the flag to true afterwards no longer blocks the update.
        /// </summary>
        public PreconditionStatusCode PreconditionStatus
        {
            get
            {
                if (preconditionStatus == PreconditionStatusCode.FirmwareIsUpdatedError && !SkipSubtargetUpdateIfUpToDate)
                    preconditionStatus = PreconditionStatusCode.NoError;
                return preconditionStatus;
            }
        }

        public Version FirmwareFileVersion { get; private set; }
        public Version DeviceFirmwareVersion { get; private set; }
        public int LanguageCode { get; set; }
        public int LanguagePackRegion { get; set; }
        public int TunePackRegion { get; set; }
        public FirmwareBuildVector BuildVectorInfo { get { return buildVector; } }
        /// <summary>
        /// A missing Build component is padded with 0 before the compare. For example, device 1.4
        /// and file 1.4.0 both become 1.4.0 and count as equal. Revision is compared as it is. The
        /// result is false when either version is unknown.
        /// </summary>
        public bool IsFirmwareUpToDate
        {
            get
            {
                if (FirmwareFileVersion == null || DeviceFirmwareVersion == null)
                    return false;
                var deviceFwVer = DeviceFirmwareVersion;
                var firmwareVer = FirmwareFileVersion;
                if (deviceFwVer.Build < 0)
                    deviceFwVer = new Version(deviceFwVer.Major, deviceFwVer.Minor, 0);
                if (firmwareVer.Build < 0)
                    firmwareVer = new Version(firmwareVer.Major, firmwareVer.Minor, 0);
                return deviceFwVer.CompareTo(firmwareVer) == 0;
            }
        }
        public bool SkipSubtargetUpdateIfUpToDate { get; set; }
        public bool CreateLogFile { get; set; }

        public bool IsCustomDriverRequired { get { return true; } }

        public bool IsAdminRightsRequiredForDriverInstallation { get { return false; } }

        public bool AllowNoDockedHeadset { get; set; }

        public bool HeadsetMustBeUndockedBeforeRecovery { get { return false; } }

        public int LibraryErrorCode { get; private set; }

        /// <summary>
        /// Returns true once a driver install, detection timer or download timer has been set off.
        /// Returns false after any refusal or abort, and each of those raises an aborting
        /// ProgressChanged event first.
        /// </summary>
        public bool StartUpdate()
        {
            if (currentState != State.Ready)
            {
                preconditionStatus = PreconditionStatusCode.ExecuteMethodCanOnlyBeCalledOnce;
                if (ProgressChanged != null)
                    ProgressChanged(0, FirmwareUpdateProgressStatus.Aborted, true, "New instance required to start firmware update again");
                // Started and Downloading are left alone, so the update already in progress keeps
                // its timers and temporary folder.
                if (currentState == State.Done)
                    Cleanup();
                return false;
            }

            // Reads the property rather than the field, so an up-to-date device still passes
            // unless SkipSubtargetUpdateIfUpToDate is set.
            if (PreconditionStatus != PreconditionStatusCode.NoError)
            {
                if (ProgressChanged != null)
                    ProgressChanged(0, FirmwareUpdateProgressStatus.Aborted, true,
                        preconditionStatus == PreconditionStatusCode.FirmwareIsUpdatedError ? "Firmware is already up-to-date" : "Preconditions are not fulfilled");
                Cleanup();
                return false;
            }

            // Check if multiple identical device pids are present 
            // Another updater instance is probably running in that case trying to update the same device
            int numFwUpdateModeDevices = TridentFwUpdateApi.GetNumberOfTridentDevicesInFirmwareUpdateMode(DefaultVendorId, fwUpdateModePid);
            if (numFwUpdateModeDevices > 1)
            {
                preconditionStatus = PreconditionStatusCode.MultipleDevicesOfSamePidConnected;
                if (ProgressChanged != null)
                    ProgressChanged(0, FirmwareUpdateProgressStatus.Aborted, true, "Multiple identical devices connected");
                Cleanup();
                return false;
            }

            // No device is in update mode under the default vendor ID. The count is repeated under
            // the alternate ID, and if that also finds none, the code looks for the device as a
            // plain USB device that needs the update driver first.
            if (numFwUpdateModeDevices == 0)
            {
                // Check for device using TridentFwUpdate.dll
                numFwUpdateModeDevices = TridentFwUpdateApi.GetNumberOfTridentDevicesInFirmwareUpdateMode(AlternateVendorId, fwUpdateModePid);
                if (numFwUpdateModeDevices > 1)
                {
                    preconditionStatus = PreconditionStatusCode.MultipleDevicesOfSamePidConnected;
                    if (ProgressChanged != null)
                        ProgressChanged(0, FirmwareUpdateProgressStatus.Aborted, true, "Multiple identical devices connected");
                    Cleanup();
                    return false;
                }

                if (numFwUpdateModeDevices == 0)
                {
                    // Check for device using generic USB HID functionality
                    if (UsbUtilities.IsUsbDevicePresent(AlternateVendorId, fwUpdateModePid))
                    {
                        vendorId = AlternateVendorId;
                        // Returns here with the state still Ready. InstallFirmwareUpdateDriver
                        // sets Started only on success, and its detection timer carries the flow
                        // on from there.
                        return InstallFirmwareUpdateDriver();
                    }
                }
                else if (numFwUpdateModeDevices == 1)
                    vendorId = AlternateVendorId;
            }

            currentState = State.Started;

            // Zero means no device was found in update mode under either vendor ID. The normal
            // device must therefore be switched into update mode and then found by the detection
            // timer.
            if (numFwUpdateModeDevices == 0)
            {
                if (device == null)
                {
                    if (ProgressChanged != null)
                        ProgressChanged(0, FirmwareUpdateProgressStatus.AbortedDeviceNotFound, true, "No compatible device found");
                    Cleanup();
                    return false;
                }

                try
                {
                    device.EnterFwUpdateMode();
                }
                catch (Exception)
                {
                    if (ProgressChanged != null)
                        ProgressChanged(0, FirmwareUpdateProgressStatus.AbortFwUpdateDeviceError, true, "Enter firmware update mode command failed");
                    Cleanup();
                    return false;
                }

                if (ProgressChanged != null)
                    ProgressChanged(0, FirmwareUpdateProgressStatus.StartingFwUpdate, false, "Switching device to firmware update mode");
                // The first detection tick comes 5000 ms later, which gives the device time to
                // appear in update mode.
                timerDfuDeviceDetection.Change(5000, Timeout.Infinite);
                return true;
            }
            else
            {
                // Exactly one device is already in update mode, so the download starts after 500
                // ms.
                startFirmwareUpdateTimer.Change(500, Timeout.Infinite);
                return true;
            }
        }

        /// <summary>
        /// Runs once from each constructor. It leaves preconditionStatus at the first failure it
        /// finds, or at FirmwareIsUpdatedError or NoError when every check passes. The timers are
        /// created only after every check passes, so an instance that failed has none.
        /// </summary>
        private void Initialize()
        {
            currentState = State.Ready;
            progressCallback = OnProgress;

            // Check that firmware file exists
            if (!File.Exists(firmwareFile))
            {
                preconditionStatus = PreconditionStatusCode.BinFileDoesntExist;
                Cleanup();
                return;
            }

            // The GUID in N format adds 32 hex digits without hyphens, so each instance unpacks
            // into its own folder.
            unzipTempFolder = Path.Combine(Path.GetTempPath(), "FenlarioTempFiles" + Guid.NewGuid().ToString("N"));

            // Load build vector from firmware file
            try
            {
                buildVector = BuildVectorReader.Load(firmwareFile, unzipTempFolder);
            }
            catch (Exception ex)
            {
                Trace.WriteLine("BuildVectorReader.Load exception: " + ex.Message);
                preconditionStatus = PreconditionStatusCode.BinFileCorrupt;
                Cleanup();
                return;
            }
            FirmwareFileVersion = buildVector.MainVersion;

            // Check the main target firmware file (one with ContentID=0 and TargetID=1)
            try
            {
                // FirstOrDefault yields null when no entry matches. Reading Filename then throws,
                // and the catch below turns that into BinFileCorrupt.
                FirmwareBuildVector.FirmwareFileInfo mainFwFileInfo = buildVector.FirmwareFiles.FirstOrDefault(f => { return f.ContentId == FirmwareBuildVector.ContentID.FirmwareUpdate && f.TargetId == FirmwareBuildVector.TargetID.AFH; });
                fwFile = mainFwFileInfo.Filename;
            }
            catch (Exception)
            {
                preconditionStatus = PreconditionStatusCode.BinFileCorrupt;
                Cleanup();
                return;
            }

            // Check the product id of the device/devices
            if (device != null)
            {
                // This read sits outside the try below, so an exception from it leaves the
                // constructor.
                DeviceFirmwareVersion = device.FirmwareVersion;

                try
                {
                    fwUpdateModePid = device.FirmwareUpdateModeProductId;
                }
                catch (Exception)
                {
                    preconditionStatus = PreconditionStatusCode.FunctionCallToDeviceFailed;
                    Cleanup();
                    return;
                }
            }

            // The device passes if the build vector lists either its update-mode PID or
            // additionalTargetPid.
            if (!buildVector.IsUsbPidSupported(fwUpdateModePid) &&
                !buildVector.IsUsbPidSupported(additionalTargetPid))
            {
                preconditionStatus = PreconditionStatusCode.DeviceNotSupported;
                Cleanup();
                return;
            }

            startFirmwareUpdateTimer = new Timer(StartFirmwareUpdateTimerTick);
            timerDfuDeviceDetection = new Timer(TimerDfuDeviceDetectionTick);

            // The result depends on DeviceFirmwareVersion, so FirmwareIsUpdatedError can only
            // occur for instances built with an IDevice.
            preconditionStatus = IsFirmwareUpToDate ? PreconditionStatusCode.FirmwareIsUpdatedError : PreconditionStatusCode.NoError;
        }

        /// <summary>
        /// Polls until the device appears in update mode, then hands over to the download timer
        /// after 1000 ms. A tick that finds a driver installation in progress does not count as a
        /// retry.
        /// </summary>
        private void TimerDfuDeviceDetectionTick(object state)
        {
            Trace.WriteLine("TimerDfuDeviceDetectionTick called");

            if (UsbUtilities.IsDriverInstallationInProgress())
            {
                if (ProgressChanged != null)
                    ProgressChanged(0, FirmwareUpdateProgressStatus.StartLoadingDriver, false, "Loading firmware update driver");
                OneShotTimer.Restart(timerDfuDeviceDetection, 5000);
                return;
            }

            // Check for number of connected devices in DFU mode
            // If number is 0, driver might still be being installed. The driver is installed in a different thread which
            // means driver installation may be completed before the device appears in Control Panel.
            // Resume automatic firmware update flow if driver has been installed
            // else check for device state and prompt to replugging the device if the device is not in firmware update mode
            if (TridentFwUpdateApi.GetNumberOfTridentDevicesInFirmwareUpdateMode(vendorId, fwUpdateModePid) == 0)
            {
                dfuModeDetectionRetryCount++;

                // Ticks 3 to 10 without a device reinstall the driver while the device is still
                // visible as a USB HID device. Ticks 1 and 2, and later ticks with no HID device,
                // just poll again, and tick 11 aborts. Without driver activity, that is eleven
                // polls spaced 5000 ms apart.
                if (dfuModeDetectionRetryCount > 2 && dfuModeDetectionRetryCount <= 10 && UsbUtilities.IsUsbHidDevicePresent(vendorId, fwUpdateModePid))
                {
                    // A successful InstallFirmwareUpdateDriver resets the counter to 0, so the
                    // count is saved and restored to keep the eleven-tick limit. If the install
                    // fails, it has already aborted and cleaned up.
                    int retryCount = dfuModeDetectionRetryCount;
                    InstallFirmwareUpdateDriver();
                    dfuModeDetectionRetryCount = retryCount;
                }
                else if (dfuModeDetectionRetryCount > 10)
                {
                    if (ProgressChanged != null)
                        ProgressChanged(0, FirmwareUpdateProgressStatus.AbortedDeviceNotFound, true, "Device not detected in firmware update mode");
                    Cleanup();
                }
                else
                {
                    OneShotTimer.Restart(timerDfuDeviceDetection, 5000);
                }
                return;
            }

            OneShotTimer.Restart(startFirmwareUpdateTimer, 1000);
        }

        /// <summary>
        /// Runs on a thread-pool thread and does not return until DownloadFirmware returns.
        /// Progress arrives through OnProgress in the meantime.
        /// </summary>
        private void StartFirmwareUpdateTimerTick(object state)
        {
            Trace.WriteLine("StartFirmwareUpdateTimerTick called");

            if (vendorId == AlternateVendorId)
            {
                // Make sure new PID is supported by fw file. It is now OK to call TridentFwUpdateApi.Do...() methods.
                int pid = 0;
                // Only the alternate vendor path re-reads the PID. A failed read or a PID of 0
                // skips the check, and the download goes ahead.
                if (TridentFwUpdateApi.ReadFwuModeProductId(ref pid) == ReturnCode.OK && pid != 0)
                {
                    Trace.WriteLine("StartFirmwareUpdateTimerTick: PID read from device = " + pid);
                    if (buildVector != null && (!buildVector.IsUsbPidSupported(pid)))
                    {
                        if (ProgressChanged != null)
                            ProgressChanged(0, FirmwareUpdateProgressStatus.AbortedIncompatibleDevice, true, "Firmware does not match device");
                        Cleanup();
                        // The state stays Started after this abort, so a later StartUpdate is
                        // refused without a second Cleanup.
                        return;
                    }
                }
            }
            // Start firmware download
            currentState = State.Downloading;
            ReturnCode res = TridentFwUpdateApi.DownloadFirmware(vendorId, fwUpdateModePid, fwFile, progressCallback);
            // Cleaned up before telling: the caller may then start another update.
            currentState = State.Done;
            Cleanup();
            if (res == ReturnCode.OK)
            {
                if (ProgressChanged != null)
                    ProgressChanged(100, FirmwareUpdateProgressStatus.FinishedOK, true, "Update completed");
            }
            else
            {
                // Keeps the library's raw return code for callers. After a successful download it
                // keeps its default value.
                LibraryErrorCode = (int)res;
                if (ProgressChanged != null)
                    ProgressChanged(0, FirmwareUpdateProgressStatus.FinishedErrorDeviceUpdateFailed, true, "Update failed");
            }
        }

        /// <summary>
        /// percent is an int, so the test passes on any change and drops repeats. For example, 41,
        /// 41, 42 forwards 41 and 42. 100 is always forwarded, even when repeated. Because
        /// lastProgressPercent starts at 0, an initial 0% call is dropped.
        /// </summary>
        private void OnProgress(int bytesTotal, int bytesDone, int percent)
        {
            Trace.WriteLine(string.Format("TridentFirmwareUpdater.OnProgress: {0}%", percent));

            // Only update if percentage has been updated
            if (percent == 100 || Math.Abs(percent - lastProgressPercent) >= 1)
            {
                lastProgressPercent = percent;
                if (ProgressChanged != null)
                    ProgressChanged(percent, FirmwareUpdateProgressStatus.FirmwareUpdate, false, "Updating firmware");
            }
        }

        /// <summary>
        /// Installs the update driver from the INF under the executable's folder for vendorId and
        /// fwUpdateModePid. On success it zeroes the retry counter, polls for the device again
        /// after 5000 ms and sets Started. On failure it records
        /// IncorrectDllVersionVersionInstalled, raises Aborted, cleans up and returns false.
        /// </summary>
        private bool InstallFirmwareUpdateDriver()
        {
            // Load INF file
            String exeFolderPath = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
            String infFilePath = Path.Combine(exeFolderPath, @"DFU Drivers\Trident\New\FenlarioTrident.inf");

            Trace.WriteLine("Attempting to load Trident driver at " + infFilePath);
            if (TridentFwUpdateApi.InstallTridentFirmwareUpdateDriver(vendorId, fwUpdateModePid, infFilePath))
            {
                Trace.WriteLine("InstallTridentFirmwareUpdateDriver succeeded");

                dfuModeDetectionRetryCount = 0;
                if (ProgressChanged != null)
                    ProgressChanged(0, FirmwareUpdateProgressStatus.StartLoadingDriver, false, "Loading firmware update driver");
                OneShotTimer.Restart(timerDfuDeviceDetection, 5000);
                currentState = State.Started;
                return true;
            }
            else
            {
                // driver install failed
                preconditionStatus = PreconditionStatusCode.IncorrectDllVersionVersionInstalled;
                if (ProgressChanged != null)
                    ProgressChanged(0, FirmwareUpdateProgressStatus.Aborted, true, "Failed to load firmware update driver");
                Cleanup();
            }
            return false;
        }

        /// <summary>
        /// Each resource is set to null after it is released, so a second call only writes the
        /// trace line. An error while deleting the folder is swallowed and does not escape Cleanup.
        /// </summary>
        private void Cleanup()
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

            // Delete the temp unzip folder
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
        #endregion

        #region IDispose implementation
        public void Dispose()
        {
            // Make sure temp files and folders are deleted.
            // Normally this happens when the firmware update process ends normally or gets aborted, but due to the 
            // asynchronous nature of the updater, it may happen that an updater instance is destroyed that was never
            // used, or before finishing.
            // However, relying on the destructor of the class could theoretically result in the device destructor 
            // also running, which could then result in device callbacks being called from the wrong thread.
            Cleanup();
        }
        #endregion
    }
}
