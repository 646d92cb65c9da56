/*
 * Builds the right firmware updater for a USB device by reading the firmware update protocol
 * string the device reports and mapping it to one concrete IFirmwareUpdater. Overloads accept
 * either an IFenlarioHidDevice, which is asked through GetStringParameter, or a RecoverableDevice,
 * which exposes the protocol as a property. Internal variants can also pass a composite PID, a
 * DFU-mode action or explicit bootloader files. The over-the-air path checks the adapter, its
 * protocol and its target PID in that order, and reports a ReturnCode instead of throwing for
 * expected refusals. Every other failure is traced and rethrown unchanged.
 */
using System;
using MelbeTra;

namespace FwuInterface
{
    /// <summary>
    /// Stateless factory: nothing is cached between calls, so each call queries the device again
    /// and builds a new updater.
    /// </summary>
    public static class FwuFactory
    {
        /// <summary>
        /// Set only by GetOverTheAirFirmwareUpdater. A null return comes with one of the
        /// non-Success codes, and a returned updater always comes with Success.
        /// </summary>
        public enum ReturnCode
        {
            Success = 0,
            UnsupportedWirelessAdapter = 1,
            TargetDeviceNotConnected = 2,
            TargetDeviceDoesNotSupportOtaFwu = 3,
            TargetDeviceDoesNotMatchProductId = 4,
            UnexpectedException = 5
        }

        /// <summary>
        /// Together with the next constant, these are the only two GnedpFwuProtocol values the
        /// over-the-air path accepts; any other value ends with TargetDeviceDoesNotSupportOtaFwu.
        /// </summary>
        private const int GNP_FWU_PROTOCOL_CSR_OTA = 7;
        private const int GNP_FWU_PROTOCOL_CSR_DFU_OTA = 8;

        /// <summary>
        /// Picks the updater from an exact, case-sensitive match on the protocol string. A null or
        /// unknown string falls to the default case and throws NotImplementedException. An empty
        /// filename is not rejected here; only null is.
        /// </summary>
        public static IFirmwareUpdater GetFirmwareUpdater(IFenlarioHidDevice targetDevice, string firmwareFilename)
        {
            IFirmwareUpdater fwu = null;

            if (targetDevice == null)
            {
                throw new ArgumentNullException("targetDevice");
            }

            if (firmwareFilename == null)
            {
                throw new ArgumentNullException("firmwareFilename");
            }

            try
            {
                // If reading the parameter fails, the exception reaches the catch below, where it
                // is traced and rethrown, so no updater is returned.
                string firmwareUpdateProtocol = targetDevice.GetStringParameter(UsbDevicePropertyKey.FirmwareUpdateProtocol);
                switch (firmwareUpdateProtocol)
                {
                    case "CSR_DFU":
                        fwu = new CsrFirmwareUpdater(targetDevice, firmwareFilename);
                        break;
                    case "SYSALOR_HID":

                        // define object of type IFirmwareUpdater - SysalorFirmwareUpdater
                        IFirmwareUpdater sysalorFirmwareUpdater = new SysalorFirmwareUpdater(targetDevice, firmwareFilename);
                        // The flag is forced to true only while PreconditionStatus is read, then
                        // put back, so the returned updater keeps whatever skip setting its
                        // constructor gave it.
                        bool backupSkipSubtargetSetting = sysalorFirmwareUpdater.SkipSubtargetUpdateIfUpToDate;
                        sysalorFirmwareUpdater.SkipSubtargetUpdateIfUpToDate = true; // to prevent two calls to the SANE peripheral
                        PreconditionStatusCode status = sysalorFirmwareUpdater.PreconditionStatus;
                        sysalorFirmwareUpdater.SkipSubtargetUpdateIfUpToDate = backupSkipSubtargetSetting;

                        // Only these two statuses lead on to the bootloader check. Any other
                        // status still returns the plain updater, so the caller can read its
                        // PreconditionStatus and see why it cannot proceed.
                        if (
                            status == PreconditionStatusCode.Success ||
                            status == PreconditionStatusCode.SubtargetsAlreadyUpdated)
                        {
                            // All four must hold to switch to the combined bootloader-and-firmware
                            // updater: a threshold is defined, the device's version is below it,
                            // and the build vector holds both the loader image and the main image.
                            // For example, a device below the threshold with both files gets the
                            // combined updater. A device at or above the threshold, or with either
                            // file missing, keeps the plain one.
                            if
                            (
                                (
                                    sysalorFirmwareUpdater.BuildVectorInfo.BootloaderUpdateThresholdVersion != null) && 
                                    (sysalorFirmwareUpdater.DeviceFirmwareVersion < sysalorFirmwareUpdater.BuildVectorInfo.BootloaderUpdateThresholdVersion) && 
                                    sysalorFirmwareUpdater.BuildVectorInfo.FirmwareFiles.ContainsKey(BuildVectorInfo.TargetID.SysalorBootloaderLoader) && 
                                    sysalorFirmwareUpdater.BuildVectorInfo.FirmwareFiles.ContainsKey(BuildVectorInfo.TargetID.Sysalor))
                            {
                                // The probe must be disposed before the replacement is built for
                                // the same device, and the disposed object is never returned.
                                sysalorFirmwareUpdater.Dispose(); //close currently open device
                                fwu = new SysalorBootloaderAndFirmwareUpdater(targetDevice, firmwareFilename);
                            }
                            else
                            {
                                // The probe object is not disposed on this path; it becomes the
                                // result.
                                fwu = sysalorFirmwareUpdater;
                            }

                        }
                        else
                        {
                            // Precondition failed: the probe is still returned rather than null,
                            // so the caller can inspect it.
                            fwu = sysalorFirmwareUpdater;
                        }
                      break;

                    case "ST_DFU":
                        fwu = new StmFirmwareUpdater(targetDevice, firmwareFilename);
                        break;
                    case "TRIDENT_UAC":
                        fwu = new TridentFirmwareUpdater(targetDevice, firmwareFilename);
                        break;
                    case "GN_TRIDENT":
                        fwu = new NewTridentFirmwareUpdater(targetDevice, firmwareFilename);
                        break;
                    case "CONEXANT":
                        fwu = new ConexantFirmwareUpdater(targetDevice, firmwareFilename);
                        break;
                    case "CSR_ST_DFU":
                        fwu = new CsrStmFirmwareUpdater(targetDevice, firmwareFilename);
                        break;
                    case "CSR_DFU_STM_HID":
                        fwu = new CphAdvanceFirmwareUpdater(targetDevice, firmwareFilename);
                        break;
                    default:
                        // Unknown protocol; the catch below traces this before rethrowing it.
                        throw new NotImplementedException();
                }
            }
            catch (Exception e)
            {
                // The bare throw keeps the original exception and stack trace; the caller never
                // sees a partly built updater.
                System.Diagnostics.Trace.WriteLine("Failed to create a firmware updater - exception: " + e.Message);
                throw;
            }

            return fwu;
        }

        /// <summary>
        /// Checks run in a fixed order, and the first failure decides rc: bad arguments throw, then
        /// adapter PID, then protocol, then target PID. The returned updater is built on the
        /// adapter and is given the target PID for the device it reaches wirelessly.
        /// </summary>
        public static IFirmwareUpdater GetOverTheAirFirmwareUpdater(IFenlarioHidDevice usbToWirelessAdapterDevice, string firmwareFilename, int targetProductId, out ReturnCode rc)
        {
            IFirmwareUpdater fwu = null;

            rc = ReturnCode.Success;
            if (usbToWirelessAdapterDevice == null)
            {
                throw new ArgumentNullException("usbToWirelessAdapterDevice");
            }

            // Stricter than the other overloads: an empty filename is rejected as well as null.
            if (String.IsNullOrEmpty(firmwareFilename))
            {
                throw new ArgumentException("firmwareFilename is invalid");
            }


            // Check that it is one of the known wireless adapters:
            if (
                (usbToWirelessAdapterDevice.ProductId != 0xA345) &&
                (usbToWirelessAdapterDevice.ProductId != 0xA346) &&
                (usbToWirelessAdapterDevice.ProductId != 0x04))
            {
                // The adapter's product ID is not one of the three accepted values, so null is
                // returned without querying the device.
                rc = ReturnCode.UnsupportedWirelessAdapter;
                return null;
            }


            try
            {
                // A value that is neither of the two accepted protocol constants returns null with
                // TargetDeviceDoesNotSupportOtaFwu.
                int gnedpFwuProtocol = usbToWirelessAdapterDevice.GetIntegerParameter(UsbDevicePropertyKey.GnedpFwuProtocol);
                if ((gnedpFwuProtocol != GNP_FWU_PROTOCOL_CSR_OTA) && (gnedpFwuProtocol != GNP_FWU_PROTOCOL_CSR_DFU_OTA))
                {
                    rc = ReturnCode.TargetDeviceDoesNotSupportOtaFwu;
                    return null;
                }
            }
            catch (DeviceAccessDeniedException)
            {
                // Access denied while querying the adapter is reported as the target not being
                // connected, and null is returned instead of throwing.
                rc = ReturnCode.TargetDeviceNotConnected;
                return null;
            }
            catch (Exception e)
            {
                // rc is assigned before rethrowing, but since the exception propagates, the caller
                // gets no return value.
                rc = ReturnCode.UnexpectedException;
                System.Diagnostics.Trace.WriteLine("Failed to create a firmware updater - exception: " + e.Message);
                throw;
            }

            try
            {
                // The adapter reports which PID it is paired to search for. For example, if it
                // reports one PID and the caller asked for another, null is returned with
                // TargetDeviceDoesNotMatchProductId.
                int deviceSearchPid = usbToWirelessAdapterDevice.GetIntegerParameter(UsbDevicePropertyKey.DongleTargetDevicePid);
                if (deviceSearchPid != targetProductId)
                {
                    rc = ReturnCode.TargetDeviceDoesNotMatchProductId;
                    return null;
                }
            }
            catch (DeviceAccessDeniedException)
            {
                // Same mapping as in the protocol check: access denied on this second query also
                // means TargetDeviceNotConnected.
                rc = ReturnCode.TargetDeviceNotConnected;
                return null;
            }
            catch (Exception e)
            {
                rc = ReturnCode.UnexpectedException;
                System.Diagnostics.Trace.WriteLine("Failed to create a firmware updater - exception: " + e.Message);
                throw;
            }


            // at this point we can now create the OTA FWU; the updater runs on the wireless adapter, not on the target device
            fwu = new CsrOtaFirmwareUpdater(usbToWirelessAdapterDevice, firmwareFilename, targetProductId);

            // rc is still Success here, since every refusal above returned early.
            return fwu;
        }

        /// <summary>
        /// Same mapping as the IFenlarioHidDevice overload except for SYSALOR_HID. There, the skip
        /// flag is not toggled, only a plain Success status qualifies, and a nonzero
        /// BootloaderLoaderPid replaces the version-threshold comparison.
        /// </summary>
        public static IFirmwareUpdater GetFirmwareUpdater(RecoverableDevice targetDevice, String firmwareFilename)
        {
            IFirmwareUpdater fwu = null;

            if (targetDevice == null)
            {
                throw new ArgumentNullException("targetDevice");
            }

            if (firmwareFilename == null)
            {
                throw new ArgumentNullException("firmwareFilename");
            }

            try
            {
                string firmwareUpdateProtocol = targetDevice.FirmwareUpdateProtocol;
                switch (firmwareUpdateProtocol)
                {
                    case "CSR_DFU":
                        fwu = new CsrFirmwareUpdater(targetDevice, firmwareFilename);
                        break;
                    case "SYSALOR_HID":
                        fwu = new SysalorFirmwareUpdater(targetDevice, firmwareFilename);

                        // Needs Success (SubtargetsAlreadyUpdated does not qualify), a nonzero
                        // loader PID, and both the loader and main images in the build vector;
                        // otherwise the plain updater is kept.
                        if (
                            fwu.PreconditionStatus == PreconditionStatusCode.Success &&
                            fwu.BuildVectorInfo.BootloaderLoaderPid != 0 &&
                            fwu.BuildVectorInfo.FirmwareFiles.ContainsKey(BuildVectorInfo.TargetID.SysalorBootloaderLoader) &&
                            fwu.BuildVectorInfo.FirmwareFiles.ContainsKey(BuildVectorInfo.TargetID.Sysalor))
                        {
                            // Disposed before the replacement is built for the same device, so
                            // only one updater is left for it.
                            fwu.Dispose(); //close current fwu.
                            fwu = new SysalorBootloaderAndFirmwareUpdater(targetDevice, firmwareFilename);
                        }

                        break;
                        
                    case "ST_DFU":
                        fwu = new StmFirmwareUpdater(targetDevice, firmwareFilename);
                        break;
                    case "TRIDENT_UAC":
                        fwu = new TridentFirmwareUpdater(targetDevice, firmwareFilename);
                        break;
                    case "GN_TRIDENT":
                        fwu = new NewTridentFirmwareUpdater(targetDevice, firmwareFilename);
                        break;
                    case "CONEXANT":
                        fwu = new ConexantFirmwareUpdater(targetDevice, firmwareFilename);
                        break;
                    case "CSR_ST_DFU":
                        fwu = new CsrStmFirmwareUpdater(targetDevice, firmwareFilename);
                        break;
                    case "CSR_DFU_STM_HID":
                        fwu = new CphAdvanceFirmwareUpdater(targetDevice, firmwareFilename);
                        break;
                    default:
                        throw new NotImplementedException();
                }
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine("Failed to create a firmware updater - exception: " + e.Message);
                throw;
            }

            return fwu;
        }

        
        /// <summary>
        /// Returns true only when the reported protocol is one of the eight strings the factory
        /// switches handle. That means a case exists, not that building the updater will succeed. A
        /// null device throws, but any exception while reading the parameter is swallowed and
        /// yields false.
        /// </summary>
        public static bool IsFirmwareUpdateSupported(IFenlarioHidDevice device)
        {
            bool result = false;

            if (device == null)
            {
                throw new ArgumentNullException("device");
            }

            try
            {
                string firmwareUpdateProtocol = device.GetStringParameter(UsbDevicePropertyKey.FirmwareUpdateProtocol);

                switch (firmwareUpdateProtocol)
                {
                    case "CSR_DFU":
                        break;
                    case "SYSALOR_HID":
                        break;
                    case "ST_DFU":
                        break;
                    case "TRIDENT_UAC":
                        break;
                    case "GN_TRIDENT":
                        break;
                    case "CONEXANT":
                        break;
                    case "CSR_ST_DFU":
                        break;
                    case "CSR_DFU_STM_HID":
                        break;
                    default:
                        // Unknown or null protocol: false is returned before result is set to
                        // true.
                        return result;
                }

                result = true;
            }
            catch (Exception)
            {
            }

            // Still false when reading the parameter threw.
            return result;
        }

        /* handy overload to specify pid of composite */
        internal static IFirmwareUpdater GetFirmwareUpdater(IFenlarioHidDevice targetDevice, string firmwareFilename,
            int additionalTargetPid)
        {
            // additionalTargetPid reaches only the Trident, new Trident and Conexant updaters;
            // every other protocol ignores it. SYSALOR_HID always gets the plain updater here,
            // with no bootloader selection.
            IFirmwareUpdater fwu = null;

            if (targetDevice == null)
            {
                throw new ArgumentNullException("targetDevice");
            }

            if (firmwareFilename == null)
            {
                throw new ArgumentNullException("firmwareFilename");
            }

            try
            {
                string firmwareUpdateProtocol = targetDevice.GetStringParameter(UsbDevicePropertyKey.FirmwareUpdateProtocol);
                switch (firmwareUpdateProtocol)
                {
                    case "CSR_DFU":
                        // No PID is passed for CSR_DFU, so the composite PID has no effect for
                        // this protocol.
                        fwu = new CsrFirmwareUpdater(targetDevice, firmwareFilename);
                        break;
                    case "SYSALOR_HID":
                        // define object of type IFirmwareUpdater - SysalorFirmwareUpdater
                        fwu = new SysalorFirmwareUpdater(targetDevice, firmwareFilename);
                        break;
                    case "ST_DFU":
                        fwu = new StmFirmwareUpdater(targetDevice, firmwareFilename);
                        break;
                    case "TRIDENT_UAC":
                        fwu = new TridentFirmwareUpdater(targetDevice, firmwareFilename, additionalTargetPid);
                        break;
                    case "GN_TRIDENT":
                        fwu = new NewTridentFirmwareUpdater(targetDevice, firmwareFilename, additionalTargetPid);
                        break;
                    case "CONEXANT":
                        fwu = new ConexantFirmwareUpdater(targetDevice, firmwareFilename, additionalTargetPid);
                        break;
                    case "CSR_ST_DFU":
                        fwu = new CsrStmFirmwareUpdater(targetDevice, firmwareFilename);
                        break;
                    case "CSR_DFU_STM_HID":
                        fwu = new CphAdvanceFirmwareUpdater(targetDevice, firmwareFilename);
                        break;
                    default:
                        throw new NotImplementedException();
                }
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine("Failed to create a firmware updater - exception: " + e.Message);
                throw;
            }

            return fwu;
        }

        /* handy overload to specify pid of composite */
        internal static IFirmwareUpdater GetFirmwareUpdater(RecoverableDevice targetDevice, String firmwareFilename,
            int additionalTargetPid)
        {
            // RecoverableDevice counterpart of the composite-PID overload: the protocol comes from
            // the property, only the same three protocols use additionalTargetPid, and no
            // bootloader selection is made for SYSALOR_HID.
            IFirmwareUpdater fwu = null;

            if (targetDevice == null)
            {
                throw new ArgumentNullException("targetDevice");
            }

            if (firmwareFilename == null)
            {
                throw new ArgumentNullException("firmwareFilename");
            }

            try
            {
                string firmwareUpdateProtocol = targetDevice.FirmwareUpdateProtocol;
                switch (firmwareUpdateProtocol)
                {
                    case "CSR_DFU":
                        fwu = new CsrFirmwareUpdater(targetDevice, firmwareFilename);
                        break;
                    case "SYSALOR_HID":
                        // define object of type IFirmwareUpdater - SysalorFirmwareUpdater
                        fwu = new SysalorFirmwareUpdater(targetDevice, firmwareFilename);
                        break;
                    case "ST_DFU":
                        fwu = new StmFirmwareUpdater(targetDevice, firmwareFilename);
                        break;
                    case "TRIDENT_UAC":
                        fwu = new TridentFirmwareUpdater(targetDevice, firmwareFilename, additionalTargetPid);
                        break;
                    case "GN_TRIDENT":
                        fwu = new NewTridentFirmwareUpdater(targetDevice, firmwareFilename, additionalTargetPid);
                        break;
                    case "CONEXANT":
                        fwu = new ConexantFirmwareUpdater(targetDevice, firmwareFilename, additionalTargetPid);
                        break;
                    case "CSR_ST_DFU":
                        fwu = new CsrStmFirmwareUpdater(targetDevice, firmwareFilename);
                        break;
                    case "CSR_DFU_STM_HID":
                        fwu = new CphAdvanceFirmwareUpdater(targetDevice, firmwareFilename);
                        break;
                    default:
                        throw new NotImplementedException();
                }
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine("Failed to create a firmware updater - exception: " + e.Message);
                throw;
            }

            return fwu;
        }

        // This overload lets the caller supply the action that puts the target device into DFU mode
        internal static IFirmwareUpdater GetFirmwareUpdater(IFenlarioHidDevice targetDevice, string firmwareFilename, System.Action dfuModeAction)
        {
            // dfuModeAction is passed only to the CSR_DFU, CSR_ST_DFU and CSR_DFU_STM_HID
            // updaters; the other protocols ignore it. The action is not null-checked here, and
            // SYSALOR_HID gets the plain updater with no bootloader selection.
            IFirmwareUpdater fwu = null;

            if (targetDevice == null)
            {
                throw new ArgumentNullException("targetDevice");
            }

            if (firmwareFilename == null)
            {
                throw new ArgumentNullException("firmwareFilename");
            }

            try
            {
                string firmwareUpdateProtocol = targetDevice.GetStringParameter(UsbDevicePropertyKey.FirmwareUpdateProtocol);
                switch (firmwareUpdateProtocol)
                {
                    case "CSR_DFU":
                        // Unlike the other overloads, the caller's action goes to the constructor
                        // here, so it supplies the step that enters DFU mode.
                        fwu = new CsrFirmwareUpdater(targetDevice, firmwareFilename, dfuModeAction);
                        break;
                    case "SYSALOR_HID":
                        // define object of type IFirmwareUpdater - SysalorFirmwareUpdater
                        fwu = new SysalorFirmwareUpdater(targetDevice, firmwareFilename);
                        break;
                    case "ST_DFU":
                        fwu = new StmFirmwareUpdater(targetDevice, firmwareFilename);
                        break;
                    case "TRIDENT_UAC":
                        fwu = new TridentFirmwareUpdater(targetDevice, firmwareFilename);
                        break;
                    case "GN_TRIDENT":
                        fwu = new NewTridentFirmwareUpdater(targetDevice, firmwareFilename);
                        break;
                    case "CONEXANT":
                        fwu = new ConexantFirmwareUpdater(targetDevice, firmwareFilename);
                        break;
                    case "CSR_ST_DFU":
                        fwu = new CsrStmFirmwareUpdater(targetDevice, firmwareFilename, dfuModeAction);
                        break;
                    case "CSR_DFU_STM_HID":
                        fwu = new CphAdvanceFirmwareUpdater(targetDevice, firmwareFilename, dfuModeAction);
                        break;
                    default:
                        throw new NotImplementedException();
                }

            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine("Failed to create a firmware updater - exception: " + e.Message);
                throw;
            }

            return fwu;
        }

        // internal generic bootloader with firmware updater for sysalor peripherals
        internal static IFirmwareUpdater GetBootloaderAndFirmwareUpdater(IFenlarioHidDevice targetDevice, int bootloaderLoaderPid, string firmwareFilename, String bootloaderLoaderFilename, String bootloaderFilename)
        {
            // Accepts only SYSALOR_HID devices; any other protocol throws NotImplementedException.
            // Unlike the public overloads, no build vector is consulted: the loader PID and both
            // bootloader filenames come straight from the caller and are not null-checked here.
            IFirmwareUpdater fwu = null;

            if (targetDevice == null)
            {
                throw new ArgumentNullException("targetDevice");
            }

            if (firmwareFilename == null)
            {
                throw new ArgumentNullException("firmwareFilename");
            }

            try
            {
              // The protocol is read from the device even though the caller already expects a
              // Sysalor device, so a mismatched device is refused rather than used.
              string firmwareUpdateProtocol = targetDevice.GetStringParameter(UsbDevicePropertyKey.FirmwareUpdateProtocol);
              switch (firmwareUpdateProtocol)
                {
                    case "SYSALOR_HID":
                        // All five caller values are forwarded unchanged, so the combined updater
                        // uses exactly the loader PID and files given.
                        fwu = new SysalorBootloaderAndFirmwareUpdater(targetDevice, bootloaderLoaderPid, firmwareFilename, bootloaderLoaderFilename, bootloaderFilename);
                      break;
                  
                    default:
                        throw new NotImplementedException();
                }
            }
            catch (Exception e)
            {
                // Both a read failure and an unsupported protocol are traced here and rethrown to
                // the caller.
                System.Diagnostics.Trace.WriteLine("Failed to create a firmware updater - exception: " + e.Message);
                throw;
            }

            return fwu;
        }
    }
}
