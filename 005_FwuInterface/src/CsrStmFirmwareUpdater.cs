/*
 * Runs a multi-part firmware update of a base unit and, when docked, its headset, using two USB
 * DFU libraries: csrDfuApi for the headset and base Bluecore parts, and stDfuApi for the base STM
 * part, which takes graphics, language pack and application files. Initialize loads the build
 * vector from the firmware file and compares its versions with those read from the device to set
 * one update flag per target. StartUpdate refines these flags, asks the base for permission and
 * switches the first part into DFU mode. A one-shot detection timer then finds each DFU device,
 * switching the next part after each find, until all needed devices are present. UpdateNextTarget
 * then starts one target at a time, driven onward by the library completion callbacks, and on
 * COMPLETED the next device attach sends a system-update-completed command. Cleanup disposes the
 * timers, drops the device and library objects and deletes the temp folder, and it runs on most
 * paths that end the update.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

using FwBuildVectorReader;

namespace FirmwareUpdateApi
{
    public class CsrStmFirmwareUpdater : IFirmwareUpdater, IDisposable
    {
        /// <summary>
        /// USB product IDs of the three parts once they are in DFU mode. Together with
        /// USB_VENDOR_ID they are used to probe for parts already in DFU mode in StartUpdate and
        /// during detection, and the STM32 one is also passed to every stDfuApi.FirmwareUpdate
        /// call.
        /// </summary>
        public const int APACHE_HEADSET_DFU_USB_PRODUCT_ID = 0x1000;
        public const int APACHE_BASE_BC_DFU_USB_PRODUCT_ID = 0x1001;
        public const int APACHE_BASE_STM32_DFU_USB_PRODUCT_ID = 0x1002;

        /// <summary>
        /// One-shot delay, in milliseconds, applied only after the headset manifest step completes,
        /// before the next target is started.
        /// </summary>
        private const int UPDATE_NEXT_TARGET_TIMER_INTERVAL = 8000; //ms

        /// <summary>
        /// Vendor ID shared by all three DFU product IDs above.
        /// </summary>
        private const int USB_VENDOR_ID = 0x0B0E;

        // GN protocol units of the base: its Bluetooth core, its ARM processor, and the docked headset
        private const int BASE_GNP_ADDRESS = 1;
        private const int BASE_SECONDARY_GNP_ADDRESS = 2;
        /// <summary>
        /// Also used as a docking probe: if a version read at this address throws, the headset is
        /// taken to be undocked.
        /// </summary>
        private const int HEADSET_GNP_ADDRESS = 10;

        // GN protocol firmware update command: permission for the system or one part of it, system update completed
        private const int GNP_FWU = 15;
        /// <summary>
        /// Sub-command bytes that form the first byte of a GNP_FWU payload. For a permission
        /// request the second byte names the part, and byte 2 of the reply is the status, where 0
        /// means granted.
        /// </summary>
        private const byte GNP_FWU_PERMISSION = 0x10;
        private const byte GNP_FWU_SYSTEM_UPDATE_COMPLETED = 0x11;
        /// <summary>
        /// PERMISSION_SYSTEM is requested once in StartUpdate before any single-part request. The
        /// three part codes below are then used one at a time by SwitchNextTargetToDfuMode.
        /// </summary>
        private const byte PERMISSION_SYSTEM = 0xFF;
        private const byte PERMISSION_BASE_BLUECORE = 0x01;
        private const byte PERMISSION_BASE_STM = 0x02;
        private const byte PERMISSION_HEADSET = 0x0A;

        /// <summary>
        /// Tracks which csrDfuApi step was last started for the current CSR target.
        /// OnCsrDfuCompleted reads each completion in the light of this step and moves it on:
        /// StartReconfigure, then StartDownload, then StartManifest, then back to Idle. A skipped
        /// download jumps from StartReconfigure straight to StartManifest.
        /// </summary>
        private enum CsrDfuState
        {
            Idle,
            StartReconfigure,
            StartDownload,
            StartManifest
        }

        /// <summary>
        /// IDLE lasts until StartUpdate passes its checks, and StartUpdate refuses to run in any
        /// other state, so each instance performs at most one update. The UPDATING_* values tell
        /// the library callbacks which target is in flight. COMPLETED arms the completed command,
        /// and ERROR reports failure and cleans up.
        /// </summary>
        private enum MainState
        {
            IDLE,
            STARTED,
            UPDATING_BASE_BLUECORE,
            UPDATING_BASE_ARM_INTERNAL_FLASH,
            UPDATING_BASE_ARM_EXTERNAL_FLASH,
            UPDATING_BASE_LANGPACK,
            UPDATING_BASE_GRAPHICS,
            UPDATING_HEADSET,
            COMPLETED,
            ERROR
        };

        /// <summary>
        /// Stays null with the IRecoverableDevice constructor, and Cleanup also sets it to null.
        /// With no device, no versions are read and no GNP commands are sent, so only parts already
        /// found in DFU mode get updated.
        /// </summary>
        private IDevice device;
        /// <summary>
        /// Besides being invoked when the base Bluecore DFU device is found, a non-null action
        /// forces the base Bluecore target in both Initialize and StartUpdate.
        /// </summary>
        private Action dfuModeAction;
        private string firmwareFile;
        /// <summary>
        /// Unique per-instance folder passed to buildVector.Load. Cleanup deletes it.
        /// </summary>
        private string unzipTempFolder;

        /// <summary>
        /// Name of the target now being written, used only in progress messages.
        /// </summary>
        private string currentTargetName;
        /// <summary>
        /// DFU device identifiers stay null until the detection tick finds the matching device.
        /// AreAllDfuDevicesPresent treats null as not yet present for any target that is still
        /// flagged.
        /// </summary>
        private string headsetDfuDeviceName;
        private string baseBluecoreDfuDeviceName;
        private string baseStmDfuDevicePath;

        /// <summary>
        /// Set by Initialize, re-evaluated and possibly changed by the PreconditionStatus getter,
        /// and checked and overwritten by StartUpdate.
        /// </summary>
        private PreconditionStatusCode preconditionStatus;
        private BuildVectorInfo buildVector;
        private bool isFirmwareUpToDate;

        /// <summary>
        /// One flag per target. Initialize sets a flag when the installed version differs from the
        /// file, and StartUpdate forces flags on. UpdateNextTarget clears each one once its target
        /// has started (for the STM, once its last part has started). GetNumberOfUpdateTargets
        /// counts the flags that are set.
        /// </summary>
        private bool updateHeadsetBluecore;
        private bool updateBaseBluecore;
        private bool updateBaseStm;
        private bool updateGraphics;
        private bool updateLanguagePack;

        /// <summary>
        /// Set when a part is found already in DFU mode at StartUpdate, or when its permission is
        /// granted in SwitchNextTargetToDfuMode. The detection tick only looks for the DFU device
        /// of a part whose flag is set.
        /// </summary>
        private bool headsetIsInDfuMode;
        private bool baseStmIsInDfuMode;
        private bool baseBluecoreInDfuMode;

        /// <summary>
        /// Set on entering COMPLETED. While it is set, OnDeviceAttachedAfterUpdate sends the
        /// completed command, and it is cleared only after that send succeeds.
        /// </summary>
        private bool sendFirmwareUpdateCompletedCmd;

        /// <summary>
        /// When set, the target is reconfigured and manifested without downloading a file.
        /// skipStmDownloadPhase works differently: the STM-side flags stay set so that the STM is
        /// switched and detected, and AreAllDfuDevicesPresent then clears them before any download
        /// starts.
        /// </summary>
        private bool skipHeadsetDownloadPhase;
        private bool skipBaseBluecoreDownloadPhase;
        private bool skipStmDownloadPhase;
        /// <summary>
        /// Exposed through HeadsetMustBeUndockedBeforeRecovery. StartUpdate sets it when the
        /// headset is about to be switched. It is cleared once the headset download has started and
        /// set again after the headset manifest completes.
        /// </summary>
        private bool headsetMustBeRemovedBeforeRecovery;

        /// <summary>
        /// USB product ID the device reports for firmware update mode. The build vector must
        /// support it, and OnDeviceAttachedAfterUpdate only accepts a newly attached device that
        /// reports the same value.
        /// </summary>
        private int fwUpdateModePid;
        /// <summary>
        /// totalDownloads is fixed once all DFU devices are present. overallProgress is the share
        /// of finished targets, and progress callbacks add percent / totalDownloads to it. For
        /// example, with 4 targets and the third starting: 100 * (4 - 2) / 4 = 50, and at 60% of
        /// that target 50 + 60 / 4 = 65 is reported.
        /// </summary>
        private int totalDownloads;
        private int overallProgress;
        /// <summary>
        /// Reset by each SwitchNextTargetToDfuMode call and incremented on ticks where the awaited
        /// DFU device is missing. The tenth miss ends the update with TimeOut, which is about 50
        /// seconds at 5 seconds per tick.
        /// </summary>
        private int dfuDeviceDetectionRetryCount;
        /// <summary>
        /// Works together with lastOperation to drop CSR progress reports that barely change.
        /// </summary>
        private int lastProgressPercent;

        /// <summary>
        /// -1 means no region was read, which is the case with no device or an early Initialize
        /// exit. Any other value that differs from LanguagePackRegion forces a language pack
        /// update.
        /// </summary>
        private int currentRegionCode;

        // Store the last operation so that duplicates can be filtered out
        private DfuEngineWrapper.DfuOperation lastOperation;

        /// <summary>
        /// Versions read from the device in Initialize. Each one is compared with CompareTo != 0,
        /// so a file version that is either older or newer than the installed one marks that target
        /// for update.
        /// </summary>
        private Version baseProcessorFirmwareVersion;
        private Version headsetFirmwareVersion;
        private Version secondaryBaseProcessorFirmwareVersion;
        private Version currentLanguagePackVersion;
        private Version currentGraphicsVersion;

        private DfuEngineWrapper.DfuApi csrDfuApi;
        private StDfuWrapper.StDfuApi stDfuApi;
        private MainState mainState;
        private CsrDfuState currentCsrDfuState;
        /// <summary>
        /// Both timers are created in StartUpdate without a due time and are only armed as
        /// one-shots through Change(due, Timeout.Infinite). Their callbacks run on thread-pool
        /// threads. Cleanup disposes them and sets them to null.
        /// </summary>
        private System.Threading.Timer dfuDeviceDetectionTimer;
        private System.Threading.Timer timerUpdateNextTarget;
        /// <summary>
        /// Bound to EnterState in Initialize. It is used only by EnterStateAsync, which runs
        /// EnterState through BeginInvoke.
        /// </summary>
        private delegate void StateTransitionDelegate(MainState newState);
        private StateTransitionDelegate stateTransitionHandler;

        /// <summary>
        /// The boolean argument is true on calls that end the run (termination, failure, timeout,
        /// failed return to normal mode, completion) and false on intermediate reports. Handlers
        /// can be called from the caller's thread, from timer thread-pool callbacks and from
        /// library callbacks.
        /// </summary>
        public event FirmwareUpdateProgressHandler ProgressChanged;

        /// <summary>
        /// Chains to the main constructor with no DFU-mode action.
        /// </summary>
        internal CsrStmFirmwareUpdater(IDevice device, string firmwareFile) : this(device, firmwareFile, null)
        {
        }

        /// <summary>
        /// Recovery constructor. It keeps only the firmware-update-mode PID from the device and
        /// leaves both the device field and dfuModeAction null. Initialize then skips every version
        /// check, but it still checks the PID against the build vector.
        /// </summary>
        internal CsrStmFirmwareUpdater(IRecoverableDevice device, string firmwareFile)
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
            this.Initialize();
        }

        /// <summary>
        /// Main constructor. It validates the arguments, stores them and runs Initialize, so the
        /// precondition status and update flags are ready when the constructor returns.
        /// </summary>
        internal CsrStmFirmwareUpdater(IDevice device, string firmwareFile, Action dfuModeAction)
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

            // Action invoked once the base Bluecore has been detected in DFU mode
            this.dfuModeAction = dfuModeAction;

            this.Initialize();
        }

        #region IFirmwareUpdater Members

        /// <summary>
        /// Returns a status code for the preconditions indicating whether it is possible to stating an update.
        /// </summary>
        public PreconditionStatusCode PreconditionStatus
        {
            get
            {
                // Reading this property can change the stored status and updateLanguagePack. When
                // subtarget updates are forced, FirmwareAlreadyUpToDate is first lowered to Ok.
                if ((this.preconditionStatus == PreconditionStatusCode.FirmwareAlreadyUpToDate) && !this.SkipSubtargetUpdateIfUpToDate)
                {
                    this.preconditionStatus = PreconditionStatusCode.Ok;
                }
                if (device != null)
                {
                    if (this.preconditionStatus == PreconditionStatusCode.Ok || this.preconditionStatus == PreconditionStatusCode.HeadsetNotDocked)
                    {
                        // Docking is only re-probed while the status is Ok or HeadsetNotDocked, so
                        // any earlier hard failure is kept as it is.
                        if (device.HasDockableHeadset)
                        {
                            // Headset may have been docked/ un- docked so check again
                            try
                            {
                                // The returned version is discarded: only whether the read throws
                                // matters. Success clears HeadsetNotDocked, and any exception sets
                                // it.
                                device.GetFirmwareVersion(HEADSET_GNP_ADDRESS);
                                if (this.preconditionStatus == PreconditionStatusCode.HeadsetNotDocked)
                                {
                                    this.preconditionStatus = PreconditionStatusCode.Ok;
                                }
                            }
                            catch (Exception)
                            {
                                this.preconditionStatus = PreconditionStatusCode.HeadsetNotDocked;
                            }
                        }
                    }

                    // Language pack region shall be checked here beacause it cannot be set before firmware update mode has been entered
                    if ((this.preconditionStatus == PreconditionStatusCode.FirmwareAlreadyUpToDate) && (this.currentRegionCode != -1) && (this.currentRegionCode != this.LanguagePackRegion))
                    {
                        // LanguagePackRegion can be set after construction, so a region that
                        // differs from the installed one turns FirmwareAlreadyUpToDate back into
                        // Ok and flags the language pack.
                        this.preconditionStatus = PreconditionStatusCode.Ok;
                        this.updateLanguagePack = true;
                    }

                }
                return this.preconditionStatus;
            }
        }

        /// <summary>
        /// Gets the firmware file version.
        /// </summary>
        public Version FirmwareFileVersion
        {
            get;
            private set;
        }

        /// <summary>
        /// Base processor version read in Initialize. It is null without a device or when
        /// Initialize stopped before reading it.
        /// </summary>
        public Version DeviceFirmwareVersion
        {
            get { return this.baseProcessorFirmwareVersion; }
        }

        /// <summary>
        /// Gets or sets the firmware updater language (default 0x0000: English). See http://msdn.microsoft.com/en-us/library/ms776260.aspx for language codes.
        /// Only used for firmware updates supporting variants defined by the .map build vector type.
        /// </summary>
        public int LanguageCode { get; set; }

        /// <summary>
        /// Gets or sets the region to use for language packs.
        /// </summary>
        public int LanguagePackRegion { get; set; }

        /// <summary>
        /// Gets or sets the tune pack region. Not used by this update.
        /// </summary>
        public int TunePackRegion { get; set; }

        /// <summary>
        /// Gets the build vector info (available firmware targets and available language packs) loaded from the firmware file.
        /// </summary>
        public FirmwareBuildVector BuildVectorInfo
        {
            // A new wrapper is built on each get. It is null only when the firmware file was
            // missing, because buildVector is created before Load is attempted.
            get { return this.buildVector == null ? null : new FirmwareBuildVector(this.buildVector); }
        }

        /// <summary>
        /// Gets a status flag indicating whether the firmware is already up-to-date.
        /// </summary>
        public bool IsFirmwareUpToDate
        {
            get { return this.isFirmwareUpToDate; }
        }

        /// <summary>
        /// Gets or sets a status flag indicating whether a subtarget (i.e. base headset firmware) is updated even if the installed version is the same.
        /// </summary>
        public bool SkipSubtargetUpdateIfUpToDate { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether log messages are produced in firmware mode.
        /// </summary>
        public bool CreateLogFile { get; set; }

        /// <summary>
        /// Gets a value indicating whether custom USB driver installation is required.
        /// </summary>  
        public bool IsCustomDriverRequired
        {
            // Fixed for this updater. Both DFU libraries need the custom USB driver.
            get { return true; }
        }

        /// <summary>
        /// Gets a value indicating whether administrator rights are required for custom USB driver installation.
        /// </summary>
        public bool IsAdminRightsRequiredForDriverInstallation
        {
            // The DFU .ini file includes the line "InstallerRights = limited", meaning that admin rights is
            // not needed for intalling the driver.
            get { return false; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the update process is allowed to start without  the headset being docked.
        /// </summary>
        public bool AllowNoDockedHeadset { get; set; }

        /// <summary>
        /// Gets a value indicating if the headset must be removed from base before the base firmware update process can be started.
        /// </summary>
        public bool HeadsetMustBeUndockedBeforeRecovery
        {
            get { return this.headsetMustBeRemovedBeforeRecovery; }
        }

        /// <summary>
        /// Gets the expected duration of the firmware update process in seconds.
        /// </summary>
        public int FirmwareUpdateDurationInSeconds
        {
            get
            {
                // Returns 0 without a device, which covers the recovery constructor and any point
                // after Cleanup.
                return device != null ? device.FirmwareUpdateDurationInSeconds : 0;
            }
        }

        /// <summary>
        /// Gets the last error code from the underlying library (only applicable in case of failed update).
        /// </summary>
        public int LibraryErrorCode { get; private set; }

        /// <summary>
        /// Starts the firmware update process.
        /// </summary>
        /// <returns></returns>
        public bool StartUpdate()
        {
            // Cleared first and set again further down only when a normal-mode device is about to
            // switch the headset.
            headsetMustBeRemovedBeforeRecovery = false;

            // Only an IDLE instance can start, so a second call reports UpdateAlreadyStarted.
            // After an ERROR, Cleanup is run again, and it handles already-released members by
            // checking for null.
            if (this.mainState != MainState.IDLE)
            {
                this.preconditionStatus = PreconditionStatusCode.UpdateAlreadyStarted;
                if (this.ProgressChanged != null)
                {
                    this.ProgressChanged(0, FirmwareUpdateProgressStatus.Terminated, true, "New instance required to start firmware update again");
                }
                if (this.mainState == MainState.ERROR)
                {
                    this.Cleanup();
                }
                return false;
            }

            if (device != null)
            {
                // Unless up-to-date subtargets may be skipped, every target is flagged whatever
                // the version comparison said.
                if (!SkipSubtargetUpdateIfUpToDate)
                {
                    updateBaseBluecore = true;
                    updateBaseStm = true;
                    updateGraphics = true;
                    updateLanguagePack = true;
                    updateHeadsetBluecore = true;
                    this.isFirmwareUpToDate = false;

                    if (this.preconditionStatus == PreconditionStatusCode.FirmwareAlreadyUpToDate)
                    {
                        this.preconditionStatus = PreconditionStatusCode.Ok;
                    }
                }
            }

            // Same region check as in the PreconditionStatus getter, repeated here so it also
            // applies when that property was never read.
            if (currentRegionCode != -1 && currentRegionCode != LanguagePackRegion)
            {
                updateLanguagePack = true;
            }

            if (dfuModeAction != null)
            {
                updateBaseBluecore = true;
            }

            BuildVectorInfo.LanguagePackInfo langPack;
            // This sets MissingLanguagePackRegion when the chosen region has no pack in the build
            // vector, even for runs that would not write a language pack, and the check below then
            // aborts.
            if (buildVector != null && !buildVector.LanguagePacks.TryGetValue(LanguagePackRegion, out langPack))
            {
                preconditionStatus = PreconditionStatusCode.MissingLanguagePackRegion;
            }

            // HeadsetNotDocked is tolerated only when AllowNoDockedHeadset is true, and any other
            // non-Ok status aborts. For example, HeadsetNotDocked with AllowNoDockedHeadset false
            // ends with "Preconditions are not fulfilled".
            bool okToStartUpdateWithNoDockedHeadset = (this.preconditionStatus == PreconditionStatusCode.HeadsetNotDocked) && AllowNoDockedHeadset;
            if ((!okToStartUpdateWithNoDockedHeadset) && (this.preconditionStatus != PreconditionStatusCode.Ok))
            {
                if (this.ProgressChanged != null)
                {
                    this.ProgressChanged(0, FirmwareUpdateProgressStatus.Terminated, true, this.preconditionStatus == PreconditionStatusCode.FirmwareAlreadyUpToDate ? "Firmware is already up-to-date" : "Preconditions are not fulfilled");
                }
                this.Cleanup();
                return false;
            }

            // These probes detect parts that are already in DFU mode, which is the recovery case
            // reported below. Each part found forces the targets that use it.
            if (UsbUtilities.IsUsbDevicePresent(USB_VENDOR_ID, APACHE_HEADSET_DFU_USB_PRODUCT_ID))
            {
                this.headsetIsInDfuMode = true;
                updateHeadsetBluecore = true;
                this.isFirmwareUpToDate = false;
            }
            else if (device == null)
            {
                updateHeadsetBluecore = false;
            }

            // Graphics, language pack and application all go through the one STM DFU device, so
            // finding it forces all three.
            if (UsbUtilities.IsUsbDevicePresent(USB_VENDOR_ID, APACHE_BASE_STM32_DFU_USB_PRODUCT_ID))
            {
                this.baseStmIsInDfuMode = true;
                updateBaseStm = true;
                updateGraphics = true;
                updateLanguagePack = true;
                this.isFirmwareUpToDate = false;
            }

            if (UsbUtilities.IsUsbDevicePresent(USB_VENDOR_ID, APACHE_BASE_BC_DFU_USB_PRODUCT_ID))
            {
                this.baseBluecoreInDfuMode = true;
                updateBaseBluecore = true;
                this.isFirmwareUpToDate = false;
            }

            if (device != null)
            {
                // When any base target is due, the headset is added as a target with its download
                // skipped. It is still reconfigured and manifested in OnCsrDfuCompleted.
                if (!updateHeadsetBluecore)
                {
                    if (updateBaseBluecore || updateBaseStm || updateGraphics || updateLanguagePack)
                    {
                        updateHeadsetBluecore = true; // Bluecore, ST32, and both languages + graphics all at once
                        skipHeadsetDownloadPhase = true;
                        this.isFirmwareUpToDate = false;
                    }
                }

                // In the reverse case, where only the headset is due, the base Bluecore and STM
                // targets are added with their downloads skipped. For example, if only the headset
                // version differs, three flags are set before detection, AreAllDfuDevicesPresent
                // then drops the STM flag, and totalDownloads becomes 2.
                if (updateHeadsetBluecore && !updateBaseBluecore && !updateBaseStm && !updateGraphics && !updateLanguagePack)
                {
                    updateBaseBluecore = true;  // Headset bluecore only
                    updateBaseStm = true;       // Enforce manifest on stm
                    skipStmDownloadPhase = true;
                    skipBaseBluecoreDownloadPhase = true;
                    this.isFirmwareUpToDate = false;
                }
            }

            // Reached when no version differed, nothing was forced and no part is in DFU mode.
            if (GetNumberOfUpdateTargets() == 0)
            {
                this.isFirmwareUpToDate = true;
                this.preconditionStatus = PreconditionStatusCode.FirmwareAlreadyUpToDate;
                if (this.ProgressChanged != null)
                {
                    this.ProgressChanged(0, FirmwareUpdateProgressStatus.Terminated, true, "Firmware is already up-to-date");
                }
                this.Cleanup();
                return false;
            }

            // Prepare library APIs for callbacks
            this.mainState = MainState.STARTED;
            // Fresh library objects get their callbacks attached before any device is touched,
            // because the library callbacks drive every step after this point.
            this.csrDfuApi = new DfuEngineWrapper.DfuApi();
            csrDfuApi.SetStartedDelegate(OnCsrDfuStarted);
            csrDfuApi.SetProgressDelegate(OnCsrDfuProgress);
            csrDfuApi.SetCompletedDelegate(OnCsrDfuCompleted);
            this.stDfuApi = new StDfuWrapper.StDfuApi();
            this.stDfuApi.SetProgressHandler(OnSTM32Progress);

            this.dfuDeviceDetectionTimer = new System.Threading.Timer(DfuDeviceDetectionTimerTick);
            this.timerUpdateNextTarget = new Timer(UpdateNextTargetTimerTick);

            // Detect if recovery firmware update is in progress
            if (headsetIsInDfuMode || baseStmIsInDfuMode || baseBluecoreInDfuMode)
            {
                if (this.ProgressChanged != null)
                {
                    this.ProgressChanged(0, FirmwareUpdateProgressStatus.RecoveryUpdateInProgress, false, "Recovery update started");
                }
                this.dfuDeviceDetectionTimer.Change(5000, Timeout.Infinite);
                return true;
            }

            if (device != null)
            {
                // Only try to switch the first target to DFU mode (if a headset is docked, this will be the headset)
                try
                {
                    // System-wide permission must be granted before any single part is switched. A
                    // non-zero status byte means it was refused.
                    int deviceExtendedStatus = GetFirmwareUpdatePermission(PERMISSION_SYSTEM);
                    if (deviceExtendedStatus != 0)
                    {
                        if (this.ProgressChanged != null)
                        {
                            this.ProgressChanged(0, FirmwareUpdateProgressStatus.TransitionFailed, true, "Firmware update permission denied");
                        }
                        this.Cleanup();
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    if (this.ProgressChanged != null)
                    {
                        this.ProgressChanged(0, FirmwareUpdateProgressStatus.TransitionFailed, true, ex.Message);
                    }
                    this.Cleanup();
                    return false;
                }

                // The headset is about to be switched into DFU mode. Until its download starts, it
                // has to be undocked before a recovery of the base can begin.
                if (!headsetIsInDfuMode)
                {
                    headsetMustBeRemovedBeforeRecovery = true;
                }
                // SwitchNextTargetToDfuMode has already reported the problem and cleaned up when
                // it returns false.
                if (!SwitchNextTargetToDfuMode())
                {
                    return false;
                }

                if (this.ProgressChanged != null)
                {
                    this.ProgressChanged(0, FirmwareUpdateProgressStatus.RecoveryUpdateInProgress, false, "Update started");
                }

                // Start a timer for detecting that the target has entered DFU mode
                this.dfuDeviceDetectionTimer.Change(5000, Timeout.Infinite);
            }

            return true;
        }

        public bool OnDeviceAttachedAfterUpdate(IDevice updatedDevice)
        {
            // Returns true without doing anything until COMPLETED has armed the completed command.
            if (sendFirmwareUpdateCompletedCmd)
            {
                // THEN CHECK IF THE NORMAL MODE DEVICE WAS ATTACHED
                try
                {
                    // Only a device that reports the same firmware-update-mode PID counts as the
                    // updated one. A failing read is treated as a different device, and the method
                    // returns false without cleaning up, so a later attach can still match.
                    if (this.fwUpdateModePid != updatedDevice.FirmwareUpdateModeProductId)
                    {
                        return false;
                    }
                }
                catch (Exception)
                {
                    return false;
                }

                // THEN SEND SYSTEM UPDATE COMPLETED COMMAND
                try
                {
                    Trace.WriteLine("Calling SendCommand(\"SYSTEM_FIRMWARE_UPDATE_COMPLETED\")");
                    // The command goes to BASE_GNP_ADDRESS of the newly attached device, not the
                    // original device object, which Cleanup may already have released.
                    updatedDevice.SendGnpWritePacket(BASE_GNP_ADDRESS, GNP_FWU, new[] { GNP_FWU_SYSTEM_UPDATE_COMPLETED });
                    sendFirmwareUpdateCompletedCmd = false;

                    if (this.ProgressChanged != null)
                    {
                        this.ProgressChanged(100, FirmwareUpdateProgressStatus.Completed, true, "Update completed");
                    }
                    this.Cleanup();
                    return true;
                }
                catch (Exception ex)
                {
                    Trace.WriteLine(string.Format("SendCommand(\"SYSTEM_FIRMWARE_UPDATE_COMPLETED\") exception:{0}", ex.Message));
                    if (this.ProgressChanged != null)
                    {
                        this.ProgressChanged(0, FirmwareUpdateProgressStatus.ReturnToNormalModeFailed, true, "System update complete command failed");
                    }
                    this.Cleanup();
                    return false;
                }
            }

            return true;
        }

        #endregion

        private void Initialize()
        {
            // These defaults are set before any check that can return early, so an aborted
            // Initialize still leaves the region at -1, the state at IDLE and a usable
            // LanguagePackRegion of 1.
            stateTransitionHandler = EnterState;
            this.mainState = MainState.IDLE;
            this.currentCsrDfuState = CsrDfuState.Idle;
            currentRegionCode = -1;
            LanguagePackRegion = 1;

            // If the file is missing, buildVector stays null, so BuildVectorInfo returns null and
            // StartUpdate skips its region check.
            if (!File.Exists(this.firmwareFile))
            {
                this.preconditionStatus = PreconditionStatusCode.RawFirmwareFileNotFound; // Raw firmware file must exist to be able to test the build vector version against the device
                this.Cleanup();
                return;
            }

            this.buildVector = new BuildVectorInfo();

            // A GUID in "N" format (32 hex digits, no hyphens) keeps the folder unique for each
            // instance.
            this.unzipTempFolder = Path.Combine(Path.GetTempPath(), "UpdaterTempFiles" + Guid.NewGuid().ToString("N"));

            try
            {
                // If Load throws, buildVector stays non-null but is not loaded, and Initialize
                // stops here.
                this.buildVector.Load(this.firmwareFile, this.unzipTempFolder);
            }
            catch (Exception ex)
            {
                Trace.WriteLine(string.Format("BuildVector.Load exception: {0}", ex.Message));
                this.preconditionStatus = PreconditionStatusCode.ReadBuildVectorFromRawFileFailed; // Could not read build vector from firmware file
                this.Cleanup();
                return;
            }

            this.FirmwareFileVersion = this.buildVector.MainVersion;
            this.isFirmwareUpToDate = false;

            if (dfuModeAction != null)
            {
                updateBaseBluecore = true;
            }

            if (this.device != null)
            {
                // Get USB product ID corresponding to the firmware update mode
                try
                {
                    // Reading the PID can throw, which is reported as ProductInfoNotAvailable
                    // rather than passed on to the caller.
                    this.fwUpdateModePid = this.device.FirmwareUpdateModeProductId;
                }
                catch (Exception)
                {
                    this.preconditionStatus = PreconditionStatusCode.ProductInfoNotAvailable;
                    this.Cleanup();
                    return;
                }

                // Test whether the expected firmware update mode USB product id is supported by the new firmware (not relevant when updating from USB HID bridge
                // files, where both normal mode and firmware update mode devices have the same USB Vendor ID and USB Product ID)
                if (!this.buildVector.IsUsbPidSupported(this.fwUpdateModePid))
                {
                    this.preconditionStatus = PreconditionStatusCode.UsbPidNotSupported;
                    this.Cleanup();
                    return;
                }                

                // Get the firmware version of the current base processor
                try
                {
                    this.baseProcessorFirmwareVersion = this.device.FirmwareVersion;

                    // The FirmwareFiles indexer throws KeyNotFoundException when the target is
                    // missing from the build vector, and that case maps to
                    // ReadBuildVectorFromRawFileFailed. Any other exception, such as a failed
                    // device read, maps to FirmwareVersionNotAvailable.
                    BuildVectorInfo.FirmwareInfo bluecoreFirmwareInfo = this.buildVector.FirmwareFiles[FwuInterface.BuildVectorInfo.TargetID.BaseCsrBc7];
                    if (bluecoreFirmwareInfo != null)
                    {
                        if (bluecoreFirmwareInfo.Version.CompareTo(this.baseProcessorFirmwareVersion) != 0)
                        {
                            updateBaseBluecore = true;
                        }
                    }
                }
                catch (KeyNotFoundException)
                {
                    this.preconditionStatus = PreconditionStatusCode.ReadBuildVectorFromRawFileFailed; // No base csr bc7 file found
                    this.Cleanup();
                    return;
                }
                catch (Exception)
                {
                    this.preconditionStatus = PreconditionStatusCode.FirmwareVersionNotAvailable;
                    this.Cleanup();
                    return;
                }

                // Graphics assets
                try
                {
                    // Device versions are turned into text and parsed with the Version
                    // constructor, which needs two to four numeric parts. For example, "1.2.3"
                    // parses, but "7" throws and ends as FirmwareVersionParsingFailed.
                    string csVersionStr = this.device.GetGraphicsFirmwareVersion(BASE_GNP_ADDRESS).ToString();
                    this.currentGraphicsVersion = new Version(csVersionStr);

                    BuildVectorInfo.FirmwareInfo fileInfo = this.buildVector.FirmwareFiles[FwuInterface.BuildVectorInfo.TargetID.BaseGraphicsAssets];
                    if (fileInfo != null)
                    {
                        if (fileInfo.Version.CompareTo(this.currentGraphicsVersion) != 0)
                        {
                            updateGraphics = true;
                        }
                    }

                    // Language pack version and language pack code
                    csVersionStr = this.device.GetLanguagePackFirmwareVersion(BASE_GNP_ADDRESS).ToString();
                    this.currentLanguagePackVersion = new Version(csVersionStr);
                    // Read only after the language pack version, so any earlier read failure
                    // leaves the region at -1, and Initialize exits in that case anyway.
                    this.currentRegionCode = this.device.GetLanguagePackRegion(BASE_GNP_ADDRESS);

                    BuildVectorInfo.LanguagePackInfo languagePackInfo;
                    if (this.buildVector.LanguagePacks.TryGetValue(LanguagePackRegion, out languagePackInfo))
                    {
                        // A pack is due when its version differs or the installed region is not
                        // the chosen one. For example, installed region 2 with the default
                        // LanguagePackRegion of 1 forces the update even when the versions are
                        // equal.
                        if ((languagePackInfo != null && languagePackInfo.LanguagePackVersion.CompareTo(this.currentLanguagePackVersion) != 0) || this.currentRegionCode != LanguagePackRegion)
                        {
                            updateLanguagePack = true;
                        }
                    }
                    else
                    {
                        this.preconditionStatus = PreconditionStatusCode.MissingLanguagePackRegion; // LanguagePackRegion not found in build vector
                        this.Cleanup();
                        return;
                    }

                }
                catch (KeyNotFoundException)
                {
                    this.preconditionStatus = PreconditionStatusCode.ReadBuildVectorFromRawFileFailed;
                    this.Cleanup();
                    return;
                }
                catch (Exception)
                {
                    this.preconditionStatus = PreconditionStatusCode.FirmwareVersionParsingFailed;
                    this.Cleanup();
                    return;
                }

                // Get the firmware version of the current secondary base processor
                try
                {
                    // The BaseApp entry is compared with the version at
                    // BASE_SECONDARY_GNP_ADDRESS, and a difference flags updateBaseStm.
                    string csVersionStr = this.device.GetFirmwareVersion(BASE_SECONDARY_GNP_ADDRESS).ToString();
                    this.secondaryBaseProcessorFirmwareVersion = new Version(csVersionStr);

                    BuildVectorInfo.FirmwareInfo stmFirmwareInfo = this.buildVector.FirmwareFiles[FwuInterface.BuildVectorInfo.TargetID.BaseApp];
                    if (stmFirmwareInfo != null)
                    {
                        if (stmFirmwareInfo.Version.CompareTo(this.secondaryBaseProcessorFirmwareVersion) != 0)
                        {
                            updateBaseStm = true;
                        }
                    }
                }
                catch (KeyNotFoundException)
                {
                    this.preconditionStatus = PreconditionStatusCode.ReadBuildVectorFromRawFileFailed; // No BaseApp found in build vector
                    this.Cleanup();
                    return;
                }
                catch (Exception)
                {
                    this.preconditionStatus = PreconditionStatusCode.FirmwareVersionParsingFailed;
                    this.Cleanup();
                    return;
                }

                // Get the firmware version of the headset
                try
                {
                    // A missing HeadsetCsrBc5 entry aborts, but any other failure only records the
                    // headset as undocked and continues, so the base targets are still evaluated.
                    string csVersionStr = this.device.GetFirmwareVersion(HEADSET_GNP_ADDRESS).ToString();
                    this.headsetFirmwareVersion = new Version(csVersionStr);

                    BuildVectorInfo.FirmwareInfo headsetCsrBc5FirmwareInfo = this.buildVector.FirmwareFiles[FwuInterface.BuildVectorInfo.TargetID.HeadsetCsrBc5];
                    if (headsetCsrBc5FirmwareInfo != null)
                    {
                        if (headsetCsrBc5FirmwareInfo.Version.CompareTo(this.headsetFirmwareVersion) != 0)
                        {
                            updateHeadsetBluecore = true;
                        }
                    }
                }
                catch (KeyNotFoundException)
                {
                    this.preconditionStatus = PreconditionStatusCode.ReadBuildVectorFromRawFileFailed; // No CSR bluecore headset firmware file found
                    this.Cleanup();
                    return;
                }
                catch (Exception)
                {
                    this.headsetFirmwareVersion = null;
                    // This status is replaced at the end of Initialize. The PreconditionStatus
                    // getter sets HeadsetNotDocked again when it re-probes the headset.
                    this.preconditionStatus = PreconditionStatusCode.HeadsetNotDocked;
                }

                // If no target was flagged at this point, the firmware counts as up to date.
                if (this.GetNumberOfUpdateTargets() == 0)
                {
                    this.isFirmwareUpToDate = true;
                }
            }   // if product

            // This check also runs with no device: fwUpdateModePid then comes from the
            // IRecoverableDevice constructor, which sets it before Initialize runs.
            if (!buildVector.IsUsbPidSupported(fwUpdateModePid))
            {
                preconditionStatus = PreconditionStatusCode.UsbPidNotSupported;
                Cleanup();
                return;
            } 

            // Reached only when every check passed, so the result is either
            // FirmwareAlreadyUpToDate or Ok.
            this.preconditionStatus = this.isFirmwareUpToDate ? PreconditionStatusCode.FirmwareAlreadyUpToDate : PreconditionStatusCode.Ok;
        }


        /// <summary>
        /// Asks the base for permission to update the system or one part of it: 0 when granted, and
        /// the part goes to firmware update mode.
        /// </summary>
        private int GetFirmwareUpdatePermission(byte part)
        {
            // Callers catch every exception from here, so a failed read and a reply shorter than
            // three bytes are both reported as a failed transition.
            return this.device.SendGnpReadPacket(BASE_GNP_ADDRESS, GNP_FWU, new[] { GNP_FWU_PERMISSION, part })[2];
        }

        private bool SwitchNextTargetToDfuMode()
        {
            // Switches at most one part per call, in the order headset, STM side, base Bluecore,
            // and returns true when nothing is left to switch. The detection tick calls it after
            // each part is found, so the parts enter DFU mode one after another. Resetting the
            // retry count here gives each part its own ten tries.
            dfuDeviceDetectionRetryCount = 0;

            // The headset has the highest update priority (contacts stm32 via base bluecore and hence requires the DFU bluecore to be in the "uninitialized" state).
            if (updateHeadsetBluecore && !headsetIsInDfuMode)
            {
                try
                {
                    if (GetFirmwareUpdatePermission(PERMISSION_HEADSET) != 0)
                    {
                        if (this.ProgressChanged != null)
                        {
                            this.ProgressChanged(0, FirmwareUpdateProgressStatus.TransitionFailed, true, "Headset firmware update permission denied");
                        }
                        this.Cleanup();
                        return false;
                    }
                    // Marking the part as in DFU mode makes the detection tick look for its
                    // device, and makes the next call move on to the next part.
                    this.headsetIsInDfuMode = true;
                }
                catch (Exception)
                {
                    if (this.ProgressChanged != null)
                    {
                        this.ProgressChanged(0, FirmwareUpdateProgressStatus.TransitionFailed, true, "Headset firmware update permission failed");
                    }
                    this.Cleanup();
                    return false;
                }
            }
            else if ((updateBaseStm || updateLanguagePack || updateGraphics) && !baseStmIsInDfuMode)
            {
                try
                {
                    // A single STM permission covers graphics, language pack and application,
                    // since they share one DFU device.
                    if (GetFirmwareUpdatePermission(PERMISSION_BASE_STM) != 0)
                    {
                        if (this.ProgressChanged != null)
                        {
                            this.ProgressChanged(0, FirmwareUpdateProgressStatus.TransitionFailed, true, "Base STM firmware update permission denied");
                        }
                        this.Cleanup();
                        return false;
                    }
                    this.baseStmIsInDfuMode = true;
                }
                catch (Exception)
                {
                    if (this.ProgressChanged != null)
                    {
                        this.ProgressChanged(0, FirmwareUpdateProgressStatus.TransitionFailed, true, "Base STM firmware update permission failed");
                    }
                    this.Cleanup();
                    return false;
                }
            }
            else if (updateBaseBluecore && !baseBluecoreInDfuMode)
            {
                try
                {
                    if (GetFirmwareUpdatePermission(PERMISSION_BASE_BLUECORE) != 0)
                    {
                        if (this.ProgressChanged != null)
                        {
                            this.ProgressChanged(0, FirmwareUpdateProgressStatus.TransitionFailed, true, "Base Bluecore firmware update permission denied");
                        }
                        this.Cleanup();
                        return false;
                    }
                    this.baseBluecoreInDfuMode = true;
                }
                catch (Exception)
                {
                    if (this.ProgressChanged != null)
                    {
                        this.ProgressChanged(0, FirmwareUpdateProgressStatus.TransitionFailed, true, "Base Bluecore firmware update permission failed");
                    }
                    this.Cleanup();
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Update next target in line.
        /// </summary>
        private void UpdateNextTarget()
        {
            // Counted before this call clears the flag of the target it starts, so overallProgress
            // is the share of finished targets. Targets start in the order headset, graphics,
            // language pack, STM, base Bluecore. Each finished target calls back into this method,
            // through OnCsrDfuCompleted after a manifest or through OnSTM32Progress via
            // timerUpdateNextTarget, until no flag is left.
            int remainingDownloads = this.GetNumberOfUpdateTargets();

            if (this.updateHeadsetBluecore)
            {
                this.EnterState(MainState.UPDATING_HEADSET);
                currentTargetName = "headset";
                // For a CSR target, CreateUSB opens the DFU device found during detection and
                // StartReconfigure begins the sequence. OnCsrDfuCompleted performs the remaining
                // steps.
                if (!csrDfuApi.CreateUSB(headsetDfuDeviceName))
                {
                    if (ProgressChanged != null)
                    {
                        ProgressChanged(0, FirmwareUpdateProgressStatus.UpdateStartFailed, true, "CreateUSB() failed for headset");
                    }
                    Cleanup();
                    return;
                }

                currentCsrDfuState = CsrDfuState.StartReconfigure;
                if (!csrDfuApi.StartReconfigure())
                {
                    if (ProgressChanged != null)
                    {
                        ProgressChanged(0, FirmwareUpdateProgressStatus.UpdateStartFailed, true, "StartReconfigure() failed for headset");
                    }
                    Cleanup();
                    return;
                }

                // Cleared only after the start succeeded. On any failure Cleanup ends the run
                // anyway.
                updateHeadsetBluecore = false;
            }
            else if (this.updateGraphics)
            {
                this.EnterState(MainState.UPDATING_BASE_GRAPHICS);
                currentTargetName = "graphics";

                BuildVectorInfo.FirmwareInfo firmwareInfo = buildVector.FirmwareFiles[FwuInterface.BuildVectorInfo.TargetID.BaseGraphicsAssets];
                // FirmwareUpdate only starts the write. Progress, completion and errors arrive
                // through OnSTM32Progress.
                StDfuWrapper.ReturnCode result = stDfuApi.FirmwareUpdate(USB_VENDOR_ID, APACHE_BASE_STM32_DFU_USB_PRODUCT_ID, this.baseStmDfuDevicePath, firmwareInfo.Filename);
                if (result != StDfuWrapper.ReturnCode.Success)
                {
                    if (ProgressChanged != null)
                    {
                        ProgressChanged(0, FirmwareUpdateProgressStatus.UpdateStartFailed, true, "Start firmware update failed for graphics");
                    }
                    Cleanup();
                    return;
                }

                updateGraphics = false;
            }
            else if (this.updateLanguagePack)
            {
                this.EnterState(MainState.UPDATING_BASE_LANGPACK);
                currentTargetName = "language pack";

                BuildVectorInfo.LanguagePackInfo languagePackInfo;
                // The region is checked again because LanguagePackRegion may have changed since
                // StartUpdate.
                if (!this.buildVector.LanguagePacks.TryGetValue(this.LanguagePackRegion, out languagePackInfo))
                {
                    this.preconditionStatus = PreconditionStatusCode.MissingLanguagePackRegion;
                    if (this.ProgressChanged != null)
                    {
                        this.ProgressChanged(0, FirmwareUpdateProgressStatus.Terminated, true, "Region not found in build vector");
                    }
                    this.Cleanup();
                    return;
                }

                StDfuWrapper.ReturnCode result = stDfuApi.FirmwareUpdate(USB_VENDOR_ID, APACHE_BASE_STM32_DFU_USB_PRODUCT_ID, baseStmDfuDevicePath, languagePackInfo.LanguagePackFilename);
                if (result != StDfuWrapper.ReturnCode.Success)
                {
                    if (ProgressChanged != null)
                    {
                        ProgressChanged(0, FirmwareUpdateProgressStatus.UpdateStartFailed, true, "Start firmware update failed for language pack");
                    }
                    Cleanup();
                    return;
                }

                updateLanguagePack = false;
            }
            else if (this.updateBaseStm)
            {
                string filename;
                BuildVectorInfo.FirmwareInfo firmwareInfo;

                // When the build vector has a BaseExternalAppFlash file, the STM takes two calls.
                // The first writes that file, enters UPDATING_BASE_ARM_EXTERNAL_FLASH and leaves
                // updateBaseStm set. The next call sees that state, writes BaseApp and clears the
                // flag. Both parts use the same remaining count: with totalDownloads 2 (STM and
                // base Bluecore), both report 100 * (2 - 2) / 2 = 0.
                if (this.mainState == MainState.UPDATING_BASE_ARM_EXTERNAL_FLASH)
                {
                    this.currentTargetName = "base processor (part 2 of 2)";
                    firmwareInfo = this.buildVector.FirmwareFiles[FwuInterface.BuildVectorInfo.TargetID.BaseApp];
                    filename = firmwareInfo.Filename;
                    this.EnterState(MainState.UPDATING_BASE_ARM_INTERNAL_FLASH);
                    this.updateBaseStm = false;
                }
                else
                {
                    if (this.buildVector.FirmwareFiles.TryGetValue(FwuInterface.BuildVectorInfo.TargetID.BaseExternalAppFlash, out firmwareInfo)) // Version 2.1.x of build vector contains 2 firmware files for the base STM32 processor, Version 2.0.x only one
                    {
                        this.currentTargetName = "base processor (part 1 of 2)";
                        filename = firmwareInfo.Filename;
                        this.EnterState(MainState.UPDATING_BASE_ARM_EXTERNAL_FLASH);
                    }
                    else
                    {
                        this.currentTargetName = "base processor";
                        firmwareInfo = this.buildVector.FirmwareFiles[FwuInterface.BuildVectorInfo.TargetID.BaseApp];
                        filename = firmwareInfo.Filename;
                        this.EnterState(MainState.UPDATING_BASE_ARM_INTERNAL_FLASH);
                        this.updateBaseStm = false;
                    }
                }

                StDfuWrapper.ReturnCode result = stDfuApi.FirmwareUpdate(USB_VENDOR_ID, APACHE_BASE_STM32_DFU_USB_PRODUCT_ID, this.baseStmDfuDevicePath, filename);
                if (result != StDfuWrapper.ReturnCode.Success)
                {
                    if (ProgressChanged != null)
                    {
                        ProgressChanged(0, FirmwareUpdateProgressStatus.UpdateStartFailed, true, "Start firmware update failed for base processor");
                    }
                    Cleanup();
                    return;
                }
            }
            else if (this.updateBaseBluecore)
            {
                this.EnterState(MainState.UPDATING_BASE_BLUECORE);
                currentTargetName = "base Bluetooth processor";

                if (!csrDfuApi.CreateUSB(baseBluecoreDfuDeviceName))
                {
                    if (ProgressChanged != null)
                    {
                        ProgressChanged(0, FirmwareUpdateProgressStatus.UpdateStartFailed, true, "CreateUSB() failed for base Bluecore");
                    }
                    Cleanup();
                    return;
                }
                currentCsrDfuState = CsrDfuState.StartReconfigure;
                if (!csrDfuApi.StartReconfigure())
                {
                    if (ProgressChanged != null)
                    {
                        ProgressChanged(0, FirmwareUpdateProgressStatus.UpdateStartFailed, true, "StartReconfigure() failed for base Bluecore");
                    }
                    Cleanup();
                    return;
                }
                updateBaseBluecore = false;
            }
            else
            {
                // Reaching COMPLETED hands the final step over to OnDeviceAttachedAfterUpdate.
                this.EnterState(MainState.COMPLETED);
                return;
            }

            // For example, with 5 targets: the first start gives 100 * (5 - 5) / 5 = 0, and the
            // base Bluecore, started last with 1 remaining, gives 80.
            this.overallProgress = 100 * (this.totalDownloads - remainingDownloads) / this.totalDownloads;
            if (this.ProgressChanged != null)
            {
                this.ProgressChanged(this.overallProgress, FirmwareUpdateProgressStatus.RecoveryUpdateInProgress, false, string.Format("Updating {0}", this.currentTargetName));
            }

        }


        /// <summary>
        /// Test whether all subtarget DFU devices are present.
        /// </summary>
        /// <returns>bool indicating if all DFU devices required for update have been detected</returns>
        private bool AreAllDfuDevicesPresent()
        {

            // Returns false as soon as any flagged target still lacks its DFU device.
            if (updateHeadsetBluecore)
            {
                if (this.headsetDfuDeviceName == null)
                {
                    return false;
                }
            }
            if (updateBaseStm || updateLanguagePack || updateGraphics)
            {
                if (this.baseStmDfuDevicePath == null)
                {
                    return false;
                }
            }
            if (updateBaseBluecore)
            {
                if (this.baseBluecoreDfuDeviceName == null)
                {
                    return false;
                }
            }

            // Side effect once every device is present: the STM-side targets that were only
            // flagged to get the STM into DFU mode are dropped. This happens before the caller
            // counts totalDownloads, so they are neither downloaded nor counted.
            if (this.skipStmDownloadPhase)
            {
                this.updateBaseStm = false;
                this.updateLanguagePack = false;
                this.updateGraphics = false;
            }
            return true;
        }

        private int GetNumberOfUpdateTargets()
        {
            // The STM counts once, even when it is written in two parts.
            int result = 0;
            if (updateHeadsetBluecore)
            {
                result++;
            }
            if (updateBaseStm)
            {
                result++;
            }
            if (updateLanguagePack)
            {
                result++;
            }
            if (updateGraphics)
            {
                result++;
            }
            if (updateBaseBluecore)
            {
                result++;
            }
            return result;
        }

        /// <summary>
        /// Each tick is a one-shot. It handles the one awaited part, in the same order
        /// SwitchNextTargetToDfuMode uses, then either starts the updates or re-arms itself for
        /// another 5 seconds.
        /// </summary>
        private void DfuDeviceDetectionTimerTick(object state)
        {
            System.Diagnostics.Trace.WriteLine("DfuDeviceDetectionTimerTick called");

            // While a driver install is running, the tick waits without counting a retry, so a
            // slow driver install does not cause a timeout.
            if (UsbUtilities.IsDriverInstallationInProgress())
            {
                if (ProgressChanged != null)
                {
                    ProgressChanged(0, FirmwareUpdateProgressStatus.DriverLoading, false, "Loading firmware update driver");
                }
                dfuDeviceDetectionTimer.Change(5000, Timeout.Infinite);
                return;
            }

            if (ProgressChanged != null)
            {
                ProgressChanged(0, FirmwareUpdateProgressStatus.ComponentInFirmwareUpdateMode, false, "Detecting components in firmware update mode");
            }

            // The headset DFU device is the csrDfuApi entry whose name starts with "CSR" and
            // contains "PORT3". If the USB probe succeeds but no name matches, this tick neither
            // records a device nor counts a retry.
            if (this.updateHeadsetBluecore && this.headsetIsInDfuMode && this.headsetDfuDeviceName == null)
            {
                if (UsbUtilities.IsUsbDevicePresent(USB_VENDOR_ID, APACHE_HEADSET_DFU_USB_PRODUCT_ID))
                {
                    string[] deviceNames = csrDfuApi.GetAvailableDevices();
                    foreach (string deviceName in deviceNames)
                    {
                        Trace.WriteLine(string.Format("CSR DFU device name: {0}", deviceName));
                        if (deviceName.StartsWith("CSR") && deviceName.Contains(@"PORT3"))
                        {
                            Trace.WriteLine(string.Format("Headset Bluecore DFU device name: {0}", deviceName));
                            this.headsetDfuDeviceName = deviceName;
                            if (ProgressChanged != null)
                            {
                                ProgressChanged(0, FirmwareUpdateProgressStatus.ComponentInFirmwareUpdateMode, false, "Headset detected in firmware update mode");
                            }
                            // Returning here matters because a failed switch has already run
                            // Cleanup, which set the timers to null that the code below would
                            // re-arm.
                            if (!this.SwitchNextTargetToDfuMode())
                            {
                                return;
                            }
                            break;
                        }
                    }
                }
                else if (++dfuDeviceDetectionRetryCount >= 10)
                {
                    if (ProgressChanged != null)
                    {
                        ProgressChanged(0, FirmwareUpdateProgressStatus.TimeOut, true, "Detection of headset in DFU mode timeout");
                    }
                    this.Cleanup();
                    return;
                }
            }
            else if ((this.updateBaseStm || this.updateLanguagePack || this.updateGraphics) && this.baseStmIsInDfuMode && baseStmDfuDevicePath == null)
            {
                // A null path means the STM DFU device has not been enumerated yet.
                this.baseStmDfuDevicePath = stDfuApi.GetUsbDevicePath(USB_VENDOR_ID, APACHE_BASE_STM32_DFU_USB_PRODUCT_ID);
                if (baseStmDfuDevicePath == null)
                {
                    if (++dfuDeviceDetectionRetryCount >= 10)
                    {
                        if (ProgressChanged != null)
                        {
                            ProgressChanged(0, FirmwareUpdateProgressStatus.TimeOut, true, "Detection of STM in DFU mode timeout");
                        }
                        this.Cleanup();
                        return;
                    }
                }
                else
                {
                    System.Diagnostics.Trace.WriteLine(string.Format("Base STM DFU mode device path: {0}", baseStmDfuDevicePath));
                    if (ProgressChanged != null)
                    {
                        ProgressChanged(0, FirmwareUpdateProgressStatus.ComponentInFirmwareUpdateMode, false, "Graphics processor detected in firmware update mode");
                    }
                    if (!this.SwitchNextTargetToDfuMode())
                    {
                        return;
                    }
                }
            }
            else if (this.updateBaseBluecore && this.baseBluecoreInDfuMode && this.baseBluecoreDfuDeviceName == null)
            {
                // There is no switch after this part, because the base Bluecore comes last in the
                // switch order.
                if (UsbUtilities.IsUsbDevicePresent(USB_VENDOR_ID, APACHE_BASE_BC_DFU_USB_PRODUCT_ID))
                {
                    string[] deviceNames = csrDfuApi.GetAvailableDevices();
                    foreach (string deviceName in deviceNames)
                    {
                        Trace.WriteLine(string.Format("CSR DFU device name: {0}", deviceName));
                        // Both CSR DFU devices can be listed at once, so the base Bluecore is
                        // taken as any "CSR" name other than the headset's.
                        if (deviceName.StartsWith("CSR") && !deviceName.Equals(this.headsetDfuDeviceName))
                        {
                            Trace.WriteLine(string.Format("Base Bluecore DFU device name: {0}", deviceName));
                            this.baseBluecoreDfuDeviceName = deviceName;
                            if (ProgressChanged != null)
                            {
                                ProgressChanged(0, FirmwareUpdateProgressStatus.ComponentInFirmwareUpdateMode, false, "Base processor detected in firmware update mode");
                            }
                            if (this.dfuModeAction != null)
                            {
                                Trace.WriteLine("Invoking DFU mode action");
                                try
                                {
                                    // Exceptions from the caller's action are ignored, so they
                                    // cannot stop detection.
                                    dfuModeAction();
                                }
                                catch (Exception)
                                {
                                }
                            }
                            break;
                        }
                    }
                }
                else if (++dfuDeviceDetectionRetryCount >= 10)
                {
                    if (ProgressChanged != null)
                    {
                        ProgressChanged(0, FirmwareUpdateProgressStatus.TimeOut, true, "Detection of base Bluecore in DFU mode timeout");
                    }
                    this.Cleanup();
                    return;
                }
            }

            // Check whether all devices have entered DFU mode. If so, start updating; otherwise check again later
            if (AreAllDfuDevicesPresent())
            {
                if (ProgressChanged != null)
                {
                    ProgressChanged(0, FirmwareUpdateProgressStatus.AllComponentsInFirmwareUpdateMode, false, "All processors detected in firmware update mode");
                }

                // Counted only after AreAllDfuDevicesPresent may have dropped the STM-side flags.
                // The first target then starts on this timer thread.
                totalDownloads = GetNumberOfUpdateTargets();

                UpdateNextTarget();
            }
            else
            {
                this.dfuDeviceDetectionTimer.Change(5000, Timeout.Infinite);
            }

        }

        private void UpdateNextTargetTimerTick(object state)
        {
            // Runs UpdateNextTarget on a thread-pool thread instead of inside the library callback
            // that armed the timer.
            this.UpdateNextTarget();
        }

        private void EnterStateAsync(MainState newState)
        {
            // Runs EnterState through the delegate's BeginInvoke, with no callback and no state.
            this.stateTransitionHandler.BeginInvoke(newState, null, null);
        }

        private void EnterState(MainState newState)
        {
            // mainState is recorded before the switch. Only COMPLETED and ERROR have side effects,
            // and the other states just tell the callbacks which target is in flight.
            System.Diagnostics.Trace.WriteLine("Entering state: " + newState);

            this.mainState = newState;
            switch (newState)
            {
                case MainState.COMPLETED:
                    // 100% is reported here with a false final flag, because the final Completed
                    // report comes from OnDeviceAttachedAfterUpdate.
                    this.sendFirmwareUpdateCompletedCmd = true;

                    if (ProgressChanged != null)
                    {
                        ProgressChanged(100, FirmwareUpdateProgressStatus.ReturningToNormalMode, false, "Detecting device in normal mode");
                    }
                    break;

                case MainState.ERROR:
                    if (this.ProgressChanged != null)
                    {
                        this.ProgressChanged(0, FirmwareUpdateProgressStatus.Failed, true, "Firmware update failed");
                    }
                    // Every STM error status ends here, so after the Failed report the run is
                    // cleaned up and cannot continue.
                    this.Cleanup();
                    break;
            }

        }

        private void OnCsrDfuStarted(DfuEngineWrapper.DfuState state, DfuEngineWrapper.DfuResultCode result, DfuEngineWrapper.DfuOperation operation)
        {
            // Only traced. The step logic runs on completion.
            System.Diagnostics.Trace.WriteLine(string.Format("OnCsrDfuStarted: state: {0}, result: {1}, operation: {2}", state, result, operation));
        }

        private void OnCsrDfuProgress(DfuEngineWrapper.DfuState state, DfuEngineWrapper.DfuResultCode result, DfuEngineWrapper.DfuOperation operation, int bytesDone, int bytesTotal, int percent)
        {
            System.Diagnostics.Trace.WriteLine(string.Format("OnCsrDfuProgress: state: {0}, result: {1}, operation: {2}, percent: {3}", state, result, operation, percent));

            // Filter out duplicate messages
            if (operation == this.lastOperation && percent != 100 && Math.Abs(percent - this.lastProgressPercent) < 3)
            {
                return;
            }

            if (this.ProgressChanged != null)
            {
                if (operation == DfuEngineWrapper.DfuOperation.ReceiveData && this.currentCsrDfuState == CsrDfuState.StartDownload && bytesTotal != 0)
                {
                    // Only data transfer during the download step counts toward progress. Integer
                    // division adds, for example, 60 / 4 = 15 to overallProgress when there are 4
                    // targets.
                    this.ProgressChanged(this.overallProgress + percent / this.totalDownloads, FirmwareUpdateProgressStatus.RecoveryUpdateInProgress, false, string.Format("Updating {0}", this.currentTargetName));
                }
            }
            this.lastOperation = operation;
            this.lastProgressPercent = percent;

        }

        private void OnCsrDfuCompleted(DfuEngineWrapper.DfuState state, DfuEngineWrapper.DfuResultCode result, DfuEngineWrapper.DfuOperation operation)
        {
            System.Diagnostics.Trace.WriteLine(string.Format("OnCsrDfuCompleted: state: {0}, result: {1}, operation: {2}", state, result, operation));

            if (result != DfuEngineWrapper.DfuResultCode.Success)
            {
                // Any failed CSR step stores the library code for LibraryErrorCode and ends the
                // whole run.
                this.LibraryErrorCode = (int)result;
                if (this.ProgressChanged != null)
                {
                    this.ProgressChanged(0, FirmwareUpdateProgressStatus.Failed, true, "Update failed");
                }
                this.Cleanup();
                return;
            }

            switch (currentCsrDfuState)
            {
                // No operations expected
                case CsrDfuState.Idle:
                    break;

                // Expected operation: ReconfigureDevice
                case CsrDfuState.StartReconfigure:
                    {
                        // Set to StartDownload before the target switch. The skip branches then
                        // overwrite it with StartManifest, because they start the manifest
                        // directly.
                        currentCsrDfuState = CsrDfuState.StartDownload;
                        String filename;

                        switch (this.mainState)
                        {
                            case MainState.UPDATING_BASE_BLUECORE:
                                if (this.skipBaseBluecoreDownloadPhase)
                                {
                                    currentCsrDfuState = CsrDfuState.StartManifest;
                                    if (!csrDfuApi.StartManifest())
                                    {
                                        System.Diagnostics.Trace.WriteLine("StartManifest() failed for base Bluecore");
                                        if (this.ProgressChanged != null)
                                        {
                                            this.ProgressChanged(0, FirmwareUpdateProgressStatus.ReturnToNormalModeFailed, true, "StartManifest() failed for base Bluecore");
                                        }
                                        this.Cleanup();
                                        return;
                                    }
                                    break;
                                }
                                BuildVectorInfo.FirmwareInfo bluecoreFirmwareInfo = this.buildVector.FirmwareFiles[FwuInterface.BuildVectorInfo.TargetID.BaseCsrBc7];
                                filename = bluecoreFirmwareInfo.Filename;
                                if (!csrDfuApi.StartDownload(filename))
                                {
                                    System.Diagnostics.Trace.WriteLine("StartDownload() failed for base Bluecore");
                                    if (this.ProgressChanged != null)
                                    {
                                        this.ProgressChanged(0, FirmwareUpdateProgressStatus.UpdateStartFailed, true, "Start of update failed for base");
                                    }
                                    this.Cleanup();
                                    return;
                                }
                                break;
                            case MainState.UPDATING_HEADSET:
                                if (this.skipHeadsetDownloadPhase)
                                {
                                    currentCsrDfuState = CsrDfuState.StartManifest;
                                    if (!csrDfuApi.StartManifest())
                                    {
                                        System.Diagnostics.Trace.WriteLine("StartManifest() failed for headset");
                                        if (this.ProgressChanged != null)
                                        {
                                            this.ProgressChanged(0, FirmwareUpdateProgressStatus.ReturnToNormalModeFailed, true, "StartManifest() failed for headset");
                                        }
                                        this.Cleanup();
                                        return;
                                    }
                                    break;
                                }

                                BuildVectorInfo.FirmwareInfo headsetCsrBc5FirmwareInfo = this.buildVector.FirmwareFiles[FwuInterface.BuildVectorInfo.TargetID.HeadsetCsrBc5];
                                filename = headsetCsrBc5FirmwareInfo.Filename;
                                if (!csrDfuApi.StartDownload(filename))
                                {
                                    System.Diagnostics.Trace.WriteLine("StartDownload() failed for base headset");
                                    if (this.ProgressChanged != null)
                                    {
                                        this.ProgressChanged(0, FirmwareUpdateProgressStatus.UpdateStartFailed, true, "Start of update failed for headset");
                                    }
                                    this.Cleanup();
                                    return;
                                }

                                // Once the headset download is under way, the headset no longer
                                // has to be undocked first. The flag is set again when its
                                // manifest completes.
                                this.headsetMustBeRemovedBeforeRecovery = false;
                                break;
                        }
                        break;
                    }

                // Expected operation: DownloadData
                case CsrDfuState.StartDownload:
                    // The download has finished, so the manifest is started for whichever CSR
                    // target is in flight.
                    this.currentCsrDfuState = CsrDfuState.StartManifest;
                    switch (this.mainState)
                    {

                        case MainState.UPDATING_BASE_BLUECORE:
                            if (!csrDfuApi.StartManifest())
                            {
                                System.Diagnostics.Trace.WriteLine("StartManifest() failed for base Bluecore");
                                if (this.ProgressChanged != null)
                                {
                                    this.ProgressChanged(0, FirmwareUpdateProgressStatus.ReturnToNormalModeFailed, true, "StartManifest() failed for base");
                                }
                                this.Cleanup();
                                return;
                            }
                            if (this.ProgressChanged != null)
                            {
                                // 100% here refers to the base Bluecore transfer, which is the
                                // last target in the update order.
                                this.ProgressChanged(100, FirmwareUpdateProgressStatus.ReturningToNormalMode, false, "Returning device to normal mode");
                            }
                            break;

                        case MainState.UPDATING_HEADSET:
                            if (!csrDfuApi.StartManifest())
                            {
                                System.Diagnostics.Trace.WriteLine("StartManifest() failed for headset");
                                if (this.ProgressChanged != null)
                                {
                                    this.ProgressChanged(0, FirmwareUpdateProgressStatus.ReturnToNormalModeFailed, true, "StartManifest() failed for headset");
                                }
                                this.Cleanup();
                                return;
                            }
                            break;
                    }
                    break;

                // Expected operation: ManifestDevice
                case CsrDfuState.StartManifest:
                    // The manifest has finished, so the CSR sequence is idle again. After the
                    // headset, the next target waits UPDATE_NEXT_TARGET_TIMER_INTERVAL (8 s).
                    // Other CSR targets continue at once, and after the base Bluecore no flag
                    // remains, so UpdateNextTarget enters COMPLETED.
                    this.currentCsrDfuState = CsrDfuState.Idle;
                    if (mainState == MainState.UPDATING_HEADSET)
                    {
                        this.headsetMustBeRemovedBeforeRecovery = true;
                        this.timerUpdateNextTarget.Change(UPDATE_NEXT_TARGET_TIMER_INTERVAL, Timeout.Infinite);
                    }
                    else
                    {
                        this.UpdateNextTarget();
                    }
                    break;
            }

        }

        /// <summary>
        /// Handle progress change info for the base STM32 processor
        /// </summary>
        /// <param name="status">Progress status</param>
        /// <param name="percent">Progress percentage</param>
        /// <param name="stErrorCode">STM32 error code (only valid in error states)</param>
        private void OnSTM32Progress(StDfuWrapper.Status status, int percent, UInt32 stErrorCode)
        {
            // Every state change of the STM write passes through here, on the thread stDfuApi uses
            // for its callbacks.
            System.Diagnostics.Trace.WriteLine(string.Format("OnSTM32Progress: {0} {1}%", status,percent));

            switch (status)
            {
                case StDfuWrapper.Status.Idle:
                    break;

                case StDfuWrapper.Status.ManipulatingFlash:
                    if (ProgressChanged != null)
                    {
                        // Uses the same formula as the CSR progress. Unlike that path, there is no
                        // duplicate filter here.
                        ProgressChanged(overallProgress + percent / totalDownloads, FirmwareUpdateProgressStatus.RecoveryUpdateInProgress, false, string.Format("Updating {0}", this.currentTargetName));
                    }
                    break;

                case StDfuWrapper.Status.Completed:
                    // The next target starts 100 ms later on a timer thread instead of inside this
                    // callback. For a two-part STM update, this is also how the second part
                    // starts.
                    timerUpdateNextTarget.Change(100, Timeout.Infinite);
                    break;

                // Flash erase and write errors leave LibraryErrorCode unchanged. Only the language
                // file error and unknown statuses record stErrorCode.
                case StDfuWrapper.Status.ErrorErasingFlash:
                    System.Diagnostics.Trace.WriteLine("STM flash erase failed");
                    this.EnterState(MainState.ERROR);
                    break;

                case StDfuWrapper.Status.ErrorWritingFlash:
                    System.Diagnostics.Trace.WriteLine("STM flash write failed");
                    this.EnterState(MainState.ERROR);
                    break;

                case StDfuWrapper.Status.ErrorApplyingLanguageFile:
                    this.LibraryErrorCode = (int)stErrorCode;
                    System.Diagnostics.Trace.WriteLine("OnSTM32Progress: stErrorCode=" + stErrorCode);
                    this.EnterState(MainState.ERROR);
                    break;

                default:
                    this.LibraryErrorCode = (int)stErrorCode;
                    System.Diagnostics.Trace.WriteLine("OnSTM32Progress: stErrorCode=" + stErrorCode);
                    this.EnterState(MainState.ERROR);
                    break;
            }
        }

        private void Cleanup()
        {
            System.Diagnostics.Trace.WriteLine("Cleanup() called");
            // Each member is checked for null and then set to null, so repeated calls are
            // harmless. Once the device and library objects are released, the instance cannot run
            // an update again.
            if (this.dfuDeviceDetectionTimer != null)
            {
                this.dfuDeviceDetectionTimer.Dispose();
                this.dfuDeviceDetectionTimer = null;
            }

            if (timerUpdateNextTarget != null)
            {
                timerUpdateNextTarget.Dispose();
                timerUpdateNextTarget = null;
            }

            // With device null afterwards, the PreconditionStatus getter skips its re-checks and
            // FirmwareUpdateDurationInSeconds returns 0.
            device = null;
            firmwareFile = null;

            csrDfuApi = null;
            stDfuApi = null;

            if (unzipTempFolder != null)
            {
                if (Directory.Exists(unzipTempFolder))
                {
                    // Errors while deleting the temp folder are ignored, so Cleanup never throws
                    // from here.
                    try
                    {
                        FileUtilities.DeleteFolder(unzipTempFolder);
                    }
                    catch (Exception)
                    {
                    }
                }
                unzipTempFolder = null;
            }
        }

        #region IDisposable Members

        public void Dispose()
        {
            // Dispose only runs Cleanup and can be called at any point, including during an
            // update, which stops the timers that drive it.
            this.Cleanup();
        }

        #endregion
    }
}
