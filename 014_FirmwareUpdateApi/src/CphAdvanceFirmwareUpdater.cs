/*
 * Runs a multi-stage firmware update of a base unit and its docked headset from one build-vector
 * file. Initialize unpacks the file into a temp folder, reads the versions on the attached base
 * and sets one update flag per component that differs. StartUpdate asks the base for permission
 * and starts the first target. Each target is switched onto USB in an update mode by a GNP
 * permission request, then found through one-shot polling timers and the scanner's add and remove
 * events. UpdateNextTarget then hands a file to DfuApi (headset and base Bluecore) or
 * SysalorHidFwUpdateApi (graphics, language pack, base processor). Library callbacks advance
 * CsrDfuState and StmFwuState and feed the MainState machine, which re-detects the base after each
 * target and loops through PrepareNextTargetForUpdate until no flag remains, then sends the
 * completion packet and calls Cleanup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Diagnostics;
using System.Threading;
using UsbUtilities = UsbDeviceScannerInterface.UsbUtilities;
using DfuEngineWrapper;
using FwBuildVectorReader;
using UsbDeviceScannerInterface;
using IxriFen;
using UsbHidDeviceInterface;
using UsbDeviceInfo;
using UsbHidDevice;
using UsbDeviceScanner;

namespace FirmwareUpdateApi
{
    /// <summary>
    /// Dispose only calls Cleanup, so disposing during an update stops the timers and releases the
    /// devices and libraries without sending the completion packet. StartUpdate refuses to run
    /// unless mainState is IDLE, and only Initialize sets IDLE, so each instance can run one
    /// update.
    /// </summary>
    public class CphAdvanceFirmwareUpdater : IFirmwareUpdater, IDisposable
    {
        /// <summary>
        /// USB product IDs checked by the scanner handlers and by IsUsbDevicePresent. The presence
        /// checks always pair them with vendor ID 0x0B0E.
        /// </summary>
        public const int CPH_ADVANCE_BASE_BC_DFU_USB_PRODUCT_ID = 0x1060;
        /// <summary>
        /// Both base normal-mode PIDs are treated the same: the scan in Initialize and
        /// OnFenlarioUsbHidDeviceAdded accept either one as the base.
        /// </summary>
        public const int CPH_ADVANCE_BASE_BC_UC_PRODUCT_ID = 0x1061;
        public const int CPH_ADVANCE_BASE_BC_MS_PRODUCT_ID = 0x1062;
        /// <summary>
        /// The headset's normal-mode PID is accepted only while mainState is one of the two headset
        /// detecting states.
        /// </summary>
        public const int CPH_HEADSET_USB_PRODUCT_ID = 0x094b;
        /// <summary>
        /// Polled by DfuDeviceDetectionTimerTick after the headset permission request or after
        /// EnterFwUpdateMode succeeds.
        /// </summary>
        public const int CPH_HEADSET_DFU_USB_PRODUCT_ID = 0x094a;
        /// <summary>
        /// OpenDeviceRetryTimerTick polls for this PID and then opens it through
        /// SysalorHidFwUpdateApi.
        /// </summary>
        public const int CPH_ADVANCE_BASE_STM32_USB_PRODUCT_ID = 0x1065; // STM32 firmware update mode

        /// <summary>
        /// Arguments are percent, status, a flag and a message. Every call here passes true for
        /// errors, timeouts, cancellation, device removal and completion, and false for ongoing
        /// reports. Many calls are made from timer callbacks or library callbacks rather than from
        /// the caller's thread.
        /// </summary>
        public event FirmwareUpdateProgressHandler ProgressChanged;

        /// <summary>
        /// Set only by the IDevice constructors. It is used for the version reads in Initialize and
        /// for the first permission requests. It is set to null once the headset permission
        /// succeeds, and the base is then reached only through baseBluecoreDevice, filled from
        /// scanner events.
        /// </summary>
        private IDevice initialBaseBluecoreDevice; // Base device from constructor
        /// <summary>
        /// Created in OnFenlarioUsbHidDeviceAdded only when GetDeviceType returns the expected
        /// pair, or copied from initialBaseBluecoreDevice before a permission request. It is
        /// cleared when its instance ID is removed. While it is null, the BASE_BLUECORE_DETECTED
        /// state re-checks every 3 s.
        /// </summary>
        private IDevice baseBluecoreDevice; // Base device found by USB device 

        /// <summary>
        /// Compared with the instance ID in removal events so that only the tracked base is
        /// dropped.
        /// </summary>
        private string baseBluecoreDeviceInstanceId;
        /// <summary>
        /// Created when the headset shows up with its normal PID. HEADSET_DETECTED_IN_NORMAL_MODE
        /// uses it to enter update mode or to send the detach packet.
        /// </summary>
        private IDevice headsetBluecoreDevice; // Headset device found on USB 
        private string headsetBluecoreDeviceInstanceId;
        private string firmwareFile = null;
        private IUsbDeviceScanner deviceScanner = null;
        private string unzipTempFolder = null;
        
        // Internal variables
        private string currentTargetName = null; // Name of the target currently to be downloaded
        /// <summary>
        /// Null until DfuDeviceDetectionTimerTick finds the first DFU device name with the checked
        /// prefix. UpdateNextTarget starts a headset download only once this is set.
        /// </summary>
        private string headsetDfuDeviceName; // This is where we catch the CSR DFU interface for the Headset
        /// <summary>
        /// Same role for the base Bluecore. Because it is never reset, the base Bluecore branch of
        /// the detection poll runs only until the first match.
        /// </summary>
        private string baseBluecoreDfuDeviceName; // This is where we catch the CSR DFU interface for the Base
        /// <summary>
        /// When non-null, the base Bluecore is always flagged for update and IsFirmwareUpToDate
        /// reports false. The action is invoked once, when the base Bluecore DFU device is found,
        /// and anything it throws is swallowed.
        /// </summary>
        private readonly Action dfuModeAction = null;
        /// <summary>
        /// Reassigned by Initialize, StartUpdate, the LanguageCode setter and the
        /// PreconditionStatus getter. Each of them can move it between Ok, FirmwareUpToDate and the
        /// error codes.
        /// </summary>
        private PreconditionStatusCode preconditionStatus;
        private FirmwareBuildVector buildVector = null;
        /// <summary>
        /// Set to true only in Initialize, when a base was read and no update flag was set.
        /// </summary>
        private bool isFirmwareUpToDate = false;
        /// <summary>
        /// Set after the headset permission request succeeds. The base scanner handler clears it so
        /// that PrepareNextTargetForUpdate can retry that request once.
        /// </summary>
        private bool headsetIsMadeVisibleOnUsb;
        /// <summary>
        /// Tells the detection poll to look for the headset DFU device. It is set before the
        /// headset is known to be in DFU mode.
        /// </summary>
        private bool headsetIsInDfuMode;
        /// <summary>
        /// Per-target work flags. UpdateNextTarget clears each one when its last download starts,
        /// and GetNumberOfRemainingUpdateTargets counts the ones still set.
        /// </summary>
        private bool updateHeadsetBluecore;
        /// <summary>
        /// Set when the STM permission succeeds. After that, the detection poll waits for the STM
        /// PID instead of falling through to the base Bluecore check.
        /// </summary>
        private bool baseStmIsMadeVisibleOnUsb;
        /// <summary>
        /// Set by OnStmDevicePresent. The graphics, language pack and base processor branches of
        /// UpdateNextTarget require it.
        /// </summary>
        private bool baseStmIsOpened;
        /// <summary>
        /// Set after the base Bluecore permission succeeds, or when StartUpdate finds the base
        /// already on its DFU PID. It makes the detection poll look for the base DFU device.
        /// </summary>
        private bool baseBluecoreInDfuMode;
        private bool updateBaseBluecore;
        private bool updateBaseStm;
        private bool updateGraphics;
        private bool updateLanguagePack;
        /// <summary>
        /// Set on entering SYSTEM_UPDATE_COMPLETED and cleared after the completion packet is sent.
        /// A later base arrival then finishes the update instead of preparing another target.
        /// </summary>
        private bool sendFirmwareUpdateCompletedCmd;
        /// <summary>
        /// Set when dfuModeAction is given but the base Bluecore version already matches. The base
        /// then goes through reconfigure and manifest with no download.
        /// </summary>
        private bool skipBaseBluecoreDownloadPhase;
        /// <summary>
        /// Must be listed as supported by the build vector, or Initialize ends with
        /// IncompatibleUpdaterFile.
        /// </summary>
        private int fwUpdateModePid;
        /// <summary>
        /// Fixed when StartUpdate begins. Dividing a target's percent by it gives that target's
        /// share; for example, 5 downloads give each target 20 points.
        /// </summary>
        private int totalDownloads; // Number of updates we are going to do now.
        private int overallProgress; // Progress in percent from 0 to 100
        /// <summary>
        /// Progress callbacks combine it with Math.Max so that the reported Operational percent
        /// does not drop within a target. Detection and driver reports reuse it as their percent.
        /// </summary>
        private int lastOverallProgress; // Highest overallProgress reported
        /// <summary>
        /// Paired with lastOperation to throttle DfuApi progress reports to steps of at least 3
        /// points.
        /// </summary>
        private int lastCsrProgressPercent;
        /// <summary>
        /// Reset to 0 before the first open attempt, and that zero also triggers handler
        /// registration. Reaching 30 failures, about two minutes at 4 s each, ends the update with
        /// a timeout.
        /// </summary>
        private int failedOpenDeviceAttempts; // Open retries 4sec apart
        /// <summary>
        /// Reset whenever a new detection starts. Reaching 10 gives up after about 50 s of polling.
        /// </summary>
        private int dfuDeviceDetectionRetryCount; // Detection retries 5sec apart
        /// <summary>
        /// The DfuApi operation of the last report that was not throttled.
        /// </summary>
        private DfuOperation lastOperation;

        /// <summary>
        /// Created in StartUpdate with its started, progress and completed callbacks. Cleanup only
        /// drops the reference.
        /// </summary>
        private DfuApi csrDfuApi = null; //this object will contain all methods related to firmware update of Bluecore
        /// <summary>
        /// Created and initialised in StartUpdate. Cleanup removes its handlers, closes the device
        /// and cleans it up before dropping it.
        /// </summary>
        private SysalorHidFwUpdateApi sysalorFwuApi = null; //this object will contain all methods related to firmware update of STM32

        /// <summary>
        /// Drives which scanner events are accepted and which branch EnterMainState takes.
        /// </summary>
        private MainState mainState = MainState.IDLE;
        /// <summary>
        /// The single pending target of EnterMainStateDelayed.
        /// </summary>
        private MainState nextMainState;
        private CsrDfuState currentCsrDfuState = CsrDfuState.Idle;
        /// <summary>
        /// EnterStmState ignores all transitions once this is FAILED.
        /// </summary>
        private StmFwuState currentStmFwuState = StmFwuState.READY;

        /// <summary>
        /// All four timers are one-shot: they are created without a due time and armed with
        /// Change(dueTime, Infinite), so each tick must re-arm its own timer to poll again. Cleanup
        /// disposes them and sets them to null.
        /// </summary>
        private System.Threading.Timer stateTransitionTimer = null;
        private System.Threading.Timer dfuDeviceDetectionTimer = null;
        private System.Threading.Timer openDeviceRetryTimer = null;
        /// <summary>
        /// Armed for 120 s whenever a device must reappear, and disarmed when it does. If it fires,
        /// the update fails.
        /// </summary>
        private System.Threading.Timer timerDevicePresentTimeout = null;

        /// <summary>
        /// Versions read from the base in Initialize and compared with the matching build-vector
        /// files.
        /// </summary>
        private Version baseProcessorFirmwareVersion;
        private Version headsetFirmwareVersion;
        private Version secondaryBaseProcessorFirmwareVersion;
        private Version currentLanguagePackVersion;
        private Version currentGraphicsVersion;

        //Locking object to prevent UsbHidDeviceAdded/UsbHidDeviceRemoved from happening simoultanously
        private readonly object deviceAttachedLock = new object();

        /// <summary>
        /// Initialize sets it to -1 as the not-read marker. The checks against LanguagePackRegion
        /// skip -1.
        /// </summary>
        private int currentRegionCode;
        /// <summary>
        /// Stays 0 when the headset language could not be read. Every language comparison skips 0.
        /// </summary>
        private int currentHeadsetLanguageCode;
        /// <summary>
        /// Limits the retries of the headset permission request triggered by base re-arrival to
        /// one, because the check is ++counter &lt; 2.
        /// </summary>
        private int headsetFwUpdatePermissionRetryCounter;
        private int languageCode;

        /// <summary>
        /// Passes a null DFU mode action, so version checks alone decide which targets are updated.
        /// </summary>
        internal CphAdvanceFirmwareUpdater(IDevice device, string firmwareFile)
            : this(device, firmwareFile, null)
        {
        }

        /// <summary>
        /// Leaves initialBaseBluecoreDevice null. Initialize therefore skips the version reads and
        /// looks for a base already attached, and StartUpdate later flags every target. The
        /// update-mode PID comes from the device itself.
        /// </summary>
        internal CphAdvanceFirmwareUpdater(IRecoverableDevice device, string firmwareFile)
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
            Initialize();
        }

        internal CphAdvanceFirmwareUpdater(IDevice device, string firmwareFile, Action dfuModeAction)
        {
            if (device == null)
            {
                throw new ArgumentNullException("device");
            }

            if (firmwareFile == null)
            {
                throw new ArgumentNullException("firmwareFile");
            }

            // Keeping this device non-null selects the version-check path in Initialize and the
            // permission path in StartUpdate.
            this.initialBaseBluecoreDevice = device;
            this.firmwareFile = firmwareFile;
            this.dfuModeAction = dfuModeAction;
            Initialize();
        }

        /// <summary>
        /// Each read re-evaluates the status and stores the result back in preconditionStatus, so
        /// StartUpdate sees the latest value.
        /// </summary>
        public PreconditionStatusCode PreconditionStatus
        {
            get
            {
                // Without SkipSubtargetUpdateIfUpToDate every target is re-flashed, so being up to
                // date is no reason to refuse.
                if (preconditionStatus == PreconditionStatusCode.FirmwareUpToDate
                    && SkipSubtargetUpdateIfUpToDate == false)
                {
                    preconditionStatus = PreconditionStatusCode.Ok;
                }

                if (initialBaseBluecoreDevice != null)
                {
                    if (preconditionStatus == PreconditionStatusCode.Ok
                    || preconditionStatus == PreconditionStatusCode.HeadsetNotDocked)
                    {
                        try
                        {
                            // Probes the headset through the base at index 10. Success clears
                            // HeadsetNotDocked and an exception sets it, so docking or undocking
                            // after construction shows on the next read.
                            initialBaseBluecoreDevice.GetFirmwareVersion(10);

                            if (preconditionStatus == PreconditionStatusCode.HeadsetNotDocked)
                            { 
                                preconditionStatus = PreconditionStatusCode.Ok;
                            }
                        }
                        catch (Exception)
                        {
                            preconditionStatus = PreconditionStatusCode.HeadsetNotDocked;
                        }
                    }

                    // A region change forces the language pack. For example, a device region of 2
                    // with LanguagePackRegion 1 turns FirmwareUpToDate into Ok.
                    if (preconditionStatus == PreconditionStatusCode.FirmwareUpToDate &&
                        currentRegionCode != -1 && // Indicates an issue with GnpGetLanguagePackRegion
                        currentRegionCode != LanguagePackRegion)
                    {
                        preconditionStatus = PreconditionStatusCode.Ok;
                    }

                    // Same rule for the headset language: a readable headset language that differs
                    // from LanguageCode means work remains.
                    if (preconditionStatus == PreconditionStatusCode.FirmwareUpToDate &&
                        currentHeadsetLanguageCode != 0 && // Indicates an issue with GnpCsUpgradeGetActiveLangpack
                        currentHeadsetLanguageCode != LanguageCode)
                    {
                        preconditionStatus = PreconditionStatusCode.Ok;
                    }
                }

                return preconditionStatus;
            }
        }

        /// <summary>
        /// Taken from buildVector.MainVersion. It stays null if the file was missing or could not
        /// be loaded.
        /// </summary>
        public Version FirmwareFileVersion { get; private set; }

        /// <summary>
        /// Returns the base Bluecore version read in Initialize. It is null when no base device was
        /// given.
        /// </summary>
        public Version DeviceFirmwareVersion
        {
            get
            {
                return baseProcessorFirmwareVersion;
            }
        }

        /// <summary>
        /// Initialize sets this to 0x409 before the build vector is loaded. The update flags
        /// computed in Initialize use the value current at that time, and StartUpdate re-checks the
        /// headset language against any later value.
        /// </summary>
        public int LanguageCode
        {
            get
            {
                return languageCode;
            }
            set
            {
                languageCode = value;

                if (preconditionStatus == PreconditionStatusCode.InvalidLanguage)
                {
                    // A file with no LanguageId counts as language 0 here. ContentId is not
                    // checked, so any file with the new language ID clears InvalidLanguage.
                    if (buildVector != null
                        && buildVector.FirmwareFiles.Any(file => file.LanguageId.GetValueOrDefault() == LanguageCode))
                    {
                        preconditionStatus = IsFirmwareUpToDate ? PreconditionStatusCode.FirmwareUpToDate : PreconditionStatusCode.Ok;
                    }
                }
                else if (preconditionStatus == PreconditionStatusCode.FirmwareUpToDate)
                {
                    // Re-derives the status from IsFirmwareUpToDate, which takes the new language
                    // into account.
                    preconditionStatus = IsFirmwareUpToDate ? PreconditionStatusCode.FirmwareUpToDate : PreconditionStatusCode.Ok;
                }
            }
        }

        /// <summary>
        /// Initialize sets it to 1. It selects the language-pack file by RegionId and is compared
        /// with the region the device reports.
        /// </summary>
        public int LanguagePackRegion
        {
            get;
            set;
        }

        public int TunePackRegion
        {
            get;
            set;
        }

        public FirmwareBuildVector BuildVectorInfo
        {
            get
            {
                return buildVector;
            }
        }

        /// <summary>
        /// Reported false when a DFU mode action is set or the headset language differs. Otherwise
        /// it returns the flag from Initialize.
        /// </summary>
        public bool IsFirmwareUpToDate
        {
            get 
            {
                if (dfuModeAction != null) // UpdateFirmwareInDfu has priority
                    return false;

                // Example: a headset reporting 0x407 with LanguageCode 0x409 gives false even when
                // every version matches.
                if (currentHeadsetLanguageCode != 0 && // Indicates an issue with GnpCsUpgradeGetActiveLangpack
                    LanguageCode != 0 && // Don't force headset update just because the user didn't specify a language
                    currentHeadsetLanguageCode != LanguageCode)
                {
                    return false;
                }
                return isFirmwareUpToDate;
            }
        }

        /// <summary>
        /// When false, StartUpdate flags every target and the PreconditionStatus getter turns
        /// FirmwareUpToDate into Ok.
        /// </summary>
        public bool SkipSubtargetUpdateIfUpToDate { get; set; }

        public bool CreateLogFile { get; set; }

        public bool IsCustomDriverRequired
        {
            get
            {
                return true;
            }
        }

        public bool IsAdminRightsRequiredForDriverInstallation
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Lets StartUpdate proceed when the status is HeadsetNotDocked. The headset target still
        /// stays flagged unless the flags are narrowed.
        /// </summary>
        public bool AllowNoDockedHeadset
        {
            get;
            set;
        }

        public bool HeadsetMustBeUndockedBeforeRecovery
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Holds the raw DfuResultCode or Status value of the last library failure.
        /// </summary>
        public int LibraryErrorCode
        {
            get;
            private set;
        }

        /// <summary>
        /// Returns true once the first step has been started; the rest runs asynchronously. On
        /// every false return after the IDLE check, Cleanup has already run and ProgressChanged has
        /// reported the reason.
        /// </summary>
        public bool StartUpdate()
        {
            // An instance cannot be restarted. An ERROR state also triggers Cleanup here.
            if (mainState != MainState.IDLE)
            {
                preconditionStatus = PreconditionStatusCode.ApplicationError;

                if (ProgressChanged != null)
                {
                    ProgressChanged.Invoke(0, FirmwareUpdateProgressStatus.Cancelled, true, "New instance required to start firmware update again");
                }

                if (mainState == MainState.ERROR)
                {
                    Cleanup();
                }
                return false;
            }

            // Forces every target when there is no base to compare versions against, or when
            // skipping up-to-date targets is off.
            if (initialBaseBluecoreDevice == null 
                || SkipSubtargetUpdateIfUpToDate == false)
            {
                updateBaseBluecore = true;
                updateBaseStm = true;
                updateGraphics = true;
                updateLanguagePack = true;
                updateHeadsetBluecore = true;
                isFirmwareUpToDate = false;

                if (preconditionStatus == PreconditionStatusCode.FirmwareUpToDate)
                {
                    preconditionStatus = PreconditionStatusCode.Ok;
                }
            }

            // These checks apply even when skipping is on, so a region or language mismatch always
            // re-flashes that target.
            if (currentRegionCode != -1 && // Indicates an issue with GnpGetLanguagePackRegion
                currentRegionCode != LanguagePackRegion)
            {
                updateLanguagePack = true;
            }

            if (currentHeadsetLanguageCode != 0 && // Indicates an issue with GnpCsUpgradeGetActiveLangpack
                currentHeadsetLanguageCode != LanguageCode)
            {
                updateHeadsetBluecore = true;
            }

            if (dfuModeAction != null)
            {
                updateBaseBluecore = true;
            }

            // Applied after the flags so that an invalid region or language overrides any earlier
            // status. If both fail, InvalidLanguage wins because it is assigned last.
            if (buildVector != null && !buildVector.FirmwareFiles.Any(file => file.ContentId == FirmwareBuildVector.ContentID.LanguagePack
                && file.RegionId.GetValueOrDefault() == LanguagePackRegion))
            {
                preconditionStatus = PreconditionStatusCode.InvalidRegion;
            }

            if (buildVector != null && !buildVector.FirmwareFiles.Any(file => file.ContentId == FirmwareBuildVector.ContentID.Firmware
                && file.LanguageId.GetValueOrDefault() == LanguageCode))
            {
                preconditionStatus = PreconditionStatusCode.InvalidLanguage;
            }

            // Proceeds only on Ok, or on HeadsetNotDocked when AllowNoDockedHeadset is set.
            // FirmwareUpToDate, for example, cancels with the up-to-date message.
            if (!(preconditionStatus == PreconditionStatusCode.HeadsetNotDocked
                && AllowNoDockedHeadset)
                && preconditionStatus != PreconditionStatusCode.Ok)
            {
                if (ProgressChanged != null)
                {
                    ProgressChanged.Invoke(0, FirmwareUpdateProgressStatus.Cancelled, true, preconditionStatus == PreconditionStatusCode.FirmwareUpToDate ? "Firmware is already up-to-date" : "Preconditions are not fulfilled");
                }

                Cleanup();
                return false;
            }
            // A base already on its Bluecore DFU PID narrows the job to the base Bluecore alone
            // and clears every other flag.
            if (UsbUtilities.IsUsbDevicePresent(0x0B0E, CPH_ADVANCE_BASE_BC_DFU_USB_PRODUCT_ID))
            {
                baseBluecoreInDfuMode = true;
                updateBaseBluecore = true;
                updateBaseStm = false;
                updateGraphics = false;
                updateLanguagePack = false;
                updateHeadsetBluecore = false;
                isFirmwareUpToDate = false;
            }

            // The three delegates let OnCsrDfuCompleted chain reconfigure, download and manifest.
            csrDfuApi = new DfuApi();
            csrDfuApi.SetStartedDelegate(OnCsrDfuStarted);
            csrDfuApi.SetProgressDelegate(OnCsrDfuProgress);
            csrDfuApi.SetCompletedDelegate(OnCsrDfuCompleted);

            sysalorFwuApi = new SysalorHidFwUpdateApi();
            string stmLogFilename = null;

            // With logging on, the library writes under a folder in local application data,
            // created if it does not exist.
            if (CreateLogFile)
            {
                string logFileFolder = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Fenlario");

                if (!Directory.Exists(logFileFolder))
                {
                    Directory.CreateDirectory(logFileFolder);
                }

                stmLogFilename = System.IO.Path.Combine(logFileFolder, "SysalorFwu");
            }

            sysalorFwuApi.Init(stmLogFilename);
            sysalorFwuApi.SetProgressHandler(OnStmFwuProgress);

            // Created without a due time; PrepareNextTargetForUpdate and the detection branches
            // arm them.
            dfuDeviceDetectionTimer = new System.Threading.Timer(DfuDeviceDetectionTimerTick);
            openDeviceRetryTimer = new System.Threading.Timer(OpenDeviceRetryTimerTick);
            headsetFwUpdatePermissionRetryCounter = 0;

            // Counted after all flag changes. For example, base STM plus graphics gives 3, because
            // STM counts twice.
            totalDownloads = GetNumberOfRemainingUpdateTargets();

            // Reports 0% Update started before the permission request, so a denial follows a
            // started report.
            EnterMainState(MainState.SYSTEM_UPDATE_STARTED);

            if (initialBaseBluecoreDevice != null)
            {
                // First we send a GNP system update message
                try
                {
                    Trace.WriteLine("Sending system update request");

                    byte[] response = initialBaseBluecoreDevice.SendGnpReadPacket(1,
                                                  15,
                                                  new byte[] { 0x10, 0xFF });
                    // Only byte index 2 of the response is checked, and any non-zero value is
                    // treated as a refusal.
                    var confirmation = response[2];
                    if (confirmation != 0)
                    {
                        if (ProgressChanged != null)
                        {
                            ProgressChanged.Invoke(0, FirmwareUpdateProgressStatus.Error, true, "Firmware update permission denied");
                        }

                        Cleanup();
                        return false;
                    }
                }
                catch (Exception e)
                {
                    if (ProgressChanged != null)
                    {
                        ProgressChanged.Invoke(0, FirmwareUpdateProgressStatus.Error, true, e.Message);
                    }

                    Cleanup();
                    return false;
                }

                // A false result means PrepareNextTargetForUpdate has already reported and cleaned
                // up.
                if (PrepareNextTargetForUpdate() == false)
                {
                    return false;
                }
            }
            else if (baseBluecoreInDfuMode)
            {
                // Without a base device no permission request can be sent, so detection polling
                // starts directly and finds the DFU device by name.
                dfuDeviceDetectionTimer.Change(5000, System.Threading.Timeout.Infinite);
            }
            else
            {
                // Here PrepareNextTargetForUpdate sends its requests to the baseBluecoreDevice
                // recorded by the simulated connect in Initialize.
                if (PrepareNextTargetForUpdate() == false)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Runs from each constructor. On any failure it sets preconditionStatus and calls Cleanup,
        /// so the caller learns of the failure only by reading PreconditionStatus.
        /// </summary>
        private void Initialize()
        {
            // These two timers exist before the scanner starts, so a scanner event or a Cleanup
            // call can already use them.
            stateTransitionTimer = new System.Threading.Timer(StateTransitionTimerTick);
            timerDevicePresentTimeout = new System.Threading.Timer(TimerDevicePresentTimeoutTick);
            // Bound here so that EnterStmStateAsync can invoke EnterStmState through the delegate.
            stmStateTransitionHandler = EnterStmState;
            mainState = MainState.IDLE;

            currentCsrDfuState = CsrDfuState.Idle;
            currentStmFwuState = StmFwuState.READY;

            // -1 means the region has not been read. It stays -1 on the no-device path and when
            // the read throws.
            currentRegionCode = -1;
            LanguagePackRegion = 1;
            LanguageCode = 0x409;

            try
            {
                // Events can arrive from here on. While mainState is IDLE the handlers only record
                // a base device.
                deviceScanner = new UsbDeviceScanner.UsbDeviceScanner();
                deviceScanner.FenlarioUsbHidDeviceAdded += OnFenlarioUsbHidDeviceAdded;
                deviceScanner.FenlarioUsbHidDeviceRemoved += OnFenlarioUsbHidDeviceRemoved;
                deviceScanner.Start();
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Exception creating UsbDeviceScanner: " + ex.Message);
                preconditionStatus = PreconditionStatusCode.ApplicationError;
                Cleanup();
                return;
            }

            if (!File.Exists(firmwareFile))
            {
                preconditionStatus = PreconditionStatusCode.UpdaterFileNotFound;
                Cleanup();
                return;
            }

            // The GUID in N format makes the folder unique per instance. Cleanup deletes it.
            unzipTempFolder = Path.Combine(Path.GetTempPath(), "FenlarioTempFiles" + Guid.NewGuid().ToString("N"));

            try
            {
                // Extracts the archive into the temp folder. The file names in the build vector
                // are then passed to the libraries.
                buildVector = FwBuildVectorReader.BuildVectorReader.Load(firmwareFile, unzipTempFolder);
            }
            catch (Exception ex)
            {
                Trace.WriteLine("BuildVectorReader.Load exception: " + ex.Message);
                preconditionStatus = PreconditionStatusCode.InvalidUpdaterFile;
                Cleanup();
                return;
            }

            FirmwareFileVersion = buildVector.MainVersion;
            isFirmwareUpToDate = false;

            if (dfuModeAction != null)
            {
                updateBaseBluecore = true;
            }

            if (initialBaseBluecoreDevice != null)
            {
                // Replaces any PID set earlier, so the check below uses the device's own
                // update-mode PID.
                fwUpdateModePid = initialBaseBluecoreDevice.FirmwareUpdateModeProductId;

                if (!buildVector.IsUsbPidSupported(fwUpdateModePid))
                {
                    preconditionStatus = PreconditionStatusCode.IncompatibleUpdaterFile;
                    Cleanup();
                    return;
                }

                /* Base Bluecore */
                try
                {
                    baseProcessorFirmwareVersion = initialBaseBluecoreDevice.FirmwareVersion;

                    var baseBluecoreFwFile = buildVector.FirmwareFiles.FirstOrDefault(file => file.ContentId == FirmwareBuildVector.ContentID.Firmware
                        && file.TargetId == FirmwareBuildVector.TargetID.Base
                        && file.SubtargetId == FirmwareBuildVector.SubtargetID.Bluecore);

                    // If the build vector has no base Bluecore file, the flag is left as it is and
                    // no error is raised.
                    if (baseBluecoreFwFile != null)
                    {
                        // Any difference, older or newer, sets the flag, because only CompareTo !=
                        // 0 is tested.
                        if (baseBluecoreFwFile.Version.CompareTo(baseProcessorFirmwareVersion) != 0)
                        {
                            updateBaseBluecore = true;
                        }
                        else
                        {
                            // With matching versions and a DFU mode action, the base still enters
                            // DFU, but OnCsrDfuCompleted skips the download.
                            if (dfuModeAction != null)
                            {
                                skipBaseBluecoreDownloadPhase = true;
                            }
                        }
                    }
                }
                catch (System.Collections.Generic.KeyNotFoundException)
                {
                    // KeyNotFoundException from these reads is reported as an invalid updater
                    // file. Any other exception means the device could not be queried.
                    preconditionStatus = PreconditionStatusCode.InvalidUpdaterFile;
                    Cleanup();
                    return;
                }
                catch (Exception)
                {
                    preconditionStatus = PreconditionStatusCode.TargetDeviceNotRecognized;
                    Cleanup();
                    return;
                }

                /* Base graphics */
                try
                {
                    currentGraphicsVersion = initialBaseBluecoreDevice.GetGraphicsFirmwareVersion(1);
                    var graphicsFile = buildVector.FirmwareFiles.FirstOrDefault(file => file.ContentId == FirmwareBuildVector.ContentID.GUI
                        && file.TargetId == FirmwareBuildVector.TargetID.Base
                        && file.SubtargetId == FirmwareBuildVector.SubtargetID.InternalFlash);

                    if (graphicsFile != null)
                    {
                        // Any graphics version difference flags the graphics target. A missing
                        // graphics file ends Initialize with InvalidUpdaterFile.
                        if (graphicsFile.Version.CompareTo(currentGraphicsVersion) != 0)
                        {
                            updateGraphics = true;
                        }
                    }
                    else
                    {
                        preconditionStatus = PreconditionStatusCode.InvalidUpdaterFile;
                        Cleanup();
                        return;
                    }

                    currentLanguagePackVersion = initialBaseBluecoreDevice.GetLanguagePackFirmwareVersion(1);
                    // Read at index 1 together with the language-pack version. An exception from
                    // either read lands in the MemoryCheckFailed handler below.
                    currentRegionCode = initialBaseBluecoreDevice.GetLanguagePackRegion(1);

                    var languagePackFile = buildVector.FirmwareFiles.FirstOrDefault(file => file.ContentId == FirmwareBuildVector.ContentID.LanguagePack
                        && file.TargetId == FirmwareBuildVector.TargetID.Base
                        && file.SubtargetId == FirmwareBuildVector.SubtargetID.InternalFlash
                        && file.RegionId.GetValueOrDefault() == LanguagePackRegion);

                    if (languagePackFile != null)
                    {
                        // A region change forces the pack even when the versions match. For
                        // example, device region 2 with LanguagePackRegion 1 flags the update.
                        if (languagePackFile.Version.CompareTo(currentLanguagePackVersion) != 0
                            || currentRegionCode != LanguagePackRegion)
                        {
                            updateLanguagePack = true;
                        }
                    }
                    else
                    {
                        preconditionStatus = PreconditionStatusCode.InvalidRegion;
                        Cleanup();
                        return;
                    }
                }
                catch (Exception)
                {
                    preconditionStatus = PreconditionStatusCode.MemoryCheckFailed;
                    Cleanup();
                    return;
                }

                /* Base STM */
                try
                {
                    // Index 2 returns the secondary base processor version, which is compared with
                    // the internal-flash firmware file.
                    secondaryBaseProcessorFirmwareVersion = initialBaseBluecoreDevice.GetFirmwareVersion(2);

                    var baseSTM32FwFile = buildVector.FirmwareFiles.FirstOrDefault(file => file.ContentId == FirmwareBuildVector.ContentID.Firmware
                        && file.TargetId == FirmwareBuildVector.TargetID.Base
                        && file.SubtargetId == FirmwareBuildVector.SubtargetID.InternalFlash);

                    if (baseSTM32FwFile != null)
                    {
                        if (baseSTM32FwFile.Version.CompareTo(secondaryBaseProcessorFirmwareVersion) != 0)
                        {
                            updateBaseStm = true;
                        }
                    }
                    else
                    {
                        preconditionStatus = PreconditionStatusCode.InvalidUpdaterFile;
                        Cleanup();
                        return;
                    }
                }
                catch (Exception)
                {
                    preconditionStatus = PreconditionStatusCode.MemoryCheckFailed;
                    Cleanup();
                    return;
                }

                /* Headset Bluecore */
                try
                {
                    // Index 10 returns the headset's version through the base. An exception here
                    // means no docked headset rather than a failed check.
                    headsetFirmwareVersion = initialBaseBluecoreDevice.GetFirmwareVersion(10);
                    var headsetFile = buildVector.FirmwareFiles.FirstOrDefault(file => file.ContentId == FirmwareBuildVector.ContentID.Firmware
                        && file.TargetId == FirmwareBuildVector.TargetID.Headset
                        && file.SubtargetId == FirmwareBuildVector.SubtargetID.Bluecore
                        && file.LanguageId.GetValueOrDefault() == LanguageCode);

                    if (headsetFile != null)
                    {
                        if (headsetFile.Version.CompareTo(headsetFirmwareVersion) != 0)
                        {
                            updateHeadsetBluecore = true;
                        }
                    }
                    else
                    {
                        preconditionStatus = PreconditionStatusCode.InvalidLanguage;
                        Cleanup();
                        return;
                    }

                    // Read after the version, so a failed version read leaves
                    // currentHeadsetLanguageCode at 0.
                    currentHeadsetLanguageCode = initialBaseBluecoreDevice.GetLanguageCode(10);

                    if (currentHeadsetLanguageCode != LanguageCode)
                    {
                        updateHeadsetBluecore = true;
                    }
                }
                catch (Exception)
                {
                    // Does not return, so the base targets can still be updated. The
                    // PreconditionStatus getter may later clear HeadsetNotDocked.
                    headsetFirmwareVersion = null;
                    preconditionStatus = PreconditionStatusCode.HeadsetNotDocked;
                }

                /* Firmware up-to-date state */
                if (GetNumberOfRemainingUpdateTargets() == 0)
                {
                    // Only this path can report up to date. Without a base device,
                    // isFirmwareUpToDate stays false.
                    isFirmwareUpToDate = true;
                }
            }
            else
            {
                // Simulate a connect
                foreach (var deviceInfo in deviceScanner.AttachedFenlarioHidDevices)
                {
                    // Simulates a connect for the first attached base in normal mode. With
                    // mainState IDLE, the handler only records baseBluecoreDevice.
                    if (deviceInfo.ProductId == CPH_ADVANCE_BASE_BC_UC_PRODUCT_ID
                        || deviceInfo.ProductId == CPH_ADVANCE_BASE_BC_MS_PRODUCT_ID)
                    {
                        OnFenlarioUsbHidDeviceAdded(deviceInfo);
                        break;
                    }
                }
            }

            // On the no-device path this is the only PID check, made against the PID the
            // recoverable device supplied.
            if (!buildVector.IsUsbPidSupported(fwUpdateModePid))
            {
                preconditionStatus = PreconditionStatusCode.IncompatibleUpdaterFile;
                Cleanup();
                return;
            }

            // Overwrites any non-fatal status set above, such as HeadsetNotDocked, with Ok or
            // FirmwareUpToDate.
            preconditionStatus = isFirmwareUpToDate ? PreconditionStatusCode.FirmwareUpToDate : PreconditionStatusCode.Ok;
        }

        /* Returns false when something failed, cleanup code has been executed */
        private bool PrepareNextTargetForUpdate()
        {
            // Every new target detection starts with a fresh budget of 10 polls.
            dfuDeviceDetectionRetryCount = 0;

            // Targets are prepared in a fixed order: headset first, then graphics, language pack
            // and base processor through the STM path, then the base Bluecore. Completion follows
            // when none is left.
            if (updateHeadsetBluecore && !headsetIsMadeVisibleOnUsb)
            {
                try
                {
                    Trace.WriteLine("Making headset visible on USB bus in normal mode");

                    if (initialBaseBluecoreDevice == null
                        && baseBluecoreDevice != null)
                    {
                        // On the no-device path, the scanned base becomes the device that receives
                        // the headset request.
                        initialBaseBluecoreDevice = baseBluecoreDevice;
                    }

                    Trace.WriteLine("Get docked headset FW update permission");
                    byte[] response = initialBaseBluecoreDevice.SendGnpReadPacket(1,
                                                 15,
                                                 new byte[] { 0x10, 0x0A });

                    // As in StartUpdate, only byte index 2 of the response is checked, and any
                    // non-zero value counts as denied.
                    var confirmation = response[2];

                    if (confirmation != 0)
                    {
                        if (ProgressChanged != null)
                        {
                            ProgressChanged.Invoke(0, FirmwareUpdateProgressStatus.Error, true, "Headset firmware update permission denied");
                        }
                        Cleanup();
                        return false;
                    }

                    // From here on, the base is reached only through baseBluecoreDevice, which is
                    // refilled by scanner events.
                    initialBaseBluecoreDevice = null;
                    headsetIsMadeVisibleOnUsb = true;
                    timerDevicePresentTimeout.Change(120 * 1000, Timeout.Infinite);

                    // Waits for the headset in either mode: a scanner event for the normal PID, or
                    // the poller for the DFU PID. headsetIsInDfuMode is set early so that the
                    // poller looks for the DFU device.
                    EnterMainState(MainState.DETECTING_HEADSET_IN_NORMAL_OR_DFU_MODE);
                    headsetIsInDfuMode = true;
                    dfuDeviceDetectionRetryCount = 0;
                    dfuDeviceDetectionTimer.Change(5000, Timeout.Infinite);
                }
                catch (Exception)
                {
                    if (ProgressChanged != null)
                    {
                        ProgressChanged.Invoke(0, FirmwareUpdateProgressStatus.Error, true, "Headset firmware update permission failed");
                    }
                    Cleanup();
                    return false;
                }
            }
            else
            {
                // The three STM-side targets share one permission request and one opened device.
                if ((updateBaseStm || updateLanguagePack || updateGraphics) && !baseStmIsMadeVisibleOnUsb)
                {
                    Trace.WriteLine("Making base STM visible on USB bus");

                    // Uses the constructor's base if no scanned base was recorded yet.
                    if (baseBluecoreDevice == null && initialBaseBluecoreDevice != null)
                    {
                        baseBluecoreDevice = initialBaseBluecoreDevice;
                    }

                    try
                    {
                        Trace.WriteLine("Get graphics processor FW update permission");
                        byte[] response = baseBluecoreDevice.SendGnpReadPacket(1,
                                                 15,
                                                 new byte[] { 0x10, 0x02 });
                        var confirmation = response[2];
                        if (confirmation != 0)
                        {
                            if (ProgressChanged != null)
                            {
                                ProgressChanged.Invoke(0, FirmwareUpdateProgressStatus.Error, true, "Base STM firmware update permission denied");
                            }
                            Cleanup();
                            return false;
                        }
                        baseStmIsMadeVisibleOnUsb = true;
                        // The poll then waits for the STM PID and hands off to the open-retry
                        // timer.
                        dfuDeviceDetectionTimer.Change(5000, Timeout.Infinite);
                    }
                    catch (Exception)
                    {
                        if (ProgressChanged != null)
                        {
                            ProgressChanged.Invoke(0, FirmwareUpdateProgressStatus.Error, true, "Base STM firmware update permission failed");
                        }
                        Cleanup();
                        return false;
                    }
                }
                else if (updateBaseBluecore && !baseBluecoreInDfuMode)
                {
                    // Runs only after the STM-side targets are done or were never flagged.
                    Trace.WriteLine("Switching base Bluecore to DFU mode");
                    if (baseBluecoreDevice == null && initialBaseBluecoreDevice != null)
                    {
                        baseBluecoreDevice = initialBaseBluecoreDevice;
                    }

                    try
                    {
                        Trace.WriteLine("Get base Bluecore FW update permission");
                        byte[] response = baseBluecoreDevice.SendGnpReadPacket(1,
                                                 15,
                                                 new byte[] { 0x10, 0x01 });
                        var confirmation = response[2];
                        if (confirmation != 0)
                        {
                            if (ProgressChanged != null)
                            {
                                ProgressChanged.Invoke(0, FirmwareUpdateProgressStatus.Error, true, "Base Bluecore firmware update permission denied");
                            }

                            Cleanup();
                            return false;
                        }
                        // Set before the poll starts, so the first tick looks for the base DFU
                        // device.
                        baseBluecoreInDfuMode = true;
                        dfuDeviceDetectionTimer.Change(5000, Timeout.Infinite);
                        EnterMainState(MainState.DETECTING_BASE_BLUECORE_IN_DFU_MODE);
                    }
                    catch (Exception)
                    {
                        if (ProgressChanged != null)
                        {
                            ProgressChanged.Invoke(0, FirmwareUpdateProgressStatus.Error, true, "Base Bluecore firmware update permission failed");
                        }
                        Cleanup();
                        return false;
                    }
                }
                else
                {
                    // No flag left needs a device switch, so the update moves to completion.
                    EnterMainState(MainState.SYSTEM_UPDATE_COMPLETED);
                }
            }

            return true;
        }

        /// <summary>
        /// Search for next device and pick up next firmware file depending on trigger
        /// </summary>
        private void UpdateNextTarget()
        {
            // Counted before the chosen flag is cleared, so targetsLeft includes the target
            // starting now. With 4 in total and 4 left, the first target reports 0%.
            int targetsLeft = GetNumberOfRemainingUpdateTargets();

            // The headset starts only after the poll has found its DFU device name. The download
            // itself is started later, from OnCsrDfuCompleted.
            if (updateHeadsetBluecore && headsetIsInDfuMode && headsetDfuDeviceName != null)
            {
                EnterMainState(MainState.UPDATING_HEADSET);

                /************************************************/
                currentTargetName = "headset";
                if (!csrDfuApi.CreateUSB(headsetDfuDeviceName))
                {
                    if (ProgressChanged != null)
                    {
                        ProgressChanged.Invoke(0, FirmwareUpdateProgressStatus.ProgrammingError, true, "CreateUSB() failed for headset");
                    }
                    Cleanup();
                    return;
                }
                // Set before the call so that OnCsrDfuCompleted, which switches on this state,
                // sees StartReconfigure when reconfiguration completes.
                currentCsrDfuState = CsrDfuState.StartReconfigure;
                if (!csrDfuApi.StartReconfigure())
                {
                    if (ProgressChanged != null)
                    {
                        ProgressChanged.Invoke(0, FirmwareUpdateProgressStatus.ProgrammingError, true, "StartReconfigure() failed for headset");
                    }
                    Cleanup();
                    return;
                }
                updateHeadsetBluecore = false;
            }
            else if (updateGraphics && baseStmIsOpened)
            {
                // The graphics file was checked to exist in Initialize only when a base device was
                // given.
                EnterMainState(MainState.UPDATING_BASE_GRAPHICS);

                /************************************************/
                currentTargetName = "graphics";
                var fileInfo = buildVector.FirmwareFiles.FirstOrDefault(file => file.ContentId == FirmwareBuildVector.ContentID.GUI
                    && file.TargetId == FirmwareBuildVector.TargetID.Base
                    && file.SubtargetId == FirmwareBuildVector.SubtargetID.InternalFlash);

                if (!sysalorFwuApi.FirmwareUpdate(Target.BASE_GRAPHICS_BIN, fileInfo.Filename))
                {
                    if (ProgressChanged != null)
                    {
                        ProgressChanged.Invoke(0, FirmwareUpdateProgressStatus.ProgrammingError, true, "Start firmware update failed for graphics");
                    }
                    Cleanup();
                    return;
                }
                updateGraphics = false;
            }
            else if (updateLanguagePack && baseStmIsOpened)
            {
                EnterMainState(MainState.UPDATING_BASE_LANGPACK);

                /************************************************/
                currentTargetName = "language pack";
                var fileInfo = buildVector.FirmwareFiles.FirstOrDefault(file => file.ContentId == FirmwareBuildVector.ContentID.LanguagePack
                    && file.TargetId == FirmwareBuildVector.TargetID.Base
                    && file.SubtargetId == FirmwareBuildVector.SubtargetID.InternalFlash
                    && file.RegionId.GetValueOrDefault() == LanguagePackRegion);

                // The region may have changed after Initialize through LanguagePackRegion, so the
                // file is looked up again here.
                if (fileInfo == null)
                {
                    preconditionStatus = PreconditionStatusCode.InvalidRegion;

                    if (ProgressChanged != null)
                    {
                        ProgressChanged.Invoke(0, FirmwareUpdateProgressStatus.Cancelled, true, "Region not found in build vector");
                    }

                    Cleanup();
                    return;
                }

                if (!sysalorFwuApi.FirmwareUpdate(Target.BASE_LANGMUIPACK_BIN, fileInfo.Filename))
                {
                    if (ProgressChanged != null)
                    {
                        ProgressChanged.Invoke(0, FirmwareUpdateProgressStatus.ProgrammingError, true, "Start firmware update failed for language pack");
                    }
                    Cleanup();
                    return;
                }
                updateLanguagePack = false;
            }
            else if (updateBaseStm && baseStmIsOpened)
            {
                Target sysalorTarget;
                FirmwareBuildVector.FirmwareFileInfo fileInfo;

                // The first part leaves updateBaseStm set. When its COMPLETED state calls back in,
                // mainState still names the external flash, so the second part is chosen.
                if (mainState == MainState.UPDATING_BASE_ARM_EXTERNAL_FLASH) // Second part STM32
                {
                    // Example: 6 in total, 2 left for the STM pair; part 2 uses 1, so progress
                    // starts at 100*(6-1)/6 = 83.
                    targetsLeft--; //Decrement since this is actually the completition of STM32 update

                    currentTargetName = "base processor (part 2 of 2)";
                    fileInfo = buildVector.FirmwareFiles.FirstOrDefault(file => file.ContentId == FirmwareBuildVector.ContentID.Firmware
                        && file.TargetId == FirmwareBuildVector.TargetID.Base
                        && file.SubtargetId == FirmwareBuildVector.SubtargetID.InternalFlash);

                    sysalorTarget = Target.BASE_ARM_INTFLASH_BIN;
                    EnterMainState(MainState.UPDATING_BASE_ARM_INTERNAL_FLASH);
                    updateBaseStm = false;
                }
                else
                {
                    fileInfo = buildVector.FirmwareFiles.FirstOrDefault(file => file.ContentId == FirmwareBuildVector.ContentID.Firmware
                        && file.TargetId == FirmwareBuildVector.TargetID.Base
                        && file.SubtargetId == FirmwareBuildVector.SubtargetID.ExternalFlash);

                    // A build vector with an external-flash file splits the base processor into
                    // two downloads. Otherwise one internal-flash download is done.
                    if (fileInfo != null) // First part STM32
                    {
                        currentTargetName = "base processor (part 1 of 2)";
                        sysalorTarget = Target.BASE_ARM_EXTFLASH_BIN;
                        EnterMainState(MainState.UPDATING_BASE_ARM_EXTERNAL_FLASH);
                    }
                    else // Single part STM32
                    {
                        currentTargetName = "base processor";
                        fileInfo = buildVector.FirmwareFiles.FirstOrDefault(file => file.ContentId == FirmwareBuildVector.ContentID.Firmware
                            && file.TargetId == FirmwareBuildVector.TargetID.Base
                            && file.SubtargetId == FirmwareBuildVector.SubtargetID.InternalFlash);

                        sysalorTarget = Target.BASE_ARM_INTFLASH_BIN;
                        EnterMainState(MainState.UPDATING_BASE_ARM_INTERNAL_FLASH);
                        updateBaseStm = false;
                    }
                }
                // Both the split and single-part paths meet here with the chosen library target
                // and file.
                if (!sysalorFwuApi.FirmwareUpdate(sysalorTarget, fileInfo.Filename))
                {
                    if (ProgressChanged != null)
                    {
                        ProgressChanged.Invoke(0, FirmwareUpdateProgressStatus.ProgrammingError, true, "Start firmware update failed for base processor");
                    }
                    Cleanup();
                    return;
                }
            }
            else if (updateBaseBluecore && baseBluecoreInDfuMode && baseBluecoreDfuDeviceName != null)
            {
                // Requires the base DFU device name, so this branch runs only after the poll has
                // matched it.
                EnterMainState(MainState.UPDATING_BASE_BLUECORE);

                /************************************************/
                currentTargetName = "base Bluetooth processor";
                if (!csrDfuApi.CreateUSB(baseBluecoreDfuDeviceName))
                {
                    if (ProgressChanged != null)
                    {
                        ProgressChanged.Invoke(0, FirmwareUpdateProgressStatus.ProgrammingError, true, "CreateUSB() failed for base Bluecore");
                    }
                    Cleanup();
                    return;
                }
                currentCsrDfuState = CsrDfuState.StartReconfigure;
                if (!csrDfuApi.StartReconfigure())
                {
                    if (ProgressChanged != null)
                    {
                        ProgressChanged.Invoke(0, FirmwareUpdateProgressStatus.ProgrammingError, true, "StartReconfigure() failed for base Bluecore");
                    }
                    Cleanup();
                    return;
                }
                updateBaseBluecore = false;
            }
            else
            {
                // No branch's conditions hold, so the update finishes. The progress report below
                // is skipped.
                EnterMainState(MainState.SYSTEM_UPDATE_COMPLETED);
                return;
            }

            // By assuming all uploads go equally fast an overal progress value can be calculated
            // This can and will go wrong when one of the STM steps is skipped since the total downloads will dominate
            overallProgress = 100 * (totalDownloads - targetsLeft) / totalDownloads;
            // Resets the baseline for Math.Max in the callbacks. With 5 in total and 3 left this
            // gives 40, and a full target adds 100/5 = 20, reaching 60, where the next target
            // starts.
            lastOverallProgress = overallProgress;
            if (ProgressChanged != null)
            {
                ProgressChanged.Invoke(overallProgress, FirmwareUpdateProgressStatus.Operational, false, "Updating " + currentTargetName);
            }
        }

        /// <summary>
        /// Count how many updates to be done
        /// </summary>
        /// <returns></returns>
        private int GetNumberOfRemainingUpdateTargets()
        {
            // The base processor counts twice, once for each flash part; every other target counts
            // once. With all five flags set the total is 6.
            int count = 0;
            if (updateHeadsetBluecore)
            {
                count++;
            }
            if (updateBaseStm)
            {
                count += 2; // includes external flash part of uprgrade
            }
            if (updateLanguagePack)
            {
                count += 1;
            }
            if (updateGraphics)
            {
                count += 1;
            }
            if (updateBaseBluecore)
            {
                count += 1;
            }

            return count;
        }

        /// <summary>
        /// Count how many remaining STM updates are there to be done (especially helpful to recognize last STM update)
        /// </summary>
        /// <returns></returns>
        private int GetNumberOfRemainingStmUpdates()
        {
            // A result of 0 tells EnterStmState to boot the device back to normal. During part 1
            // updateBaseStm is still set, so the result is at least 2 and the STM path continues.
            int returnValue = 0;

            if (updateBaseStm)
            {
                returnValue += 2;
            }
            if (updateLanguagePack)
            {
                returnValue += 1;
            }
            if (updateGraphics)
            {
                returnValue += 1;
            }
            return returnValue;
        }

        /// <summary>
        /// A one-shot poll every 5 s. Each branch either re-arms the timer, hands off to
        /// UpdateNextTarget or the open-retry timer, or gives up with a timeout and Cleanup.
        /// </summary>
        void DfuDeviceDetectionTimerTick(object state)
        {
            Trace.WriteLine("DfuDeviceDetectionTimerTick called");

            // A driver installation pauses the poll without counting a retry, so the installation
            // time does not use up the 10 polls.
            if (UsbUtilities.IsDriverInstallationInProgress())
            {
                if (ProgressChanged != null)
                {
                    ProgressChanged.Invoke(lastOverallProgress, FirmwareUpdateProgressStatus.LoadingDriver, false, "Loading firmware update driver");
                }

                dfuDeviceDetectionTimer.Change(5000, Timeout.Infinite);
                return;
            }

            if (ProgressChanged != null)
            {
                ProgressChanged.Invoke(lastOverallProgress, FirmwareUpdateProgressStatus.Detecting, false, "Detecting components in firmware update mode");
            }

            /* Headset Bluecore in DFU mode ?*/
            if (updateHeadsetBluecore && headsetIsInDfuMode && headsetDfuDeviceName == null)
            {
                // The headset is checked first, matching the order in PrepareNextTargetForUpdate.
                Trace.WriteLine(string.Format("Calling IsUsbDevicePresent for CPH_HEADSET_DFU_USB_PRODUCT_ID (PID 0x{0:X04})", CPH_HEADSET_DFU_USB_PRODUCT_ID));

                if (UsbUtilities.IsUsbDevicePresent(0x0B0E, CPH_HEADSET_DFU_USB_PRODUCT_ID))
                {
                    // The headset has appeared on its DFU PID, so the 120 s timeout armed by the
                    // permission step is stopped.
                    timerDevicePresentTimeout.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);

                    // Takes the first listed DFU device whose name starts with the checked prefix.
                    // If none matches, the tick counts as a failed poll.
                    string[] availDev = csrDfuApi.GetAvailableDevices();

                    for (int n = 0; n < availDev.Length; n++)
                    {
                        string s = availDev[n];
                        Trace.WriteLine("CSR DFU device name: " + s);

                        if (s.StartsWith("CSR"))
                        {
                            Trace.WriteLine("Headset Bluecore DFU device name: " + s);
                            headsetDfuDeviceName = s;
                            if (ProgressChanged != null)
                            {
                                ProgressChanged.Invoke(lastOverallProgress, FirmwareUpdateProgressStatus.Detecting, false, "Headset detected in firmware update mode");
                            }
                            UpdateNextTarget();
                            return;
                        }
                    }
                }

                // Ten failed polls at 5 s apart give up after about 50 s.
                if (++dfuDeviceDetectionRetryCount >= 10)
                {
                    if (ProgressChanged != null)
                    {
                        ProgressChanged.Invoke(0, FirmwareUpdateProgressStatus.Timeout, true, "Detection of headset in DFU mode timeout");
                    }

                    Cleanup();
                    return;
                }

                dfuDeviceDetectionTimer.Change(5000, Timeout.Infinite);
                return;
            }
            /* Base graphics in DFU mode ? */
            else if (updateBaseStm || updateLanguagePack || updateGraphics)
            {
                // While STM targets are pending but the STM has not been made visible, control
                // falls through to the base Bluecore check below.
                if (baseStmIsMadeVisibleOnUsb)
                {
                    Trace.WriteLine(string.Format("Calling IsUsbDevicePresent for CPH_ADVANCE_BASE_STM32_USB_PRODUCT_ID (PID 0x{0:X04})", CPH_ADVANCE_BASE_STM32_USB_PRODUCT_ID));

                    if (!UsbUtilities.IsUsbDevicePresent(0x0B0E, CPH_ADVANCE_BASE_STM32_USB_PRODUCT_ID))
                    {
                        if (++dfuDeviceDetectionRetryCount >= 10)
                        {
                            if (ProgressChanged != null)
                            {
                                ProgressChanged.Invoke(0, FirmwareUpdateProgressStatus.Timeout, true, "Detection of STM in DFU mode timeout");
                            }

                            Cleanup();
                            return;
                        }

                        dfuDeviceDetectionTimer.Change(5000, Timeout.Infinite);
                        return;
                    }
                    if (ProgressChanged != null)
                    {
                        ProgressChanged.Invoke(lastOverallProgress, FirmwareUpdateProgressStatus.Detecting, false, "Graphics processor detected in firmware update mode");
                    }
                    failedOpenDeviceAttempts = 0;
                    // The timer is not re-armed here: opening the device is left to
                    // OpenDeviceRetryTimerTick, which polls every 4 s.
                    openDeviceRetryTimer.Change(4000, Timeout.Infinite);

                    return;
                }
            }

            /* Base bluecore in DFU mode ? */
            if (updateBaseBluecore && baseBluecoreInDfuMode && baseBluecoreDfuDeviceName == null)
            {
                // Reached for the base Bluecore, and also when StartUpdate began polling directly
                // because the base was already in DFU mode.
                Trace.WriteLine(string.Format("Calling IsUsbDevicePresent for CPH_ADVANCE_BASE_BC_DFU_USB_PRODUCT_ID (PID 0x{0:X04})", CPH_ADVANCE_BASE_BC_DFU_USB_PRODUCT_ID));

                if (UsbUtilities.IsUsbDevicePresent(0x0B0E, CPH_ADVANCE_BASE_BC_DFU_USB_PRODUCT_ID))
                {
                    string[] availDev = csrDfuApi.GetAvailableDevices();

                    for (int n = 0; n < availDev.Length; n++)
                    {
                        string s = availDev[n];
                        Trace.WriteLine("CSR DFU device name: " + s);
                        
                        if (s.StartsWith("CSR"))
                        {
                            Trace.WriteLine("Base Bluecore DFU device name: " + s);
                            baseBluecoreDfuDeviceName = s;
                            if (ProgressChanged != null)
                            {
                                ProgressChanged.Invoke(lastOverallProgress, FirmwareUpdateProgressStatus.Detecting, false, "Base processor detected in firmware update mode");
                            }

                            // The action runs on this timer thread before the download starts. Any
                            // exception it throws is discarded.
                            if (dfuModeAction != null)
                            {
                                Trace.WriteLine("Invoking DFU mode action");
                                try
                                {
                                    dfuModeAction();
                                }
                                catch (Exception)
                                {
                                }
                            }

                            UpdateNextTarget();
                            return;
                        }
                    }
                }

                if (++dfuDeviceDetectionRetryCount >= 10)
                {
                    if (ProgressChanged != null)
                    {
                        ProgressChanged.Invoke(0, FirmwareUpdateProgressStatus.Timeout, true, "Detection of base Bluecore in DFU mode timeout");
                    }

                    Cleanup();
                    return;
                }

                dfuDeviceDetectionTimer.Change(5000, Timeout.Infinite);
            }
        }

        /// <summary>
        /// Keeps the STM open attempts apart from device detection. Up to 30 attempts, 4 s apart,
        /// count failures whether the device is missing or OpenDevice fails.
        /// </summary>
        void OpenDeviceRetryTimerTick(object state)
        {
            Trace.WriteLine("OpenDeviceRetryTimerTick called");

            // As in the detection poll, a driver installation only re-arms the timer without
            // counting an attempt.
            if (UsbUtilities.IsDriverInstallationInProgress())
            {
                if (ProgressChanged != null)
                {
                    ProgressChanged.Invoke(lastOverallProgress, FirmwareUpdateProgressStatus.LoadingDriver, false, "Loading device driver");
                }

                openDeviceRetryTimer.Change(4000, Timeout.Infinite);
                return;
            }
            // The presence and absence handlers are registered once, on the first attempt only.
            if (failedOpenDeviceAttempts == 0)
            {
                /* First open attempt */
                sysalorFwuApi.SetDevicePresentHandler(OnStmDevicePresent);
                sysalorFwuApi.SetDeviceAbsentHandler(OnStmDeviceAbsent);
            }

            bool isPresent = UsbUtilities.IsUsbDevicePresent(0x0B0E, CPH_ADVANCE_BASE_STM32_USB_PRODUCT_ID);
            if (!isPresent)
            {
                if (++failedOpenDeviceAttempts < 30)
                {
                    Trace.WriteLine(string.Format("Detecting device in update mode (iteration {0} of {1})", failedOpenDeviceAttempts, 30));

                    if (ProgressChanged != null)
                    {
                        ProgressChanged.Invoke(0, FirmwareUpdateProgressStatus.Detecting, false, "Opening device in firmware update mode");
                    }
                    openDeviceRetryTimer.Change(4000, Timeout.Infinite);
                }
                else
                {
                    if (ProgressChanged != null)
                    {
                        ProgressChanged.Invoke(0, FirmwareUpdateProgressStatus.Timeout, true, "Max. device open retries reached");
                    }
                    Cleanup();
                }
            }
            else
            {
                // A successful open is not the end: the update waits for OnStmDevicePresent,
                // guarded by the 120 s timeout.
                if (!sysalorFwuApi.OpenDevice(0x0B0E, CPH_ADVANCE_BASE_STM32_USB_PRODUCT_ID))
                {
                    if (++failedOpenDeviceAttempts < 30)
                    {
                        Trace.WriteLine(string.Format("OpenDevice failed in attempt {0} of {1}", failedOpenDeviceAttempts, 30));

                        if (ProgressChanged != null)
                        {
                            ProgressChanged.Invoke(lastOverallProgress, FirmwareUpdateProgressStatus.Detecting, false, "Opening device in firmware update mode");
                        }
                        openDeviceRetryTimer.Change(4000, Timeout.Infinite);
                    }
                    else
                    {
                        if (ProgressChanged != null)
                        {
                            ProgressChanged.Invoke(0, FirmwareUpdateProgressStatus.Timeout, true, "Max. device open retries reached");
                        }
                        Cleanup();
                    }
                }
                else
                {
                    if (ProgressChanged != null)
                    {
                        ProgressChanged.Invoke(lastOverallProgress, FirmwareUpdateProgressStatus.Detecting, false, "Device opened - waiting for device present callback");
                    }
                    Trace.WriteLine("OpenDevice() succeeded - now waiting for DevicePresent callback, timerDevicePresentTimeout is started.");
                    timerDevicePresentTimeout.Change(120 * 1000, Timeout.Infinite);
                }
            }
        }

        /// <summary>
        /// Fires only if a device that was expected to reappear does not do so within 120 s. Every
        /// such wait ends the update here.
        /// </summary>
        void TimerDevicePresentTimeoutTick(object state)
        {
            Trace.WriteLine("TimerDevicePresentTimeoutTick called");
            if (ProgressChanged != null)
            {
                ProgressChanged.Invoke(0, FirmwareUpdateProgressStatus.Timeout, true, "Device detection timeout");
            }
            Cleanup();
        }

        /// <summary>
        /// Only one transition can be pending. A new call overwrites nextMainState and restarts the
        /// timer, so an earlier pending state is dropped.
        /// </summary>
        private void EnterMainStateDelayed(MainState newState, int delayInMillisecs)
        {
            nextMainState = newState;

            stateTransitionTimer.Change(delayInMillisecs, Timeout.Infinite);
        }

        /// <summary>
        /// Runs on a timer thread, so EnterMainState work started by a delay runs off the caller's
        /// thread.
        /// </summary>
        void StateTransitionTimerTick(object state)
        {
            EnterMainState(nextMainState);
        }
        
        /// <summary>
        /// Sets mainState first and then acts on the new state. Several cases overwrite mainState
        /// again with a waiting state that has no case of its own, and timers or scanner events
        /// move on from there.
        /// </summary>
        private void EnterMainState(MainState newState)
        {
            Trace.WriteLine("Entering state: " + newState.ToString());

            mainState = newState;
            switch (newState)
            {
                case MainState.SYSTEM_UPDATE_STARTED:
                    {
                        if (ProgressChanged != null)
                        {
                            ProgressChanged.Invoke(0, FirmwareUpdateProgressStatus.Operational, false, "Update started");
                        }
                        break;
                    }
                // Re-enters itself every 3 s through the delayed timer while drivers install or
                // the headset device is missing.
                case MainState.HEADSET_DETECTED_IN_NORMAL_MODE:
                    {
                        if (UsbUtilities.IsDriverInstallationInProgress())
                        {
                            if (ProgressChanged != null)
                            {
                                ProgressChanged.Invoke(lastOverallProgress, FirmwareUpdateProgressStatus.LoadingDriver, false, "Loading firmware update driver");
                            }
                            EnterMainStateDelayed(MainState.HEADSET_DETECTED_IN_NORMAL_MODE, 3000);
                        }
                        else if (headsetBluecoreDevice == null)
                        {
                            if (ProgressChanged != null)
                            {
                                ProgressChanged.Invoke(lastOverallProgress, FirmwareUpdateProgressStatus.Detecting, false, "Detecting headset in update mode");
                            }
                            EnterMainStateDelayed(MainState.HEADSET_DETECTED_IN_NORMAL_MODE, 3000);
                        }
                        else
                        {
                            if (updateHeadsetBluecore)
                            {
                                Trace.WriteLine("Switching headset to DFU mode");
                                try
                                {
                                    headsetBluecoreDevice.EnterFwUpdateMode();
                                    // The plain assignment marks the wait without running
                                    // EnterMainState. The detection poll then finds the DFU
                                    // device.
                                    mainState = MainState.DETECTING_HEADSET_IN_DFU_MODE;
                                    headsetIsInDfuMode = true;
                                    dfuDeviceDetectionRetryCount = 0;
                                    dfuDeviceDetectionTimer.Change(5000, Timeout.Infinite);
                                }
                                catch (Exception)
                                {
                                    if (ProgressChanged != null)
                                    {
                                        ProgressChanged.Invoke(0, FirmwareUpdateProgressStatus.Error, true, "Unable to bring headset in update mode");
                                    }

                                    Cleanup();
                                }
                            }
                            else
                            {
                                // Reached after the headset download, when updateHeadsetBluecore
                                // is already false. The headset is told to detach, and the base's
                                // next arrival continues the sequence.
                                try
                                {
                                    Trace.WriteLine("Sending GNP_FWU_DETACH_BUS_REQUEST command to headset");

                                    headsetBluecoreDevice.SendGnpWritePacket(8,
                                        15,
                                        new byte[] { 
                                            0x16, /* Command ID */
                                            0x00, /* Reason */ 
                                            0x1E  /* Detach USB bit */ 
                                        });

                                    // The base's next arrival leads to BASE_BLUECORE_DETECTED,
                                    // which prepares the next target.
                                    mainState = MainState.DETECTING_BASE_BLUECORE_IN_SYSTEM_UPDATE_MODE;
                                }
                                catch (Exception)
                                {
                                    if (ProgressChanged != null)
                                    {
                                        ProgressChanged.Invoke(0, FirmwareUpdateProgressStatus.CommunicationError, true, "Unable to detach headset from USB");
                                    }

                                    Cleanup();
                                }
                            }
                        }
                        break;
                    }
                // Reached 3 s after the base reappears. It finishes the update if completion is
                // pending, and otherwise prepares the next target.
                case MainState.BASE_BLUECORE_DETECTED_IN_SYSTEM_UPDATE_MODE:
                    {
                        if (UsbUtilities.IsDriverInstallationInProgress())
                        {
                            if (ProgressChanged != null)
                            {
                                ProgressChanged.Invoke(lastOverallProgress, FirmwareUpdateProgressStatus.LoadingDriver, false, "Loading firmware update driver");
                            }
                            EnterMainStateDelayed(MainState.BASE_BLUECORE_DETECTED_IN_SYSTEM_UPDATE_MODE, 3000);
                        }
                        else if (baseBluecoreDevice == null)
                        {
                            if (ProgressChanged != null)
                            {
                                ProgressChanged.Invoke(lastOverallProgress, FirmwareUpdateProgressStatus.Detecting, false, "Detecting base in update mode");
                            }
                            EnterMainStateDelayed(MainState.BASE_BLUECORE_DETECTED_IN_SYSTEM_UPDATE_MODE, 3000);
                        }
                        else
                        {
                            if (sendFirmwareUpdateCompletedCmd)
                            {
                                /* If (one of the selected) updates failed we'll still try to bring device back to normal.
                                 * This way maybe one of the other selected updates might still be downloaded */
                                BringSystemBackToNormalMode();
                            }
                            else
                            {
                                PrepareNextTargetForUpdate();
                            }
                        }
                        break;
                    }
                // Entered 1 s after the STM reports present, and it starts the next STM-side
                // target.
                case MainState.BASE_ARM_READY_FOR_UPDATE:
                    {
                        if (ProgressChanged != null)
                        {
                            ProgressChanged.Invoke(lastOverallProgress, FirmwareUpdateProgressStatus.ReadyForUpdate, false, "Graphics processor ready for update");
                        }
                        UpdateNextTarget();
                        break;
                    }
                case MainState.SYSTEM_UPDATE_COMPLETED:
                    {
                        // Set before the device check, so that if the base is absent, its later
                        // arrival is routed to BringSystemBackToNormalMode.
                        sendFirmwareUpdateCompletedCmd = true;
                        if (baseBluecoreDevice == null)
                        {
                            // Waiting here lets OnFenlarioUsbHidDeviceAdded accept the base and
                            // schedule BASE_BLUECORE_DETECTED.
                            mainState = MainState.DETECTING_BASE_BLUECORE_IN_SYSTEM_UPDATE_MODE;

                            if (ProgressChanged != null)
                            {
                                ProgressChanged.Invoke(100, FirmwareUpdateProgressStatus.RestoringNormal, false, "Detecting device in normal mode");
                            }
                        }
                        else
                        {
                            BringSystemBackToNormalMode();
                        }

                        break;
                    }
                // Reports a failure and cleans up. The main flow in this class does not enter this
                // state itself.
                case MainState.ERROR:
                    {
                        if (ProgressChanged != null)
                        {
                            ProgressChanged.Invoke(0, FirmwareUpdateProgressStatus.Failed, true, "Firmware update failed");
                        }

                        Cleanup();
                        break;
                    }
                default:
                    break;
            }
        }

        /// <summary>
        /// Holds EnterStmState so that it can be started with BeginInvoke.
        /// </summary>
        private StmStateTransitionDelegate stmStateTransitionHandler;

        /// <summary>
        /// Runs EnterStmState asynchronously, so the calling library progress or absence callback
        /// does not wait for state work such as Thread.Sleep or BootNormal.
        /// </summary>
        private void EnterStmStateAsync(StmFwuState newState)
        {
            stmStateTransitionHandler.BeginInvoke(newState, null, null);
        }
        
        private void EnterStmState(StmFwuState newStmState)
        {
            Trace.WriteLine("Entering STM update state: " + newStmState.ToString());

            // The check comes before the assignment, so a late COMPLETED or REBOOTED cannot
            // overwrite FAILED.
            if (currentStmFwuState == StmFwuState.FAILED)
                return; //Failed state is terminal and cannot be exited

            currentStmFwuState = newStmState;
            switch (newStmState)
            {
                case StmFwuState.COMPLETED:
                    /* If there are remaining updates to be executed then just continue */
                    if (GetNumberOfRemainingStmUpdates() == 0)
                    {
                        Trace.WriteLine("Calling BootNormal");

                        sysalorFwuApi.SetDeviceAbsentHandler(null); // Disable callback ..
                        Thread.Sleep(1000); // If USB device is disconnected too quickly then SiLabs DLL will fail

                        sysalorFwuApi.BootNormal();

                        // The 120 s timeout now guards the base's reappearance, which leads to
                        // BASE_BLUECORE_DETECTED and the next target.
                        timerDevicePresentTimeout.Change(120 * 1000, Timeout.Infinite);
                        EnterMainState(MainState.DETECTING_BASE_BLUECORE_IN_SYSTEM_UPDATE_MODE);
                    }
                    else
                    {
                        UpdateNextTarget();
                    }
                    break;
                case StmFwuState.REBOOTED:
                    currentStmFwuState = StmFwuState.DONE; // Need to set since we call cleanup now and it will call CloseDevice which will trigger callback

                    sysalorFwuApi.SetDeviceAbsentHandler(null);
                    sysalorFwuApi.SetProgressHandler(null);

                    sysalorFwuApi.CloseDevice();
                    sysalorFwuApi.Cleanup();
                    break;
                // Releases the library before the full Cleanup. The null check covers a failure
                // that arrives after Cleanup has already dropped the library.
                case StmFwuState.FAILED:
                    if (sysalorFwuApi != null)
                    {
                        sysalorFwuApi.SetDeviceAbsentHandler(null);
                        sysalorFwuApi.SetProgressHandler(null);

                        sysalorFwuApi.CloseDevice();
                        sysalorFwuApi.Cleanup();
                    }
                    Cleanup();
                    break;
            }
        }

        /// <summary>
        /// The headsetPresent argument is only logged. Opening the device is complete once this
        /// callback arrives.
        /// </summary>
        void OnStmDevicePresent(bool headsetPresent)
        {
            /* Device present timer is closed when we receive "DevicePresent" callback */
            timerDevicePresentTimeout.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);

            baseStmIsOpened = true;
            // Unregistered here so the presence callback leads to at most one
            // BASE_ARM_READY_FOR_UPDATE per open.
            sysalorFwuApi.SetDevicePresentHandler(null);

            Trace.WriteLine("OnStmDevicePresent, headsetPresent = " + headsetPresent.ToString());

            EnterMainStateDelayed(MainState.BASE_ARM_READY_FOR_UPDATE, 1000);
        }

        /// <summary>
        /// Treated as a failure only during a transfer, or after COMPLETED while more STM targets
        /// remain. Absence after the last target is expected, because the device reboots.
        /// </summary>
        void OnStmDeviceAbsent()
        {
            Trace.WriteLine(string.Format("OnStmDeviceAbsent callback from SysalorHidFwu DLL. currentState: {0}", currentStmFwuState));
            if (currentStmFwuState == StmFwuState.STARTED ||
                currentStmFwuState == StmFwuState.CHECKING ||
                currentStmFwuState == StmFwuState.ERASING ||
                currentStmFwuState == StmFwuState.WRITING ||
                currentStmFwuState == StmFwuState.VERIFYING ||
                (currentStmFwuState == StmFwuState.COMPLETED && GetNumberOfRemainingStmUpdates() > 0))
            {
                if (ProgressChanged != null)
                {
                    ProgressChanged.Invoke(0, FirmwareUpdateProgressStatus.DeviceRemoved, true, "Device removed");
                }

                EnterStmStateAsync(StmFwuState.FAILED);
            }
        }

        /// <summary>
        /// Only traces the start. Progress and completion are handled by the other two callbacks.
        /// </summary>
        void OnCsrDfuStarted(DfuState state, DfuResultCode result, DfuOperation operation)
        {
            Trace.WriteLine(string.Format("OnCsrDfuStarted: state: {0}, result: {1}, operation: {2}", state, result, operation));
        }

        /// <summary>
        /// Turns DfuApi progress into overall progress, but only during the download phase.
        /// Integrity checks are reported as verifying.
        /// </summary>
        void OnCsrDfuProgress(DfuState state, DfuResultCode result, DfuOperation operation, int bytesDone, int bytesTotal, int percent)
        {
            Trace.WriteLine(string.Format("OnCsrDfuProgress: state: {0}, result: {1}, operation: {2}, percent: {3}", state, result, operation, percent));

            // Within one operation, a change of less than 3 points is skipped unless it reaches
            // 100. For example, 40 to 42 is dropped and 40 to 43 is reported.
            if (operation == lastOperation) //Reduce number of progress messages!
            {
                if (percent != 100 && Math.Abs(percent - lastCsrProgressPercent) < 3)
                {
                    return;
                }
            }

            if (ProgressChanged != null)
            {
                if (operation == DfuOperation.CheckIntegrity)
                {
                    ProgressChanged.Invoke(lastOverallProgress, FirmwareUpdateProgressStatus.VerifyingDownload, false, "Verifying " + currentTargetName);
                }
                else if (operation == DfuOperation.Downloading)
                {
                    if (currentCsrDfuState == CsrDfuState.StartDownload && bytesTotal != 0)
                    {
                        // Example: overallProgress 40, percent 50 and 5 downloads give 40 + 10 =
                        // 50. Math.Max keeps this from going below the last reported value.
                        int totalProgress = Math.Max(lastOverallProgress, overallProgress + percent / totalDownloads);
                        lastOverallProgress = totalProgress;
                        ProgressChanged.Invoke(totalProgress, FirmwareUpdateProgressStatus.Operational, false, "Updating " + currentTargetName);
                    }
                }
            }

            // Updated only when a report was not throttled, so the 3-point step is measured from
            // the last value reported.
            lastOperation = operation;
            lastCsrProgressPercent = percent;
        }

        /// <summary>
        /// Chains the three DfuApi phases. Each completion advances currentCsrDfuState and starts
        /// the next call, and any non-success result ends the update.
        /// </summary>
        void OnCsrDfuCompleted(DfuState state, DfuResultCode result, DfuOperation operation)
        {
            Trace.WriteLine(string.Format("OnCsrDfuCompleted: state: {0}, result: {1}, operation: {2}", state, result, operation));

            if (result != DfuResultCode.Success)
            {
                LibraryErrorCode = (int)result;

                if (ProgressChanged != null)
                {
                    ProgressChanged.Invoke(0, FirmwareUpdateProgressStatus.Failed, true, "Update failed");
                }
                Cleanup();
                return;
            }

            switch (currentCsrDfuState)
            {
                case CsrDfuState.StartReconfigure:
                    {
                        // Advanced before StartDownload, so the next completion is handled as a
                        // finished download.
                        currentCsrDfuState = CsrDfuState.StartDownload;
                        string file;

                        switch (mainState)
                        {
                            case MainState.UPDATING_HEADSET:
                                {
                                    // Looks the headset file up again with the current
                                    // LanguageCode, matching the check done in Initialize.
                                    file = buildVector.FirmwareFiles.FirstOrDefault(x => x.ContentId == FirmwareBuildVector.ContentID.Firmware
                                                                              && x.TargetId == FirmwareBuildVector.TargetID.Headset
                                                                              && x.SubtargetId == FirmwareBuildVector.SubtargetID.Bluecore
                                                                              && x.LanguageId.GetValueOrDefault() == LanguageCode)
                                                .Filename;
                                    if (!csrDfuApi.StartDownload(file))
                                    {
                                        Trace.WriteLine("StartDownload() failed for base headset");

                                        if (ProgressChanged != null)
                                        {
                                            ProgressChanged.Invoke(0, FirmwareUpdateProgressStatus.ProgrammingError, true, "Start of update failed for headset");
                                        }
                                        Cleanup();
                                        return;
                                    }
                                    break;
                                }
                            case MainState.UPDATING_BASE_BLUECORE:
                                {
                                    if (skipBaseBluecoreDownloadPhase)
                                    {
                                        // The download phase is skipped by moving straight to
                                        // manifest, after which the base is awaited in normal
                                        // mode.
                                        currentCsrDfuState = CsrDfuState.StartManifest;

                                        if (!csrDfuApi.StartManifest())
                                        {
                                            if (ProgressChanged != null)
                                            {
                                                ProgressChanged.Invoke(0, FirmwareUpdateProgressStatus.Failed, true, "StartManifest() failed");
                                            }
                                            Cleanup();
                                            return;
                                        }

                                        if (ProgressChanged != null)
                                        {
                                            ProgressChanged.Invoke(100, FirmwareUpdateProgressStatus.RestoringNormal, false, "Returning device to normal mode");
                                        }

                                        timerDevicePresentTimeout.Change(120 * 1000, Timeout.Infinite);
                                        EnterMainState(MainState.DETECTING_BASE_BLUECORE_IN_SYSTEM_UPDATE_MODE);
                                        return;
                                    }

                                    file = buildVector.FirmwareFiles.FirstOrDefault(x => x.ContentId == FirmwareBuildVector.ContentID.Firmware
                                                                                && x.TargetId == FirmwareBuildVector.TargetID.Base
                                                                                && x.SubtargetId == FirmwareBuildVector.SubtargetID.Bluecore)
                                                    .Filename;

                                    if (!csrDfuApi.StartDownload(file))
                                    {
                                        Trace.WriteLine("StartDownload() failed for base Bluecore");

                                        if (ProgressChanged != null)
                                        {
                                            ProgressChanged.Invoke(0, FirmwareUpdateProgressStatus.ProgrammingError, true, "Start of update failed for base");
                                        }
                                        Cleanup();
                                        return;
                                    }
                                    break;
                                }
                        }
                        break;
                    }
                case CsrDfuState.StartDownload:
                    {
                        // Advanced before StartManifest, so the final completion only returns the
                        // state to Idle.
                        currentCsrDfuState = CsrDfuState.StartManifest;
                        switch (mainState)
                        {
                            case MainState.UPDATING_HEADSET:
                                {
                                    if (!csrDfuApi.StartManifest())
                                    {
                                        Trace.WriteLine("StartManifest() failed for headset");

                                        if (ProgressChanged != null)
                                        {
                                            ProgressChanged.Invoke(0, FirmwareUpdateProgressStatus.CommunicationError, true, "StartManifest() failed for headset");
                                        }
                                        Cleanup();
                                        return;
                                    }
                                    timerDevicePresentTimeout.Change(120 * 1000, Timeout.Infinite);
                                    // After manifest, the headset reappears in normal mode. With
                                    // updateHeadsetBluecore already false, HEADSET_DETECTED then
                                    // sends it the detach packet.
                                    EnterMainState(MainState.DETECTING_HEADSET_IN_NORMAL_MODE);
                                    break;
                                }
                            case MainState.UPDATING_BASE_BLUECORE:
                                {
                                    if (!csrDfuApi.StartManifest())
                                    {
                                        Trace.WriteLine("StartManifest() failed for base Bluecore");

                                        if (ProgressChanged != null)
                                        {
                                            ProgressChanged.Invoke(0, FirmwareUpdateProgressStatus.CommunicationError, true, "StartManifest() failed for base");
                                        }
                                        Cleanup();
                                        return;
                                    }

                                    if (ProgressChanged != null)
                                    {
                                        ProgressChanged.Invoke(100, FirmwareUpdateProgressStatus.RestoringNormal, false, "Returning device to normal mode");
                                    }
                                    timerDevicePresentTimeout.Change(120 * 1000, Timeout.Infinite);
                                    // The base's normal-mode arrival then runs
                                    // BASE_BLUECORE_DETECTED, which either prepares more targets
                                    // or completes.
                                    EnterMainState(MainState.DETECTING_BASE_BLUECORE_IN_SYSTEM_UPDATE_MODE);
                                    break;
                                }
                        }
                        break;
                    }
                case CsrDfuState.StartManifest:
                    {
                        // Nothing else happens here. The next step comes from the scanner event
                        // for the re-enumerated device.
                        currentCsrDfuState = CsrDfuState.Idle;
                        break;
                    }
            }
        }

        /// <summary>
        /// Maps library statuses to StmFwuState and overall progress. A percent of 100 while
        /// checking or verifying ends the current STM target.
        /// </summary>
        private void OnStmFwuProgress(Status status, int percent)
        {
            Trace.WriteLine(string.Format("OnStmFwuProgress: status: {0}, percent: {1}", status.ToString(), percent));

            switch (status)
            {
                case Status.STATUS_CHECKING:
                    {
                        if (currentStmFwuState != StmFwuState.CHECKING)
                        {
                            Trace.WriteLine("Checking " + currentTargetName);
                            currentStmFwuState = StmFwuState.CHECKING;
                        }

                        if (ProgressChanged != null)
                        {
                            // Uses the same scaling as the DfuApi progress. With 4 downloads, a
                            // reported 60 adds 15 points to the target's baseline.
                            int totalProgress = Math.Max(lastOverallProgress, overallProgress + percent / totalDownloads);
                            lastOverallProgress = totalProgress;
                            ProgressChanged.Invoke(totalProgress, FirmwareUpdateProgressStatus.Operational, false, "Checking " + currentTargetName);
                        }
                        if (percent == 100)
                        {
                            EnterStmStateAsync(StmFwuState.COMPLETED);
                        }
                        break;
                    }
                // Erasing changes the state but sends no progress report.
                case Status.STATUS_ERASING:
                    {
                        if (currentStmFwuState != StmFwuState.ERASING)
                        {
                            Trace.WriteLine("Erasing " + currentTargetName);
                            currentStmFwuState = StmFwuState.ERASING;
                        }
                        break;
                    }
                case Status.STATUS_UPDATING:
                    {
                        if (currentStmFwuState != StmFwuState.WRITING)
                        {
                            Trace.WriteLine("Writing " + currentTargetName);
                            currentStmFwuState = StmFwuState.WRITING;
                        }

                        if (ProgressChanged != null)
                        {
                            int totalProgress = Math.Max(lastOverallProgress, overallProgress + percent / totalDownloads);
                            lastOverallProgress = totalProgress;
                            ProgressChanged.Invoke(totalProgress, FirmwareUpdateProgressStatus.Operational, false, "Writing " + currentTargetName);
                        }
                        break;
                    }
                case Status.STATUS_VERIFYING:
                    {
                        if (currentStmFwuState != StmFwuState.VERIFYING)
                        {
                            Trace.WriteLine("Verifying " + currentTargetName);
                            currentStmFwuState = StmFwuState.VERIFYING;
                        }

                        if (ProgressChanged != null)
                        {
                            int totalProgress = Math.Max(lastOverallProgress, overallProgress + percent / totalDownloads);
                            lastOverallProgress = totalProgress;
                            ProgressChanged.Invoke(totalProgress, FirmwareUpdateProgressStatus.Operational, false, "Verifying " + currentTargetName);
                        }
                        if (percent == 100)
                        {
                            EnterStmStateAsync(StmFwuState.COMPLETED);
                        }
                        break;
                    }
                case Status.STATUS_MCU_REBOOTED:
                    {
                        // Handled through EnterStmStateAsync like the other transitions, so the
                        // library callback returns first.
                        EnterStmStateAsync(StmFwuState.REBOOTED);
                        break;
                    }
                // Both error groups store the status, report it, and move the STM path to its
                // terminal FAILED state.
                case Status.STATUS_UPGRADE_IMAGE_CHECK_ERROR:
                case Status.STATUS_FLASH_ERASE_ERROR:
                case Status.STATUS_FLASH_WRITE_ERROR:
                case Status.STATUS_FLASH_VERIFY_ERROR:
                case Status.STATUS_FLASH_READ_ERROR:
                    {
                        LibraryErrorCode = (int)status;

                        if (ProgressChanged != null)
                        {
                            ProgressChanged.Invoke(0, FirmwareUpdateProgressStatus.Failed, true, status.ToString());
                        }
                        EnterStmStateAsync(StmFwuState.FAILED);
                        break;
                    }
                case Status.STATUS_OUT_OF_MEMORY:
                case Status.STATUS_HIDDAT_MISMATCH:
                    {
                        LibraryErrorCode = (int)status;

                        if (ProgressChanged != null)
                        {
                            ProgressChanged.Invoke(0, FirmwareUpdateProgressStatus.Failed, true, status.ToString());
                        }
                        EnterStmStateAsync(StmFwuState.FAILED);
                        break;
                    }
                // Informational statuses are ignored. Any status not listed below is treated as a
                // failure.
                case Status.STATUS_NULL:
                case Status.STATUS_INIT:
                case Status.STATUS_IDLE:
                case Status.STATUS_MSGLOST:
                case Status.STATUS_FW_UPDATE_LIMITED_TO_YYYYMMDD:
                case Status.STATUS_FW_UPDATE_LIMITED_TO_YYMMDD:
                    break;
                default:
                    {
                        LibraryErrorCode = (int)status;

                        if (ProgressChanged != null)
                        {
                            ProgressChanged.Invoke(0, FirmwareUpdateProgressStatus.Failed, true, status.ToString());
                        }

                        EnterStmStateAsync(StmFwuState.FAILED);
                        break;
                    }
            }
        }
        
        /// <summary>
        /// Runs only while sendFirmwareUpdateCompletedCmd is set. The flag is cleared after a
        /// successful send, so a second call does nothing.
        /// </summary>
        private void BringSystemBackToNormalMode()
        {
            if (sendFirmwareUpdateCompletedCmd)
            {
                try
                {
                    Trace.WriteLine("Sending GNP_FWU_SYS_COMPL command");
                    // Sends the completion packet to the base at GNP address 1.
                    baseBluecoreDevice.SendGnpWritePacket(1,
                                            15,
                                            new byte[] { 0x11 });

                    sendFirmwareUpdateCompletedCmd = false;

                    // Cleaned up before telling: the caller may then start another update.
                    Cleanup();

                    if (ProgressChanged != null)
                    {
                        ProgressChanged.Invoke(100, FirmwareUpdateProgressStatus.Completed, true, "Update completed");
                    }
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("SendCommand(\"SYSTEM_FIRMWARE_UPDATE_COMPLETED\") exception:" + ex.Message);

                    if (ProgressChanged != null)
                    {
                        ProgressChanged.Invoke(0, FirmwareUpdateProgressStatus.CommunicationError, true, "System update complete command failed");
                    }

                    Cleanup();
                }
            }
        }

        /// <summary>
        /// Runs on the scanner's thread under deviceAttachedLock. It records the headset or base
        /// and schedules the state transition that mainState expects.
        /// </summary>
        void OnFenlarioUsbHidDeviceAdded(UsbHidDeviceInfo deviceInfo)
        {
            Trace.WriteLine(string.Format("{0} OnFenlarioUsbHidDeviceAdded: {1}, PID: 0x{2:X04}", DateTime.Now.ToString("HH:mm:ss.fff"), deviceInfo.Name, deviceInfo.ProductId));

            lock (deviceAttachedLock)
            {
                // A headset with its normal PID is accepted only while one of the two headset
                // detecting states is waiting for it.
                if (deviceInfo.ProductId == CPH_HEADSET_USB_PRODUCT_ID
                  && (mainState == MainState.DETECTING_HEADSET_IN_NORMAL_MODE || mainState == MainState.DETECTING_HEADSET_IN_NORMAL_OR_DFU_MODE))
                {
                    try
                    {
                        IUsbHidDevice usbHidDevice = new UsbHidDevice.UsbHidDevice(deviceInfo);
                        headsetBluecoreDevice = new InternalDevice(usbHidDevice);
                        ((InternalDevice)headsetBluecoreDevice).PrimaryGnpAddress = 8;
                        // Recorded so that a removal event can clear this headset.
                        headsetBluecoreDeviceInstanceId = deviceInfo.DeviceInstanceId;
                    }
                    catch (Exception ex)
                    {
                        Trace.WriteLine("Failed to create headsetBluecoreDevice. Exception: " + ex.Message);
                        return;
                    }

                    // Both waits end once the headset is found in normal mode. The 1 s delay gives
                    // the new device time to settle before HEADSET_DETECTED uses it.
                    dfuDeviceDetectionTimer.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
                    timerDevicePresentTimeout.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
                    EnterMainStateDelayed(MainState.HEADSET_DETECTED_IN_NORMAL_MODE, 1000);
                    return;
                }

                if (deviceInfo.ProductId == CPH_ADVANCE_BASE_BC_UC_PRODUCT_ID
                  || deviceInfo.ProductId == CPH_ADVANCE_BASE_BC_MS_PRODUCT_ID)
                {
                    try
                    {
                        IUsbHidDevice usbHidDevice = new UsbHidDevice.UsbHidDevice(deviceInfo);
                        baseBluecoreDevice = new InternalDevice(usbHidDevice);

                        int vendorId, productId;
                        // The device is kept only when the returned pair matches the values
                        // checked below. Otherwise it is disposed and dropped, and the transition
                        // logic below then waits for a valid base.
                        baseBluecoreDevice.GetDeviceType(out vendorId, out productId, 1);
                        if (vendorId == 0x00 && productId == 0x44)
                        {
                            baseBluecoreDeviceInstanceId = deviceInfo.DeviceInstanceId;
                        }
                        else
                        {
                            ((InternalDevice)baseBluecoreDevice).Dispose();
                            baseBluecoreDevice = null;
                        }
                    }
                    catch (Exception ex)
                    {
                        Trace.WriteLine("Failed to create baseBluecoreDevice. Exception: " + ex.Message);
                        return;
                    }

                    // Any arrival with a base PID stops the 120 s timeout.
                    timerDevicePresentTimeout.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);

                    if (mainState == MainState.DETECTING_BASE_BLUECORE_IN_SYSTEM_UPDATE_MODE)
                    {
                        // The 3 s delay lets the base settle before BASE_BLUECORE_DETECTED sends
                        // it packets.
                        EnterMainStateDelayed(MainState.BASE_BLUECORE_DETECTED_IN_SYSTEM_UPDATE_MODE, 3000);
                    }
                    else if (mainState == MainState.DETECTING_HEADSET_IN_NORMAL_OR_DFU_MODE)
                    {
                        // A base that comes back while the headset is awaited gets one more
                        // headset permission request, because the counter allows a single retry.
                        if (++headsetFwUpdatePermissionRetryCounter < 2)
                        {
                            Trace.WriteLine("OnFenlarioUsbHidDeviceAdded: Retry headset update permission");
                            headsetIsMadeVisibleOnUsb = false;
                            PrepareNextTargetForUpdate();
                        }
                        else
                        {
                            Trace.WriteLine("OnFenlarioUsbHidDeviceAdded: Max headset update permission retries reached");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Drops only the tracked headset or base, matched by instance ID. A device with any other
        /// ID is ignored.
        /// </summary>
        void OnFenlarioUsbHidDeviceRemoved(UsbHidDeviceInfo deviceInfo)
        {
            lock (deviceAttachedLock)
            { 
                Trace.WriteLine(string.Format("{0} OnFenlarioUsbHidDeviceRemoved: {1}, PID: 0x{2:X04}", DateTime.Now.ToString("HH:mm:ss.fff"), deviceInfo.Name, deviceInfo.ProductId));

                if (deviceInfo.DeviceInstanceId == headsetBluecoreDeviceInstanceId)
                {
                    headsetBluecoreDevice = null;
                    headsetBluecoreDeviceInstanceId = null;

                    // If the headset leaves during the 3 s re-checks of
                    // HEADSET_DETECTED_IN_NORMAL_MODE, the pending self-transition is cancelled
                    // and waiting for either mode starts again.
                    if (mainState == MainState.HEADSET_DETECTED_IN_NORMAL_MODE)
                    {
                        stateTransitionTimer.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
                        EnterMainState(MainState.DETECTING_HEADSET_IN_NORMAL_OR_DFU_MODE);
                    }
                }
                else if (deviceInfo.DeviceInstanceId == baseBluecoreDeviceInstanceId)
                {
                    baseBluecoreDevice = null;
                    baseBluecoreDeviceInstanceId = null;
                }
            }
        }

        /// <summary>
        /// Can be called repeatedly, because each resource is set to null after release. It leaves
        /// mainState unchanged, so a cleaned-up instance still cannot start again.
        /// </summary>
        private void Cleanup()
        {
            Trace.WriteLine("Cleanup() called");
            if (deviceScanner != null)
            {
                deviceScanner.FenlarioUsbHidDeviceAdded -= OnFenlarioUsbHidDeviceAdded;
                deviceScanner.FenlarioUsbHidDeviceRemoved -= OnFenlarioUsbHidDeviceRemoved;
                ((IDisposable)deviceScanner).Dispose();
                deviceScanner = null;
            }
            if (stateTransitionTimer != null)
            {
                stateTransitionTimer.Dispose();
                stateTransitionTimer = null;
            }
            if (dfuDeviceDetectionTimer != null)
            {
                dfuDeviceDetectionTimer.Dispose();
                dfuDeviceDetectionTimer = null;
            }
            if (openDeviceRetryTimer != null)
            {
                openDeviceRetryTimer.Dispose();
                openDeviceRetryTimer = null;
            }
            if (timerDevicePresentTimeout != null)
            {
                timerDevicePresentTimeout.Dispose();
                timerDevicePresentTimeout = null;
            }
            if (headsetBluecoreDevice != null)
            {
                ((InternalDevice)headsetBluecoreDevice).Dispose();
                headsetBluecoreDevice = null;
            }

            if (baseBluecoreDevice != null)
            {
                ((InternalDevice)baseBluecoreDevice).Dispose();
                baseBluecoreDevice = null;
            }
            firmwareFile = null;
            // DfuApi has no release call here; only the reference is dropped.
            csrDfuApi = null;

            if (sysalorFwuApi != null)
            {
                sysalorFwuApi.SetDeviceAbsentHandler(null);
                sysalorFwuApi.SetProgressHandler(null);

                sysalorFwuApi.CloseDevice();
                sysalorFwuApi.Cleanup();
                sysalorFwuApi = null;
            }

            // A failure to delete the extracted files is ignored so that the rest of Cleanup is
            // not interrupted.
            if (unzipTempFolder != null)
            {
                if (Directory.Exists(unzipTempFolder))
                {
                    try
                    {
                        FileUtilities.DeleteFolder(unzipTempFolder);
                    }
                    catch 
                    {
                    }
                }
                unzipTempFolder = null;
            }
        }

        /// <summary>
        /// Has the same effect as any failure path's Cleanup, including deleting the temp folder.
        /// </summary>
        public void Dispose()
        {
            Cleanup();
        }

        /// <summary>
        /// The DETECTING and UPDATING states have no case in EnterMainState. They only tell the
        /// scanner handlers and UpdateNextTarget what is awaited or running.
        /// </summary>
        private enum MainState
        {
            IDLE,
            SYSTEM_UPDATE_STARTED,
            DETECTING_HEADSET_IN_NORMAL_OR_DFU_MODE,
            DETECTING_HEADSET_IN_NORMAL_MODE,
            HEADSET_DETECTED_IN_NORMAL_MODE,
            DETECTING_HEADSET_IN_DFU_MODE,
            UPDATING_HEADSET,
            DETECTING_BASE_BLUECORE_IN_SYSTEM_UPDATE_MODE,
            BASE_BLUECORE_DETECTED_IN_SYSTEM_UPDATE_MODE,
            DETECTING_BASE_BLUECORE_IN_DFU_MODE,
            BASE_ARM_READY_FOR_UPDATE,
            UPDATING_BASE_GRAPHICS,
            UPDATING_BASE_LANGPACK,
            UPDATING_BASE_ARM_EXTERNAL_FLASH,
            UPDATING_BASE_ARM_INTERNAL_FLASH,
            UPDATING_BASE_BLUECORE,
            SYSTEM_UPDATE_COMPLETED,
            ERROR
        }

        /// <summary>
        /// Tracks the SysalorHidFwUpdateApi transfer. OnStmDeviceAbsent uses it to tell an expected
        /// disconnect from a failed one.
        /// </summary>
        private enum StmFwuState
        {
            READY, STARTED, CHECKING, ERASING, WRITING, VERIFYING, COMPLETED, REBOOTED, FAILED, DONE
        }

        /// <summary>
        /// Ordered as DfuApi runs them: reconfigure, then download, then manifest, and back to
        /// Idle.
        /// </summary>
        private enum CsrDfuState
        {
            Idle, StartReconfigure, StartDownload, StartManifest
        }

        /// <summary>
        /// Matches EnterStmState so that it can be started asynchronously.
        /// </summary>
        private delegate void StmStateTransitionDelegate(StmFwuState newState);
    }
}
