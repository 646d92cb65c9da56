using System;
using ConexantFwUpdate;
using FwBuildVectorReader;

namespace FirmwareUpdateApi
{
    /// <summary>
    /// Handles the firmware update process. 
    /// Matches firmware and target device by USB product ID.
    /// Call <see cref="StartUpdate"/> to initiate the process.
    /// </summary>
    public class ConexantFirmwareUpdater : IFirmwareUpdater, IDisposable
    {
        private IDevice device;
        private string firmwareFile;
        private string unzipTempFolder;
        private PreconditionStatusCode preconditionStatus;
        private BuildVectorInfo buildVector;
        private int additionalTargetPid;
        private int fwuUsagePage;
        private int fwUpdateModePid;
        private int lastProgressPercent;
        private string fwFile;
        private System.Threading.Timer startFirmwareUpdateTimer;
        ConexantFwUpdateApi.ProgressHandler progressCallback;

        private enum State
        {
            Ready,
            Started,
            Downloading,
            Done
        }

        /// <summary>
        /// Constructor, prepares the firmware update process for the device and firmware file given
        /// </summary>
        /// <param name="device"></param>
        /// <param name="firmwareFile"></param>
        internal ConexantFirmwareUpdater(IDevice device, string firmwareFile) : this(device, firmwareFile, 0) { }

        /// <summary>
        /// Constructor, prepares the firmware update process for the device and firmware file given
        /// and a 'cloned' USB product ID supported by a different target
        /// </summary>
        /// <param name="device"></param>
        /// <param name="firmwareFile"></param>
        /// <param name="additionalTargetPid"></param>
        internal ConexantFirmwareUpdater(IDevice device, string firmwareFile, int additionalTargetPid)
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
            this.additionalTargetPid = additionalTargetPid;

            Initialize();
        }

        /// <summary>
        /// Constructor, device is in update mode with specified firmware update mode USB product ID
        /// </summary>
        /// <param name="device"></param>
        /// <param name="firmwareFile"></param>
        internal ConexantFirmwareUpdater(IRecoverableDevice device, string firmwareFile)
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
            this.fwUpdateModePid = device.FirmwareUpdateModeProductId;
            this.fwuUsagePage = 0x0c;

            Initialize();
        }

        /// <summary>
        /// Constructor, device is in update mode with specified firmware update mode USB product ID
        /// and a 'cloned' USB product ID supported by a different target
        /// </summary>
        /// <param name="device"></param>
        /// <param name="firmwareFile"></param>
        /// <param name="additionalTargetPid"></param>
        internal ConexantFirmwareUpdater(IRecoverableDevice device, string firmwareFile, int additionalTargetPid) : this(device, firmwareFile)
        {
            this.additionalTargetPid = additionalTargetPid;
        }

        /// <summary>
        /// The status of preconditions for starting the firmware update process.
        /// </summary>
        public PreconditionStatusCode PreconditionStatus
        {
            get
            {
                if ((preconditionStatus == PreconditionStatusCode.SubtargetFirmwareVersionsAreUpToDate) && !SkipSubtargetUpdateIfUpToDate)
                {
                    preconditionStatus = PreconditionStatusCode.Ok;
                }
                return preconditionStatus;
            }
        }

        /// <summary>
        /// Gets the firmware version contained in the firmware file.
        /// Note that a Version can have a Build component (Major.Minor.Build)
        /// even if the device does not report a Build component version.
        /// In this case the firmware file version has the highest Build component.
        /// </summary>
        public Version FirmwareFileVersion { get; private set; }

        /// <summary>
        /// Gets the firmware version reported by the device.
        /// May be <c>null</c> in case of a target device in firmware update mode,
        /// and <see cref="FirmwareFileVersion"/> must be checked in this case.
        /// Note that a Version can have a Build component (Major.Minor.Build) even
        /// if the fileset has a higher version number in its Build component.
        /// </summary>
        public Version DeviceFirmwareVersion { get; private set; }

        /// <summary>
        /// Language code (DFU-specific) to be installed. 0 means do not change.
        /// </summary>
        public int LanguageCode { get; set; }

        /// <summary>
        /// Language pack region (DFU-specific) to be installed. 0 means do not change.
        /// </summary>
        public int LanguagePackRegion { get; set; }

        /// <summary>
        /// Tune pack region. Not used by the Conexant update.
        /// </summary>
        public int TunePackRegion { get; set; }

        /// <summary>
        /// Gets the information about which subtargets can be updated in the combined
        /// firmware file. Returns <c>null</c> if this is not a combined file.
        /// </summary>
        public FirmwareBuildVector BuildVectorInfo { get { return buildVector == null ? null : new FirmwareBuildVector(buildVector); } }

        /// <summary>
        /// Gets a value indicating whether the firmware on the device is the same as the firmware file.
        /// </summary>
        public bool IsFirmwareUpToDate
        {
            get
            {
                if (FirmwareFileVersion == null || DeviceFirmwareVersion == null)
                {
                    return false;
                }

                // If Build < 0 no build number is available: don't compare Build values
                var deviceVersion = DeviceFirmwareVersion;
                var fileVersion = FirmwareFileVersion;

                if (deviceVersion.Build < 0)
                {
                    deviceVersion = new Version(deviceVersion.Major, deviceVersion.Minor, 0);
                }

                if (fileVersion.Build < 0)
                {
                    fileVersion = new Version(fileVersion.Major, fileVersion.Minor, 0);
                }

                return deviceVersion.CompareTo(fileVersion) == 0;
            }
        }

        /// <summary>
        /// A device with subtargets has updateableSubgroup which concerns
        /// certain firmware in the firmware file. If true the update is skipped if this specific
        /// firmware is newer on device than in file so that the device is protected from rollback.
        /// For the headset the updateableSubgroup is the DSP firmware, for
        /// the dock it is the dock key list.
        /// </summary>
        public bool SkipSubtargetUpdateIfUpToDate { get; set; }

        /// <summary>
        /// Optional to produce a Html log file for diagnostic purposes after a firmware update.
        /// </summary>
        public bool CreateLogFile { get; set; }

        /// <summary>
        /// Always false.
        /// </summary>
        public bool IsCustomDriverRequired { get { return false; } }

        /// <summary>
        /// Always false.
        /// </summary>
        public bool IsAdminRightsRequiredForDriverInstallation { get { return false; } }

        /// <summary>
        /// Must some preconditions be relaxed to also support those devices in the firmware file with no docked headset. 
        /// </summary>
        public bool AllowNoDockedHeadset { get; set; }

        /// <summary>
        /// Always false.
        /// </summary>
        public bool HeadsetMustBeUndockedBeforeRecovery { get { return false; } }

        /// <summary>
        /// Gets an update duration estimate in number of seconds. Please note that the estimate is only reliable
        /// when this feature is supported on device. Zero means no time estimate is available.
        /// </summary>
        public int FirmwareUpdateDurationInSeconds
        {
            get
            {
                return device != null ? device.FirmwareUpdateDurationInSeconds : 0;
            }
        }

        /// <summary>
        /// The error code returned by the native update library
        /// </summary>
        public int LibraryErrorCode { get; private set; }

        private State currentState = State.Ready;
        public event FirmwareUpdateProgressHandler ProgressChanged;

        /// <summary>
        /// Starts the firmware update process. Returns <c>true</c> on success.
        /// </summary>
        public bool StartUpdate()
        {
            if (currentState != State.Ready)
            {
                preconditionStatus = PreconditionStatusCode.FirmwareUpdateNotAllowed;
                if (ProgressChanged != null)
                {
                    ProgressChanged(0, FirmwareUpdateProgressStatus.Failed, true, "New instance required to start firmware update again");
                }
                if (currentState == State.Done)
                {
                    Cleanup();
                }
                return false;
            }

            if (PreconditionStatus != PreconditionStatusCode.Ok)
            {
                if (ProgressChanged != null)
                {
                    ProgressChanged(0, FirmwareUpdateProgressStatus.Failed, true, 
                        preconditionStatus == PreconditionStatusCode.SubtargetFirmwareVersionsAreUpToDate ? 
                        "Firmware is already up-to-date" : "Preconditions are not fulfilled");
                }
                Cleanup();
                return false;
            }

            currentState = State.Started;

            startFirmwareUpdateTimer = new System.Threading.Timer(StartFirmwareUpdateTimerTick); 
            // wait a sec to allow UI starting wait animation before updating
            startFirmwareUpdateTimer.Change(1000, System.Threading.Timeout.Infinite);

            return true;
        }

        /// <summary>
        /// This function does nothing for the Conexant update process because after the
        /// firmware update has succeeded the device is only detached for a short moment after
        /// beginning to reboot. Unfortunately this detach and reattach sequence may take place in completely 
        /// different order than it took place during updating so that there is no way to find out 
        /// which device on the device bus that is the updated one.
        /// </summary>
        /// <param name="device"></param>
        /// <returns></returns>
        public bool OnDeviceAttachedAfterUpdate(IDevice device)
        {
            return true;
        }

        /// <summary>
        /// For the sake of MVC bindability in the UI all validity checks
        /// are done at creation of the firmware updater.
        /// </summary>
        private void Initialize()
        {
            currentState = State.Ready;

            progressCallback = OnProgress;

            if (!System.IO.File.Exists(firmwareFile))
            {
                preconditionStatus = PreconditionStatusCode.FirmwareFileDoesNotExist;
                Cleanup();
                return;
            }

            this.buildVector = new BuildVectorInfo();

            unzipTempFolder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "FwuTempFiles" + Guid.NewGuid().ToString("N"));
            try
	        {	        
                 buildVector.Load(firmwareFile, unzipTempFolder);
	        }
	        catch (Exception e)
	        {
                System.Diagnostics.Trace.WriteLine("BuildVector.Load exception: " + e.Message);
                preconditionStatus = PreconditionStatusCode.FirmwareFileDataError;
                Cleanup();
		        return;
	        }

            FirmwareFileVersion = buildVector.MainVersion;
            try
            {
                BuildVectorInfo.FirmwareInfo firmwareInfo = buildVector.FirmwareFiles[FwuInterface.BuildVectorInfo.TargetID.ConexantFirmware];
                fwFile = firmwareInfo.Filename;
            }
            catch (System.Collections.Generic.KeyNotFoundException)
            {
                // The DSP target was not part of the update file
                this.preconditionStatus = PreconditionStatusCode.FirmwareFileDataError;
                Cleanup();
                return;
            }

            if (this.device != null)
            {
                DeviceFirmwareVersion = device.FirmwareVersion;
                try
                {
                    fwUpdateModePid = device.FirmwareUpdateModeProductId;
                    fwuUsagePage = 0x0c; // the device's page in firmware update mode, as for a recoverable device
                }
                catch (Exception)
                {
                    this.preconditionStatus = PreconditionStatusCode.DeviceConnectionError;
                    Cleanup();
                    return;
                }
            }

            // this is either the PID from the connected target or an explicitly given additional Target PID
            if (!(buildVector.IsUsbPidSupported(fwUpdateModePid) || buildVector.IsUsbPidSupported(additionalTargetPid)))
            {
                preconditionStatus = PreconditionStatusCode.PidsDoNotMatch;
                Cleanup();
                return;
            }

            preconditionStatus = IsFirmwareUpToDate ?
                PreconditionStatusCode.SubtargetFirmwareVersionsAreUpToDate : PreconditionStatusCode.Ok;
        }

        private void StartFirmwareUpdateTimerTick(object state)
        {
            System.Diagnostics.Trace.WriteLine("StartFirmwareUpdateTimerTick called");

            currentState = State.Downloading;

            // To avoid NATIVE_ERROR_SESSION_RUNNING_ERR we use the PID when the device was in update mode to start firmware
            // update, because the DeviceAttached event for the device in update mode can be received before all references
            // to the HID Device has been released by the JTK in the FirmwareUpdateManager class.
            var returnCode = ConexantFwUpdateApi.DownloadFirmware(fwUpdateModePid, fwuUsagePage, fwFile, progressCallback);
            if (returnCode == ReturnCode.OK)
            {
                if (ProgressChanged != null)
                {
                    // The T/D API is not 100% reliable so always report 100% when the operation has completed its course
                    ProgressChanged(100,
                        FirmwareUpdateProgressStatus.DspOperationCompleted,
                        true, 
                        "Update completed");
                }
            }
            else
            {
                LibraryErrorCode = (int)returnCode;
                if (ProgressChanged != null)
                {
                    ProgressChanged(0, FirmwareUpdateProgressStatus.DspOperationFailed, true,
                        "Update failed");
                }
            }

            currentState = State.Done;
            Cleanup();
        }

        private void OnProgress(int bytesTotal, int bytesDone, int percent)
        {
            System.Diagnostics.Trace.WriteLine(string.Format("OnConexantProgress: {0}%", percent));
            // Throttling: Only report change when percentage has changed by 1 or complete
            if (percent == 100 || Math.Abs(percent - lastProgressPercent) >= 1) 
            {
                lastProgressPercent = percent;
                if (ProgressChanged != null)
                {
                    ProgressChanged(percent, FirmwareUpdateProgressStatus.Updating,
                        false, 
                        "Updating firmware");
                }
            }
        }

        private void Cleanup()
        {
            System.Diagnostics.Trace.WriteLine("Cleanup() called");
            if (startFirmwareUpdateTimer != null)
            {
                startFirmwareUpdateTimer.Dispose();
                startFirmwareUpdateTimer = null;
            }
            if (unzipTempFolder != null)
            {
                if (System.IO.Directory.Exists(unzipTempFolder))
                {
                    try { FileUtilities.DeleteFolder(unzipTempFolder); }
                    catch { }
                }
                unzipTempFolder = null;
            }
        }

        public void Dispose()
        {
            Cleanup();
        }
    }
}
