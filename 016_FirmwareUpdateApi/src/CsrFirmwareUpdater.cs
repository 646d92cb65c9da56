/*
 * Drives a firmware update of one device through the DfuApi engine as a forward-only state
 * machine. Initialize reads the device's version and language, picks a DFU file (from a zip build
 * vector when given) and checks its vendor ID, product ID and comment version, which sets the
 * precondition status. StartUpdate rechecks preconditions, then either reconfigures a device
 * already in update mode at once or asks the device to switch modes and polls for it with a
 * one-shot timer. Engine completion callbacks advance the state from reconfigure to download to
 * manifest, launching each next engine step, and all reports go out through ProgressChanged.
 * Cleanup drops the engine, timer and temp folder, and currentState never returns to Ready, so a
 * second StartUpdate is refused.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using FwBuildVectorReader;
using DfuEngineWrapper;
using System.IO;

namespace FirmwareUpdateApi
{
	/// <summary>
	/// Provides firmware update for devices using the CSR DFU engine.
	/// </summary>
	public class CsrFirmwareUpdater : IFirmwareUpdater, IDisposable
	{
		/// <summary>
		/// Compared with the device's update-mode product ID in Initialize; for that ID the
		/// language code is read only from firmware 1.41.0 on.
		/// </summary>
		const int FENLARIO_MOTION_DFU_PID = 0x94A;
		/// <summary>
		/// Vendor ID that DFU file validation and every USB presence check require.
		/// </summary>
		const int FENLARIO_USB_VENDOR_ID = 0xB0E;

		/// <summary>
		/// Moves only forward: Ready until StartUpdate, Started once preconditions pass, then one
		/// value per engine step launched, and Done after the manifest step completes.
		/// </summary>
		enum CsrDfuState
		{
			Ready,
			Started,
			StartReconfigure,
			StartDownload,
			StartManifest,
			Done	
		}

		/// <summary>
		/// Null with the recovery constructor and after Cleanup; with null, StartUpdate can go on
		/// only when exactly one device is already in update mode.
		/// </summary>
		IDevice device;
		/// <summary>
		/// Starts as the caller's path, a DFU file or a zip; Initialize and StartUpdate replace it
		/// with the chosen extracted DFU file, which StartDownload receives.
		/// </summary>
		string firmwareFile;
		/// <summary>
		/// Unique extraction folder, set only for zip input and deleted by Cleanup.
		/// </summary>
		string unzipTempFolder;
		FirmwareBuildVector buildVector;
		DfuApi csrDfuApi;
		/// <summary>
		/// When set, IsFirmwareUpToDate always returns false, so the update runs, and the tick
		/// invokes it once the device shows up in update mode.
		/// </summary>
		Action dfuModeAction;
		PreconditionStatusCode preconditionStatus;
		/// <summary>
		/// Set by StartUpdate so the reconfigure completion goes straight to the manifest step.
		/// </summary>
		bool skipDownloadPhase;
		/// <summary>
		/// True when the build vector has language-specific files and no manifested patch was
		/// chosen; StartUpdate then picks the file again for the LanguageCode set at that time.
		/// </summary>
		bool checkLanguageIsPresentInBuildVector;
		int fwUpdateModePid;
		/// <summary>
		/// Language read from the device; 0 when not read, and IsFirmwareUpToDate ignores it then.
		/// </summary>
		int currentLanguageCode;
		int languageCode;
		/// <summary>
		/// Counts timer ticks that found no device in update mode; reset by StartUpdate.
		/// </summary>
		int dfuModeDetectionRetryCount;
		/// <summary>
		/// With lastOperation, throttles OnProgress so small steps of one operation raise no event.
		/// </summary>
		int lastProgressPercent;
		int lastCsrErrorCode;
		DfuOperation lastOperation;
		/// <summary>
		/// One-shot poll for the device in update mode; armed by StartUpdate, created in
		/// Initialize.
		/// </summary>
		Timer timerDfuDeviceDetection;
		CsrDfuState currentState;

		public event FirmwareUpdateProgressHandler ProgressChanged;

		internal CsrFirmwareUpdater(IDevice device, string firmwareFile) : this(device, firmwareFile, null) { }

		internal CsrFirmwareUpdater(IRecoverableDevice device, string firmwareFile)
		{
			if (device == null) throw new ArgumentNullException("device");

			if (firmwareFile == null) throw new ArgumentNullException("firmwareFile");

			this.firmwareFile = firmwareFile;

			fwUpdateModePid = device.FirmwareUpdateModeProductId;

			Initialize();
		}

		internal CsrFirmwareUpdater(IDevice device, string firmwareFile, Action dfuModeAction)
		{
			if (device == null) throw new ArgumentNullException("device");

			if (firmwareFile == null) throw new ArgumentNullException("firmwareFile");

			this.device = device;
			this.firmwareFile = firmwareFile;
			this.dfuModeAction = dfuModeAction;

			Initialize();
		}

		/// <summary>
		/// Downgrades FirmwareIsUpToDate to OK and stores it when skipping was not requested, so an
		/// up-to-date device is still updated.
		/// </summary>
		public PreconditionStatusCode PreconditionStatus
		{
			get
			{
				if (preconditionStatus == PreconditionStatusCode.FirmwareIsUpToDate && !SkipSubtargetUpdateIfUpToDate)
				{
					preconditionStatus = PreconditionStatusCode.OK;
				}
				return preconditionStatus;
			}
		}

		public Version FirmwareFileVersion { get; private set; }
		public Version DeviceFirmwareVersion { get; private set; }

		/// <summary>
		/// Setting the code re-evaluates the status: InvalidLanguageOrTuneOrPackRegion turns into
		/// OK or FirmwareIsUpToDate once any build-vector file has that LanguageId (null counts as
		/// 0), OK and FirmwareIsUpToDate are recomputed, and other error statuses stay.
		/// </summary>
		public int LanguageCode
		{
			get { return languageCode; }
			set
			{
				languageCode = value;
				if (preconditionStatus == PreconditionStatusCode.InvalidLanguageOrTuneOrPackRegion)
				{
					if (buildVector != null &&
						buildVector.FirmwareFiles.Any(x => x.LanguageId.GetValueOrDefault() == LanguageCode))
					{
						preconditionStatus = IsFirmwareUpToDate ? PreconditionStatusCode.FirmwareIsUpToDate : PreconditionStatusCode.OK;
					}
				}
				else if (preconditionStatus == PreconditionStatusCode.OK ||
						 preconditionStatus == PreconditionStatusCode.FirmwareIsUpToDate)
				{
					preconditionStatus = IsFirmwareUpToDate ? PreconditionStatusCode.FirmwareIsUpToDate : PreconditionStatusCode.OK;
				}
			}
		}

		public int LanguagePackRegion { get; set; }
		public int TunePackRegion { get; set; }

		public FirmwareBuildVector BuildVectorInfo
		{
			get { return buildVector; }
		}

		/// <summary>
		/// Example: device 1.40.0, file 1.40.0, device language 1033, requested 1031 gives false;
		/// with either language 0 the languages are ignored and it gives true. Version.CompareTo
		/// treats missing parts as lower, so 1.40 and 1.40.0 do not match.
		/// </summary>
		public Boolean IsFirmwareUpToDate
        {
			get
			{
				if (DeviceFirmwareVersion == null || FirmwareFileVersion == null)
				{
					return false;
				}

				if (dfuModeAction != null)
				{
					return false;
				}
				if ((currentLanguageCode != 0) &&
					(LanguageCode != 0) &&
					(currentLanguageCode != LanguageCode))
				{
					return false;
				}
				return DeviceFirmwareVersion.CompareTo(FirmwareFileVersion) == 0;
			}
        }

		public bool SkipSubtargetUpdateIfUpToDate { get; set; }

		public bool CreateLogFile { get; set; }

		public Boolean IsCustomDriverRequired { get { return true; } }

		public Boolean IsAdminRightsRequiredForDriverInstallation { get { return false; } }

		public bool AllowNoDockedHeadset { get; set; }
		public bool HeadsetMustBeUndockedBeforeRecovery { get { return false; } }
		/// <summary>
		/// Last failing DfuResultCode as an int; 0 until OnCompleted sees a failure.
		/// </summary>
		public int LibraryErrorCode { get { return lastCsrErrorCode; } }

		public Boolean StartUpdate()
		{
			Int32 fenlarioCount = 0;
			dfuModeDetectionRetryCount = 0;
			lastProgressPercent = 0;
			// Seeds the throttle so the first progress callback of this operation is compared with
			// 0 percent.
			lastOperation = DfuOperation.InitiateDfu;

			if (currentState != CsrDfuState.Ready)
			{
				preconditionStatus = PreconditionStatusCode.FirmwareUpdaterInstanceMustBeRecreated;
				TriggerProgressChanged(0, FirmwareUpdateProgressStatus.WaitStart, isCompleted: true, msg: "New instance required to start firmware update again");
				if (currentState == CsrDfuState.Done)
				{
					Cleanup();
				}
				return false;
			}

			currentState = CsrDfuState.Started;

			// LanguageCode may have changed since Initialize, so the complete firmware file for
			// the current code is looked up again; validating it also refreshes
			// FirmwareFileVersion.
			if (checkLanguageIsPresentInBuildVector && buildVector != null)
			{
				FirmwareBuildVector.FirmwareFileInfo languageFile = buildVector.FirmwareFiles.FirstOrDefault(file =>
					file.ContentId == FirmwareBuildVector.ContentID.IsrFw &&
					file.TargetId == FirmwareBuildVector.TargetID.CompleteFw &&
					file.LanguageId.GetValueOrDefault() == LanguageCode);

				if (languageFile == null)
				{
					preconditionStatus = PreconditionStatusCode.InvalidLanguageOrTuneOrPackRegion;
					TriggerProgressChanged(0, FirmwareUpdateProgressStatus.WaitStart, isCompleted: true, msg: "Language not found in firmware file");
					Cleanup();
					return false;
				}

				firmwareFile = languageFile.Filename;

				if (!IsValidDfuFile(firmwareFile))
				{
					Cleanup();
					return false;
				}

				preconditionStatus = IsFirmwareUpToDate ? PreconditionStatusCode.FirmwareIsUpToDate : PreconditionStatusCode.OK;
			}

			// Same downgrade as the PreconditionStatus getter, for callers that never read it.
			if (preconditionStatus == PreconditionStatusCode.FirmwareIsUpToDate && !SkipSubtargetUpdateIfUpToDate)
			{
				preconditionStatus = PreconditionStatusCode.OK;
			}

			if (preconditionStatus != PreconditionStatusCode.OK)
			{
				string msg = (preconditionStatus == PreconditionStatusCode.FirmwareIsUpToDate)
					? "Firmware is already up-to-date"
					: "Preconditions are not fulfilled";

				TriggerProgressChanged(0, FirmwareUpdateProgressStatus.WaitStart, isCompleted: true, msg: msg);
				Cleanup();
				return false;
			}

			// With dfuModeAction the up-to-date check always fails, so the update runs; matching
			// versions with skipping requested keep only the reconfigure and manifest steps.
			if (dfuModeAction != null &&
				DeviceFirmwareVersion != null &&
				FirmwareFileVersion != null &&
				SkipSubtargetUpdateIfUpToDate)
			{
				if (DeviceFirmwareVersion.CompareTo(FirmwareFileVersion) == 0)
				{
					skipDownloadPhase = true;
				}
			}

			string[] availableDevices = csrDfuApi.GetAvailableDevices();
			string fenlarioDevice = null;

			// Counts engine devices whose name starts with the prefix; with several, the last one
			// is kept.
			foreach (string availableDevice in availableDevices)
			{
				if (availableDevice.StartsWith("CSR"))
				{
					fenlarioCount++;
					fenlarioDevice = availableDevice;
				}
			}

			// Exactly one device in update mode: when the USB IDs expected for this device are
			// present it is driven directly without polling; otherwise it belongs to something
			// else and the update stops.
			if (fenlarioCount == 1)
			{
				if (UsbUtilities.IsUsbDevicePresent(FENLARIO_USB_VENDOR_ID, fwUpdateModePid))
				{
					if (!csrDfuApi.CreateUSB(fenlarioDevice))
					{
						TriggerProgressChanged(0, FirmwareUpdateProgressStatus.Failed, isCompleted: true, msg: "CreateUSB() failed");
						Cleanup();
						return false;
					}

					currentState = CsrDfuState.StartReconfigure;

					if (!csrDfuApi.StartReconfigure())
					{
						TriggerProgressChanged(0, FirmwareUpdateProgressStatus.Failed, isCompleted: true, msg: "StartReconfigure() failed");
						Cleanup();
						return false;
					}

					TriggerProgressChanged(0, FirmwareUpdateProgressStatus.FwUpdateModeDetected, isCompleted: false, msg: "Device detected in firmware update mode");
					return true;
				}

				TriggerProgressChanged(0, FirmwareUpdateProgressStatus.MultipleFenlarioDevices, isCompleted: true, msg: "Another device is in firmware update mode");
				Cleanup();
				return false;
			}

			// More than one device in update mode is ambiguous, so nothing is started.
			if (fenlarioCount > 1)
			{
				preconditionStatus = PreconditionStatusCode.MultipleFenlarioDevices;
				TriggerProgressChanged(0, FirmwareUpdateProgressStatus.WaitStart, isCompleted: true, msg: "Multiple Fenlario devices connected");
				Cleanup();
				return false;
			}

			if (device == null)
			{
				TriggerProgressChanged(0, FirmwareUpdateProgressStatus.NoFenlarioDevice, isCompleted: true, msg: "No compatible device found");
				Cleanup();
				return false;
			}

			try
			{
				device.EnterFwUpdateMode();
			}
			catch (Exception)
			{
				TriggerProgressChanged(0, FirmwareUpdateProgressStatus.FwModeSwitchFailed, isCompleted: true, msg: "Enter firmware update mode command failed");
				Cleanup();
				return false;
			}

			TriggerProgressChanged(0, FirmwareUpdateProgressStatus.SwitchingtoFwMode, isCompleted: false, msg: "Switching device to firmware update mode");
			// First poll after 5 s; each tick that finds nothing schedules the next.
			timerDfuDeviceDetection.Change(5000, Timeout.Infinite);
			return true;
		}

		/// <summary>
		/// Order matters: device properties, then the engine (needed by IsValidDfuFile), then the
		/// zip file choice, then the timer, then validation of the final file. Each failure sets
		/// the status and calls Cleanup, leaving the engine null.
		/// </summary>
		void Initialize()
		{
			currentState = CsrDfuState.Ready;
			checkLanguageIsPresentInBuildVector = false;

			if (!File.Exists(firmwareFile))
			{
				preconditionStatus = PreconditionStatusCode.FirmwareFileNotFound;
				return;
			}

			if (device != null)
			{
				// A null version reaching the comparison below throws and ends as
				// LoadDevicePropertiesFailed.
				DeviceFirmwareVersion = device.FirmwareVersion;
				try
				{
					fwUpdateModePid = device.FirmwareUpdateModeProductId;

					if (device.SupportsLanguageCode)
					{
						if ((fwUpdateModePid != FENLARIO_MOTION_DFU_PID) ||
							(DeviceFirmwareVersion.CompareTo(new Version(1, 41, 0)) >= 0))
						{
							currentLanguageCode = device.GetLanguageCode(device.PrimaryGnpAddress);
						}
					}
				}
				catch (Exception)
				{
					preconditionStatus = PreconditionStatusCode.LoadDevicePropertiesFailed;
					Cleanup();
					return;
				}
			}

			csrDfuApi = new DfuApi();
			csrDfuApi.SetStartedDelegate(OnStarted);
			csrDfuApi.SetProgressDelegate(OnProgress);
			csrDfuApi.SetCompletedDelegate(OnCompleted);

			if (firmwareFile.EndsWith(".zip", StringComparison.InvariantCultureIgnoreCase))
			{
				// The GUID "N" format yields 32 hex digits without hyphens, so each instance
				// extracts into its own folder.
				unzipTempFolder = Path.Combine(Path.GetTempPath(), "FenlarioTempFiles" + Guid.NewGuid().ToString("N"));

				try
				{
					buildVector = BuildVectorReader.Load(firmwareFile, unzipTempFolder);
				}
				catch (Exception e)
				{
					System.Diagnostics.Trace.WriteLine("BuildVectorReader.Load exception: " + e.Message);
					preconditionStatus = PreconditionStatusCode.ReadBuildVectorFailed;
					Cleanup();
					return;
				}

				FirmwareFileVersion = buildVector.MainVersion;
			
				FirmwareBuildVector.FirmwareFileInfo dfuFile = null;

				// Choice order: the language-specific complete file for the default code, then a
				// valid manifested patch (which turns the language check off), then any complete
				// file regardless of language.
				if (buildVector.HasLanguageSpecificFirmwareFiles)
				{
					checkLanguageIsPresentInBuildVector = true;
					LanguageCode = 1033; // default language code = english
					dfuFile = buildVector.FirmwareFiles.FirstOrDefault(file =>
						file.ContentId == FirmwareBuildVector.ContentID.IsrFw &&
						file.TargetId == FirmwareBuildVector.TargetID.CompleteFw &&
						file.LanguageId.GetValueOrDefault() == LanguageCode);

					if (dfuFile != null && !IsValidDfuFile(dfuFile.Filename))
					{
						dfuFile = null;
					}
				}

				if (dfuFile == null)
				{
					if (buildVector.FirmwareFiles.Any(file =>
						file.ContentId == FirmwareBuildVector.ContentID.IsrFw &&
						file.TargetId == FirmwareBuildVector.TargetID.ManifestedPatch))
					{
						dfuFile = buildVector.FirmwareFiles.FirstOrDefault(file =>
							file.ContentId == FirmwareBuildVector.ContentID.IsrFw &&
							file.TargetId == FirmwareBuildVector.TargetID.ManifestedPatch);

						if (dfuFile != null && !IsValidDfuFile(dfuFile.Filename))
						{
							dfuFile = null;
						}
						else
						{
							checkLanguageIsPresentInBuildVector = false;
						}
					}
				}

				if (dfuFile == null)
				{
					dfuFile = buildVector.FirmwareFiles.FirstOrDefault(file =>
						file.ContentId == FirmwareBuildVector.ContentID.IsrFw &&
						file.TargetId == FirmwareBuildVector.TargetID.CompleteFw);
				}

				if (dfuFile == null)
				{
					preconditionStatus = PreconditionStatusCode.FirmwareFileNotFound;
					Cleanup();
					return;
				}

				firmwareFile = dfuFile.Filename;
			}

			// Created unarmed; StartUpdate arms it.
			timerDfuDeviceDetection = new Timer(TimerDfuDeviceDetectionTick);

			if (!IsValidDfuFile(firmwareFile))
			{
				Cleanup();
				return;
			}

			// Runs after validation so FirmwareFileVersion holds the version from the DFU comment,
			// not the build vector's main version.
			preconditionStatus = IsFirmwareUpToDate ? PreconditionStatusCode.FirmwareIsUpToDate : PreconditionStatusCode.OK;
		}

		/// <summary>
		/// Besides the result it overwrites FirmwareFileVersion on success and preconditionStatus
		/// on failure. Example: comment "1 2.5.0 build" splits into "1", "2.5.0", "build" and
		/// yields 2.5.0; "1 abc" or "1 7" fails, because Version needs at least major.minor as
		/// numbers.
		/// </summary>
		bool IsValidDfuFile(string dfuFilename)
		{
			string comment = "";
			int vid = 0;
			int pid = 0;
			int status = 0;

			if (!csrDfuApi.IsDFUFileValid(dfuFilename, ref comment, ref vid, ref pid, ref status))
			{
				preconditionStatus = PreconditionStatusCode.InvalidDfuFile;
				return false;
			}

			System.Diagnostics.Trace.WriteLine(String.Format("DFU file vendor ID: 0x{0:X04}, product ID: 0x{1:X04}", vid, pid));
			System.Diagnostics.Trace.WriteLine("DFU file comment: " + comment);

			// Both IDs must match: the constant vendor ID and the update-mode product ID from the
			// device.
			if (FENLARIO_USB_VENDOR_ID != vid || fwUpdateModePid != pid)
			{
				preconditionStatus = PreconditionStatusCode.WrongDfuFile;
				return false;
			}

			string[] fields = comment.Split(new char[] { ' ' });

			// The comment must begin with "1 " and carry a second space-separated field holding
			// the version.
			if (!comment.StartsWith("1 ") || fields.Length < 2)
			{
				preconditionStatus = PreconditionStatusCode.InvalidDfuCommentFormat;
				return false;
			}

			try
			{
				FirmwareFileVersion = new Version(fields[1]);
			}
			catch (Exception)
			{
				preconditionStatus = PreconditionStatusCode.InvalidDfuCommentVersion;
				return false;
			}

			return true;
		}

		void OnStarted(DfuState state, DfuResultCode result, DfuOperation operation)
		{
			System.Diagnostics.Trace.WriteLine(String.Format("CsrFirmwareUpdater.OnStarted: state: {0}, result: {1}, operation: {2}", state, result, operation));
		}

		/// <summary>
		/// Drops a report when the operation is unchanged, percent is not 100 and it moved less
		/// than 3 from the last one. Example: last 40, new 42 is dropped, 43 is reported; a change
		/// of operation always passes. Download is reported only during the download step with a
		/// nonzero total; other operations only update the tracking.
		/// </summary>
		void OnProgress(DfuState state, DfuResultCode result, DfuOperation operation, int bytesDone, int bytesTotal, int percent)
		{
			System.Diagnostics.Trace.WriteLine(String.Format("CsrFirmwareUpdater.OnProgress: state: {0}, result: {1}, operation: {2}, percent: {3}", state, result, operation, percent));

			if (operation == lastOperation && percent != 100 && Math.Abs(percent - lastProgressPercent) < 3)
			{
				return;
			}

			if (operation == DfuOperation.RunManifestationSequence)
			{
				TriggerProgressChanged(percent, FirmwareUpdateProgressStatus.FwVerification, isCompleted: false, msg: "Verifying firmware");
			}
			else if ((operation == DfuOperation.Download) &&
				(currentState == CsrDfuState.StartDownload) &&
				(bytesTotal != 0))
			{
				TriggerProgressChanged(percent, FirmwareUpdateProgressStatus.FwDownload, isCompleted: false, msg: "Updating firmware");
			}

			lastOperation = operation;
			lastProgressPercent = percent;
		}

		/// <summary>
		/// A successful completion launches the engine step after the current one; success in any
		/// other state does nothing. A failure in any state stores the result code, reports
		/// BootFailed and stops.
		/// </summary>
		void OnCompleted(DfuState state, DfuResultCode result, DfuOperation operation)
		{
			System.Diagnostics.Trace.WriteLine(String.Format("CsrFirmwareUpdater.OnCompleted: state: {0}, result: {1}, operation: {2}", state, result, operation));

			if (result == DfuResultCode.DeviceResultSuccess)
			{
				switch (currentState)
				{
					case CsrDfuState.StartReconfigure:
						if (skipDownloadPhase)
						{
							currentState = CsrDfuState.StartManifest;
							if (!csrDfuApi.StartManifest())
							{
								TriggerProgressChanged(percent: 0, status: FirmwareUpdateProgressStatus.BootFailed, isCompleted: true, msg: "StartManifest() failed");
								Cleanup();
							}
							else
							{
								TriggerProgressChanged(percent: 100, status: FirmwareUpdateProgressStatus.FwActivation, isCompleted: false, msg: "Returning device to normal mode");
							}
							break;
						}

						currentState = CsrDfuState.StartDownload;

						if (!csrDfuApi.StartDownload(firmwareFile))
						{
							TriggerProgressChanged(percent: 0, status: FirmwareUpdateProgressStatus.BootFailed, isCompleted: true, msg: "StartDownload() failed");
							Cleanup();
						}

						break;

					case CsrDfuState.StartDownload:
						currentState = CsrDfuState.StartManifest;

						if (!csrDfuApi.StartManifest())
						{
							TriggerProgressChanged(percent: 0, status: FirmwareUpdateProgressStatus.BootFailed, isCompleted: true, msg: "StartManifest() failed");
							Cleanup();
						}
						else
						{
							TriggerProgressChanged(percent: 100, status: FirmwareUpdateProgressStatus.FwActivation, isCompleted: false, msg: "Returning device to normal mode");
						}
						break;

					case CsrDfuState.StartManifest:
						currentState = CsrDfuState.Done;
						// Cleaned up before telling: the caller may then start another update.
						Cleanup();
						TriggerProgressChanged(percent: 100, status: FirmwareUpdateProgressStatus.Completed, isCompleted: true, msg: "Update completed");
						break;
				}

				return;
			}

			lastCsrErrorCode = (int)result;
			TriggerProgressChanged(percent: 0, status: FirmwareUpdateProgressStatus.BootFailed, isCompleted: true, msg: "Update failed");
			Cleanup();
		}

		/// <summary>
		/// While a driver installs, the tick reports that and re-polls without counting a retry.
		/// Misses count up and the 11th ends the update, about 55 s after StartUpdate without
		/// driver waits.
		/// </summary>
		void TimerDfuDeviceDetectionTick(Object state)
		{
			System.Diagnostics.Trace.WriteLine("TimerDfuDeviceDetectionTick called");

			if (UsbUtilities.IsDriverInstallationInProgress())
			{
				TriggerProgressChanged(percent: 0, status: FirmwareUpdateProgressStatus.FwDriverInstalling, isCompleted: false, msg: "Loading firmware update driver");
			}
			else
			{
				if (UsbUtilities.IsUsbDevicePresent(FENLARIO_USB_VENDOR_ID, fwUpdateModePid))
				{
					// Local copy because Cleanup may null the field while a tick is running; with
					// no engine the tick ends without re-polling.
					DfuApi dfuApi = csrDfuApi;
					if (dfuApi == null)
					{
						return;
					}
					string[] availableDevices = dfuApi.GetAvailableDevices();

					if (availableDevices != null && availableDevices.Length > 0)
					{
						TriggerProgressChanged(percent: 0, status: FirmwareUpdateProgressStatus.FwUpdateModeDetected, isCompleted: false, msg: "Device detected in firmware update mode");

						if (dfuModeAction != null)
						{
							System.Diagnostics.Trace.WriteLine("Invoking DFU mode action");

							// Exceptions from the caller's action are swallowed so the update
							// continues.
							try
							{
								dfuModeAction();
							}
							catch (Exception)
							{
							}
						}

						// Prefers the first name with the prefix and otherwise takes the first
						// device listed.
						if (!dfuApi.CreateUSB(availableDevices.FirstOrDefault(availableDevice => availableDevice.StartsWith("CSR")) ?? availableDevices[0]))
						{
							TriggerProgressChanged(percent: 0, status: FirmwareUpdateProgressStatus.Failed, isCompleted: true, msg: "CreateUSB() failed");
							Cleanup();
							return;
						}
						
						currentState = CsrDfuState.StartReconfigure;

						if (!dfuApi.StartReconfigure())
						{
							TriggerProgressChanged(percent: 0, status: FirmwareUpdateProgressStatus.Failed, isCompleted: true, msg: "StartReconfigure() failed");
							Cleanup();
							return;
						}

						System.Diagnostics.Trace.WriteLine("Download started");
						return;
					}
				}
				
				dfuModeDetectionRetryCount++;

				if (dfuModeDetectionRetryCount > 10)
				{
					System.Diagnostics.Trace.WriteLine("Device detection in FW update mode timeout");
					TriggerProgressChanged(percent: 0, status: FirmwareUpdateProgressStatus.NoFenlarioDevice, isCompleted: true, msg: "Device not detected in firmware update mode");
					Cleanup();
					return;
				}
			}

			// Reached after a driver-installation report or a miss below the limit; schedules the
			// next poll.
			OneShotTimer.Restart(timerDfuDeviceDetection, 5000);
		}

		void TriggerProgressChanged(int percent, FirmwareUpdateProgressStatus status, bool isCompleted, string msg)
		{
			// Copied once so a handler removed between the check and the call cannot leave a null.
			FirmwareUpdateProgressHandler handler = ProgressChanged;
			if (handler != null)
			{
				handler(percent, status, isCompleted, msg);
			}
		}

		/// <summary>
		/// Each step checks for or assigns null, so repeated calls do nothing more. currentState is
		/// left as is, so the instance cannot start again, and folder deletion errors are ignored.
		/// </summary>
		void Cleanup()
		{
			if (timerDfuDeviceDetection != null)
			{
				timerDfuDeviceDetection.Dispose();
				timerDfuDeviceDetection = null;
			}

			device = null;
			firmwareFile = null;
			csrDfuApi = null;

			if (unzipTempFolder != null)
			{
				if (Directory.Exists(unzipTempFolder))
				{
					try { FileUtilities.DeleteFolder(unzipTempFolder); }
					catch { }
				}
				unzipTempFolder = null;
			}
		}

		/// <summary>
		/// Same as Cleanup; a later call finds everything already null.
		/// </summary>
		public void Dispose()
		{
			Cleanup();
		}
	}
}
