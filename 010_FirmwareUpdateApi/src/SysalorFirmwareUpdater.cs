/*
 * Writes a build vector's images to a device through its HID bootloader, driven by callbacks from
 * SysalorHidFwUpdateApi. Either constructor runs Initialize, which loads the build vector through
 * a temporary folder, checks the device's product id and sets Match, or NoMatch when the device
 * already runs that version. StartUpdate, allowed once, queues the images and sets up the library,
 * then opens the device at once if it is already in firmware update mode, or switches it there and
 * polls with a one-shot timer. OnDevicePresent and OnProgress then write the images in turn, boot
 * the new firmware and report completion.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using FwBuildVectorReader;
using IxriFen;

namespace FirmwareUpdateApi
{
    /// <summary>
    /// Firmware updater for devices with the HID bootloader: the device restarts in its bootloader
    /// (firmware update mode), takes each image of the build vector that names a bootloader target,
    /// in the vector's update order, and boots its new firmware.
    /// </summary>
    public class SysalorFirmwareUpdater : IFirmwareUpdater, IDisposable
    {
        private const int DefaultVendorId = 0x0B0E;

        /// <summary>
        /// Ready until StartUpdate passes its checks; Done only after the library reports the
        /// reboot. StartUpdate accepts only Ready.
        /// </summary>
        private enum State
        {
            Ready,
            Started,
            Updating,
            Done
        }

        public event FirmwareUpdateProgressHandler ProgressChanged;

        /// <summary>
        /// Null for a device found in firmware update mode, and set to null by Cleanup.
        /// </summary>
        private IDevice device;
        private string firmwareFile;
        private string unzipTempFolder;
        private PreconditionStatusCode preconditionStatus;
        private BuildVectorInfo buildVector;
        /// <summary>
        /// The recovery constructor replaces this default with the device's own firmware update
        /// mode vendor id.
        /// </summary>
        private int vendorId = DefaultVendorId;
        private int fwUpdateModePid;
        private int dfuModeDetectionRetryCount;
        /// <summary>
        /// The head is the image being written; it stays queued until the library reports it
        /// verified, so Count includes it.
        /// </summary>
        private Queue<BuildVectorInfo.FirmwareInfo> images;
        private int totalImages;
        private int lastProgress;
        private Timer timerDfuDeviceDetection;
        private SysalorHidFwUpdateApi sysalorFwuApi;
        private State currentState;

        internal SysalorFirmwareUpdater(IDevice device, string firmwareFile)
        {
            if (device == null) throw new ArgumentNullException("device");
            if (firmwareFile == null) throw new ArgumentNullException("firmwareFile");

            this.device = device;
            this.firmwareFile = firmwareFile;
            Initialize();
        }

        internal SysalorFirmwareUpdater(IRecoverableDevice device, string firmwareFile)
        {
            if (device == null) throw new ArgumentNullException("device");
            if (firmwareFile == null) throw new ArgumentNullException("firmwareFile");

            this.firmwareFile = firmwareFile;
            vendorId = device.FirmwareUpdateModeVendorId;
            fwUpdateModePid = device.FirmwareUpdateModeProductId;
            Initialize();
        }

        public PreconditionStatusCode PreconditionStatus
        {
            get
            {
                // Writes the field, so NoMatch turns into Match for good the first time it is read
                // while SkipSubtargetUpdateIfUpToDate is false; setting that flag later no longer
                // restores NoMatch.
                if (preconditionStatus == PreconditionStatusCode.NoMatch && !SkipSubtargetUpdateIfUpToDate)
                {
                    preconditionStatus = PreconditionStatusCode.Match;
                }
                return preconditionStatus;
            }
        }

        public Version FirmwareFileVersion { get; private set; }
        public Version DeviceFirmwareVersion { get; private set; }
        public int LanguageCode { get; set; }
        public int LanguagePackRegion { get; set; }
        public int TunePackRegion { get; set; }

        public FirmwareBuildVector BuildVectorInfo
        {
            // Wraps the loaded vector in a new FirmwareBuildVector on each read; null when loading
            // failed or the file was not found.
            get { return buildVector == null ? null : new FirmwareBuildVector(buildVector); }
        }

        public bool IsFirmwareUpToDate
        {
            // Uses Version equality, so 1.2 and 1.2.0 count as different; a null device version,
            // as for a device found in firmware update mode, never counts as up to date.
            get { return DeviceFirmwareVersion != null && FirmwareFileVersion != null && DeviceFirmwareVersion.CompareTo(FirmwareFileVersion) == 0; }
        }

        public bool SkipSubtargetUpdateIfUpToDate { get; set; }
        public bool CreateLogFile { get; set; }
        public bool IsCustomDriverRequired { get { return false; } }
        public bool IsAdminRightsRequiredForDriverInstallation { get { return false; } }
        public bool AllowNoDockedHeadset { get; set; }
        public bool HeadsetMustBeUndockedBeforeRecovery { get { return false; } }
        public int LibraryErrorCode { get; private set; }

        public bool StartUpdate()
        {
            // While Started or Updating, the refusal does not call Cleanup, so the running update
            // goes on; after Done, Cleanup runs again.
            if (currentState != State.Ready)
            {
                preconditionStatus = PreconditionStatusCode.ExecuteMethodCanOnlyBeCalledOnce;
                TriggerProgressChanged(0, FirmwareUpdateProgressStatus.Aborted, true, "New instance required to start firmware update again");
                if (currentState == State.Done)
                {
                    Cleanup();
                }
                return false;
            }

            // Read through the property so the NoMatch-to-Match rule applies; a refusal leaves the
            // state Ready, so later calls are refused here again.
            if (PreconditionStatus != PreconditionStatusCode.Match)
            {
                TriggerProgressChanged(0, FirmwareUpdateProgressStatus.Aborted, true,
                    preconditionStatus == PreconditionStatusCode.NoMatch ? "Firmware is already up-to-date" : "Preconditions are not fulfilled");
                Cleanup();
                return false;
            }

            currentState = State.Started;
            // GetImages runs now, so LanguagePackRegion must be set before StartUpdate.
            images = new Queue<BuildVectorInfo.FirmwareInfo>(GetImages());
            totalImages = images.Count;

            sysalorFwuApi = new SysalorHidFwUpdateApi();
            string logFilename = null;
            // The log goes under the local application data folder in Fenlario\SysalorFwu;
            // otherwise Init gets null.
            if (CreateLogFile)
            {
                string logFileFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Fenlario");
                Directory.CreateDirectory(logFileFolder);
                logFilename = Path.Combine(logFileFolder, "SysalorFwu");
            }
            sysalorFwuApi.Init(logFilename);
            // Both handlers are registered before any OpenDevice call.
            sysalorFwuApi.SetProgressHandler(OnProgress);
            sysalorFwuApi.SetDevicePresentHandler(OnDevicePresent);
            // Created without a due time, so it does not fire until Change is called.
            timerDfuDeviceDetection = new Timer(TimerDfuDeviceDetectionTick);

            // A device already in firmware update mode is opened at once and the timer never
            // starts.
            if (UsbUtilities.IsUsbDevicePresent(vendorId, fwUpdateModePid))
            {
                TriggerProgressChanged(0, FirmwareUpdateProgressStatus.DfuModeDetected, false, "Device detected in firmware update mode");
                return OpenDevice();
            }

            // Only the recovery constructor leaves device null, and such a device had to be
            // present in firmware update mode already.
            if (device == null)
            {
                TriggerProgressChanged(0, FirmwareUpdateProgressStatus.ErrorDeviceNotFound, true, "No compatible device found");
                Cleanup();
                return false;
            }

            try
            {
                device.EnterFwUpdateMode();
            }
            catch (Exception)
            {
                TriggerProgressChanged(0, FirmwareUpdateProgressStatus.ErrorFailedToSwitchToDfu, true, "Enter firmware update mode command failed");
                Cleanup();
                return false;
            }

            TriggerProgressChanged(0, FirmwareUpdateProgressStatus.SwitchingDeviceToDfuMode, false, "Switching device to firmware update mode");
            // First detection check 5 seconds from now, one shot; each failing tick rearms it.
            timerDfuDeviceDetection.Change(5000, Timeout.Infinite);
            // True means the switch was requested; the outcome arrives through ProgressChanged.
            return true;
        }

        /// <summary>The images to write, in their update order: those for a bootloader target.</summary>
        protected virtual IEnumerable<BuildVectorInfo.FirmwareInfo> GetImages()
        {
            // Language packs of the chosen region that name a file, recast as firmware images so
            // they sort with the rest.
            var languagePacks = buildVector.LanguagePacks.Values
                .Where(pack => pack.RegionCode == LanguagePackRegion && pack.LanguagePackFilename != null)
                .Select(pack => new BuildVectorInfo.FirmwareInfo
                {
                    Filename = pack.LanguagePackFilename,
                    Version = pack.LanguagePackVersion,
                    SysalorHidFwuTargetId = pack.SysalorHidFwuTargetId,
                    UpdateOrder = pack.UpdateOrder
                });
            // Drops bootloader and bootloader loader images, adds the language packs, keeps images
            // with a non-negative bootloader target id, and sorts by UpdateOrder; OrderBy is
            // stable, so on equal UpdateOrder firmware files stay ahead of language packs.
            return buildVector.FirmwareFiles.Values
                .Where(file => file.TargetId != FwuInterface.BuildVectorInfo.TargetID.Bootloader && file.TargetId != FwuInterface.BuildVectorInfo.TargetID.BootloaderLoader)
                .Concat(languagePacks)
                .Where(file => file.SysalorHidFwuTargetId >= 0)
                .OrderBy(file => file.UpdateOrder);
        }

        protected BuildVectorInfo BuildVector
        {
            get { return buildVector; }
        }

        private void Initialize()
        {
            currentState = State.Ready;
            // Region 1 applies unless the caller sets another before StartUpdate.
            LanguagePackRegion = 1;

            if (!File.Exists(firmwareFile))
            {
                preconditionStatus = PreconditionStatusCode.FirmwareFileNotFound;
                return;
            }

            // A fresh Guid in "N" form, 32 hex digits, gives each instance its own folder.
            unzipTempFolder = Path.Combine(Path.GetTempPath(), "FenlarioTempFiles" + Guid.NewGuid().ToString("N"));
            try
            {
                buildVector = new BuildVectorInfo();
                buildVector.Load(firmwareFile, unzipTempFolder);
            }
            catch (Exception e)
            {
                Trace.WriteLine("BuildVectorInfo.Load exception: " + e.Message);
                buildVector = null;
                preconditionStatus = PreconditionStatusCode.ReadBuildVectorFailed;
                Cleanup();
                return;
            }
            FirmwareFileVersion = buildVector.MainVersion;

            // A normal-mode device supplies its version and update mode product id; otherwise the
            // product id came from the constructor and no device version exists.
            if (device != null)
            {
                DeviceFirmwareVersion = device.FirmwareVersion;
                fwUpdateModePid = device.FirmwareUpdateModeProductId;
            }

            if (!buildVector.IsUsbPidSupported(fwUpdateModePid))
            {
                preconditionStatus = PreconditionStatusCode.DeviceNotSupported;
                Cleanup();
                return;
            }

            // Example: device 2.3.1 and file 2.3.1 give NoMatch; an updater made from an
            // IRecoverableDevice always gets Match.
            preconditionStatus = IsFirmwareUpToDate ? PreconditionStatusCode.NoMatch : PreconditionStatusCode.Match;
        }

        private void TimerDfuDeviceDetectionTick(object state)
        {
            Trace.WriteLine("TimerDfuDeviceDetectionTick called");

            // A tick while driver installation is in progress counts as a failed check.
            if (!UsbUtilities.IsDriverInstallationInProgress() && UsbUtilities.IsUsbDevicePresent(vendorId, fwUpdateModePid))
            {
                TriggerProgressChanged(0, FirmwareUpdateProgressStatus.DfuModeDetected, false, "Device detected in firmware update mode");
                OpenDevice();
                return;
            }

            // Gives up on the 11th failed check, about 55 seconds after the switch was requested.
            if (++dfuModeDetectionRetryCount > 10)
            {
                TriggerProgressChanged(0, FirmwareUpdateProgressStatus.ErrorDeviceNotFound, true, "Device not detected in firmware update mode");
                Cleanup();
                return;
            }

            TriggerProgressChanged(0, FirmwareUpdateProgressStatus.SearchingFirmwareUpdateMode, false, "Detecting device in firmware update mode");
            // Restart returns quietly if Cleanup has already dropped or disposed the timer.
            OneShotTimer.Restart(timerDfuDeviceDetection, 5000);
        }

        private bool OpenDevice()
        {
            if (!sysalorFwuApi.OpenDevice(vendorId, fwUpdateModePid))
            {
                TriggerProgressChanged(0, FirmwareUpdateProgressStatus.ErrorFailedToStart, true, "Failed to open the device in firmware update mode");
                Cleanup();
                return false;
            }
            return true;
        }

        private void OnDevicePresent(bool headsetPresent)
        {
            currentState = State.Updating;
            UpdateNextImage();
        }

        private void UpdateNextImage()
        {
            if (images.Count == 0)
            {
                TriggerProgressChanged(100, FirmwareUpdateProgressStatus.WaitingForDeviceToExitDfu, false, "Returning device to normal mode");
                // Completion is reported only when the library then sends STATUS_MCU_REBOOTED.
                sysalorFwuApi.BootNormal();
                return;
            }

            // Peeked, not dequeued: OnProgress removes it once verified, which keeps its done
            // count right.
            BuildVectorInfo.FirmwareInfo image = images.Peek();
            if (!sysalorFwuApi.FirmwareUpdate((Target)image.SysalorHidFwuTargetId, image.Filename))
            {
                TriggerProgressChanged(0, FirmwareUpdateProgressStatus.ErrorFailedToStart, true, "Failed to start the update of " + Path.GetFileName(image.Filename));
                Cleanup();
            }
        }

        private void OnProgress(Status status, int percent)
        {
            Trace.WriteLine(string.Format("SysalorFirmwareUpdater.OnProgress: {0} {1}%", status, percent));

            // Images finished so far; the one in progress is still queued.
            int done = totalImages - images.Count;
            switch (status)
            {
                case Status.STATUS_ERASING:
                    // Reported at the boundary between finished images: with 4 images and 1 done,
                    // 25 percent.
                    TriggerProgressChanged(100 * done / totalImages, FirmwareUpdateProgressStatus.DfuErasingOldFirmware, false, "Erasing old firmware");
                    break;

                case Status.STATUS_CHECKING:
                case Status.STATUS_UPDATING:
                case Status.STATUS_VERIFYING:
                    // Example: 3 images, 1 done and 50 percent give (100 + 50) / 3 = 50; if a
                    // later status reports 0, (100 + 0) / 3 = 33 is held at 50 by Math.Max.
                    lastProgress = Math.Max(lastProgress, (100 * done + percent) / totalImages);
                    TriggerProgressChanged(lastProgress, FirmwareUpdateProgressStatus.DfuUpdatingFirmware, false, "Updating firmware");
                    // An image counts as written when checking or verifying reaches 100; updating
                    // at 100 does not move on.
                    if (status != Status.STATUS_UPDATING && percent == 100)
                    {
                        images.Dequeue();
                        UpdateNextImage();
                    }
                    break;

                case Status.STATUS_MCU_REBOOTED:
                    // Cleaned up first: once told, the caller may start another update.
                    currentState = State.Done;
                    Cleanup();
                    TriggerProgressChanged(100, FirmwareUpdateProgressStatus.Completed, true, "Update completed");
                    break;

                case Status.STATUS_NULL:
                case Status.STATUS_INIT:
                case Status.STATUS_IDLE:
                case Status.STATUS_MSGLOST:
                case Status.STATUS_FW_UPDATE_LIMITED_TO_YYYYMMDD:
                case Status.STATUS_FW_UPDATE_LIMITED_TO_YYMMDD:
                    break;

                default:
                    // Any other status ends the update and keeps its numeric value in
                    // LibraryErrorCode.
                    LibraryErrorCode = (int)status;
                    TriggerProgressChanged(0, FirmwareUpdateProgressStatus.ErrorFwUpdate, true, "Update failed");
                    Cleanup();
                    break;
            }
        }

        private void TriggerProgressChanged(int percent, FirmwareUpdateProgressStatus status, bool isCompleted, string msg)
        {
            FirmwareUpdateProgressHandler handler = ProgressChanged;
            if (handler != null)
            {
                handler(percent, status, isCompleted, msg);
            }
        }

        private void Cleanup()
        {
            // Each step checks and clears its own field, so Cleanup may run more than once, as it
            // does after a completed update and a later refused StartUpdate.
            if (timerDfuDeviceDetection != null)
            {
                timerDfuDeviceDetection.Dispose();
                timerDfuDeviceDetection = null;
            }

            if (sysalorFwuApi != null)
            {
                sysalorFwuApi.SetProgressHandler(null);
                sysalorFwuApi.SetDevicePresentHandler(null);
                sysalorFwuApi.Dispose();
                sysalorFwuApi = null;
            }

            device = null;

            if (unzipTempFolder != null)
            {
                // Removes the folder Initialize loaded the build vector through.
                FileUtilities.DeleteFolder(unzipTempFolder);
                unzipTempFolder = null;
            }
        }

        public void Dispose()
        {
            Cleanup();
        }
    }

    /// <summary>
    /// Firmware updater for devices with the HID bootloader whose bootloader is older than the build
    /// vector asks for: in the bootloader, the bootloader loader and the bootloader images are written
    /// before the firmware images.
    /// </summary>
    public class SysalorBootloaderAndFirmwareUpdater : SysalorFirmwareUpdater
    {
        internal SysalorBootloaderAndFirmwareUpdater(IDevice device, string firmwareFile) : base(device, firmwareFile) { }

        internal SysalorBootloaderAndFirmwareUpdater(IRecoverableDevice device, string firmwareFile) : base(device, firmwareFile) { }

        /// <summary>
        /// The bootloader loader and then the bootloader go first, whatever their UpdateOrder and
        /// target id; a target missing from the vector is left out, as TryGetValue leaves null.
        /// </summary>
        protected override IEnumerable<BuildVectorInfo.FirmwareInfo> GetImages()
        {
            BuildVectorInfo.FirmwareInfo loader, bootloader;
            BuildVector.FirmwareFiles.TryGetValue(FwuInterface.BuildVectorInfo.TargetID.BootloaderLoader, out loader);
            BuildVector.FirmwareFiles.TryGetValue(FwuInterface.BuildVectorInfo.TargetID.Bootloader, out bootloader);
            return new[] { loader, bootloader }.Where(file => file != null).Concat(base.GetImages());
        }
    }
}
