/*
 * Chooses and builds the firmware updater object for a connected device. The three
 * GetFirmwareUpdater overloads switch on the protocol id the device reports, construct the
 * matching updater, and trace then rethrow any failure. For the Sysalor protocol they may replace
 * the plain updater with a combined bootloader-and-firmware updater after inspecting the build
 * vector. The over-the-air methods send two GNP identify queries, one for the supported update
 * protocols and one for the DFU product id, and report failures through the ReturnCode out
 * parameter instead of exceptions. The Bluetooth LE variant checks only the adapter's update-mode
 * product id before building its updater.
 */
using System;
using System.Diagnostics;
using System.Linq;
using CsrCapled;
using CsrCapledGnp;

namespace FirmwareUpdateApi
{
    public static class FirmwareUpdaterFactory
    {
        /// <summary>
        /// GNP identify command code, sent as the command argument of SendGnpReadPacket; the
        /// sub-command below travels as the single payload byte.
        /// </summary>
        private const int GNP_IDENT_CMD = 0x02;
        /// <summary>
        /// Identify sub-command for the DFU product id; the OTA methods read the reply's bytes 1
        /// and 2 as that id, low byte first.
        /// </summary>
        private const int GNP_IDENT_GET_DFU_PID = 0x13;
        /// <summary>
        /// Identify sub-command for the supported update protocols; a valid reply echoes this value
        /// at index 0 and lists protocol ids after it.
        /// </summary>
        private const int GNP_IDENT_FWU_PROTOCOL = 0x14;

        #region GetFirmwareUpdater

        /// <summary>
        /// returns the proper firmware updater based on the target device firmware update protocol id
        /// </summary>
        /// <param name="targetDevice"></param>
        /// <param name="firmwareFilename"></param>
        /// <returns></returns>
        public static IFirmwareUpdater GetFirmwareUpdater(IDevice targetDevice, string firmwareFilename)
        {
            IFirmwareUpdater fwUpdater = null;
			
			// factory preconditions
            if (targetDevice == null)
            {
                // These argument checks sit before the try block, so their exceptions reach the
                // caller without being traced.
                throw new ArgumentNullException("targetDevice");
            }

            if (firmwareFilename == null)
            {
                throw new ArgumentNullException("firmwareFilename");
            }

            // Any exception from the switch is traced and rethrown, including constructor failures
            // and NotImplementedException for unknown ids. Every case either assigns a new updater
            // or throws, so a normal return is never null.
            try
            {
                // The device reports its protocol as an int, so each case casts the enum member to
                // int for the comparison.
                switch (targetDevice.FirmwareUpdateProtocolId)
                {
                    case (int)FirmwareUpdateProtocolId.Csr:
                        fwUpdater = new CsrFirmwareUpdater(targetDevice, firmwareFilename);
                        break;

                    case (int)FirmwareUpdateProtocolId.Sysalor:
                        fwUpdater = new SysalorFirmwareUpdater(targetDevice, firmwareFilename);

                        // during firmware update of device we support updating bootloader,firmware and bootloader+firmware
                        bool oldFlag = fwUpdater.SkipSubtargetUpdateIfUpToDate;
                        // PreconditionStatus is read with SkipSubtargetUpdateIfUpToDate forced on,
                        // and the saved value is restored immediately afterwards. The caller
                        // therefore gets the updater with the flag unchanged.
                        fwUpdater.SkipSubtargetUpdateIfUpToDate = true;

                        var myStatus = fwUpdater.PreconditionStatus;

                        // reset the old flag
                        fwUpdater.SkipSubtargetUpdateIfUpToDate = oldFlag;

                        // Only a Match or NoMatch status can lead to the combined updater; any
                        // other status keeps the plain Sysalor updater.
                        if (myStatus == PreconditionStatusCode.Match || myStatus == PreconditionStatusCode.NoMatch)
                        {
                            // if it's a bootloader update candidate, but doesn't have the "old bootloader" version in it

                            if (fwUpdater.BuildVectorInfo.BootloaderUpdateThresholdVersion != null &&
                                (fwUpdater.DeviceFirmwareVersion < fwUpdater.BuildVectorInfo.BootloaderUpdateThresholdVersion))
                            {
                                // The swap needs both a threshold below the device version test
                                // and SSP plus SST content in the build vector. Example: threshold
                                // 2.0 and device 1.5 passes the test, while a null threshold or a
                                // device at 2.0 keeps the plain updater. The first updater is
                                // disposed before it is replaced.
                                if (fwUpdater.BuildVectorInfo.FirmwareFiles.Any(file => file.ContentId == FwBuildVectorReader.FirmwareBuildVector.ContentID.SSP) &&
                                    fwUpdater.BuildVectorInfo.FirmwareFiles.Any(file => file.ContentId == FwBuildVectorReader.FirmwareBuildVector.ContentID.SST))
                                {
                                    fwUpdater.Dispose();
                                    fwUpdater = new SysalorBootloaderAndFirmwareUpdater(targetDevice, firmwareFilename);
                                }
                            }
                        }
                        break;

                    case (int)FirmwareUpdateProtocolId.StmOld:
                        fwUpdater = new StmFirmwareUpdater(targetDevice, firmwareFilename);
                        break;

                    case (int)FirmwareUpdateProtocolId.SygmaStm:
                        fwUpdater = new TridentFirmwareUpdater(targetDevice, firmwareFilename);
                        break;

					case (int)FirmwareUpdateProtocolId.Trident:
                        fwUpdater = new NewTridentFirmwareUpdater(targetDevice, firmwareFilename);
                        break;

                    case (int)FirmwareUpdateProtocolId.XtremeMobility:
                        // Conexant FWU class
                        fwUpdater = new ConexantFirmwareUpdater(targetDevice, firmwareFilename);
                        break;

                    case (int)FirmwareUpdateProtocolId.CsrStm:
                        // Csr -> STM FWU class
                        fwUpdater = new CsrStmFirmwareUpdater(targetDevice, firmwareFilename);
                        break;

                    case (int)FirmwareUpdateProtocolId.CphAdvance:
                        fwUpdater = new CphAdvanceFirmwareUpdater(targetDevice, firmwareFilename);
                        break;

                    default:
                        // An unknown protocol id lands here; the catch below traces it and
                        // rethrows it.
                        throw new NotImplementedException();
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine("Failed to create a firmware updater - exception: " + e.Message);

                // A bare throw rethrows the original exception with its stack trace, after the
                // message is written to the trace output.
                throw;
            }

            return fwUpdater;
        }

        /// <summary>
        /// Gets the firmware updater - OTA
        /// </summary>
        /// <param name="usbToWirelessAdapterDevice">A usb to wireless adapter device</param>
        /// <param name="firmwareFilename">OTA firmware file</param>
        /// <param name="targetProductId">The target device's product Id</param>
        /// <param name="targetDevice">the target device</param>
        /// <param name="rc">sets the return code</param>
        /// <returns>the firmware updater object</returns>
        public static IFirmwareUpdater GetOverTheAirFirmwareUpdater(
            IDevice usbToWirelessAdapterDevice,
            string firmwareFilename,
            int targetProductId,
            IOtaDevice targetDevice,
            out ReturnCode rc)
        {
            // rc stays Success only when an updater is returned. Every null return below first
            // sets a specific failure code.
            rc = ReturnCode.Success;

            // factory preconditions
            if (usbToWirelessAdapterDevice == null)
            {
                throw new ArgumentNullException("usbToWirelessAdapterDevice");
            }

            if (string.IsNullOrEmpty(firmwareFilename))
            {
                // Unlike GetFirmwareUpdater, this method also rejects an empty file name, not just
                // null.
                throw new ArgumentException("firmwareFilename is invalid");
            }

            // check to see if the usb-to-wireless adapter supports firmware update OTA
            try
            {
                // The first query goes to the adapter itself under the CsrAsynchronous vendor id
                // and asks which update protocols it supports.
                byte[] buffer = usbToWirelessAdapterDevice.SendGnpReadPacket(
                                                            (ushort) (VendorId.CsrAsynchronous),
                                                            GNP_IDENT_CMD,
                                                            new []{(byte) GNP_IDENT_FWU_PROTOCOL});

                // A reply shorter than two bytes or without the echoed sub-command at index 0
                // counts as no OTA support. Example: a valid reply looks like {0x14, p1, p2, ...}.
                if (buffer.Length < 2 || buffer[0] != GNP_IDENT_FWU_PROTOCOL)
                {
                    rc = ReturnCode.TargetDeviceDoesNotSupportOtaFwu;
                    return null;
                }

                bool wireless = false;
                // check if one of the supported protocols is OTA
                for (int i = 1; i < buffer.Length; i++)
                {
                    // The scan starts at index 1 so the echoed sub-command byte is never mistaken
                    // for a protocol id.
                    if (buffer[i] == (byte)FirmwareUpdateProtocolId.Ota)
                    {
                        wireless = true;
                        break;
                    }
                }

                if (!wireless)
                {
                    rc = ReturnCode.TargetDeviceDoesNotSupportOtaFwu;
                    return null;
                }
            }
            catch (Exception e)
            {
                // Any exception during the protocol query is reported as TargetDeviceNotConnected.
                // A failure in the second query maps to UnexpectedException instead.
                rc = ReturnCode.TargetDeviceNotConnected;
                Trace.WriteLine("Failed to create a firmware updater - exception: " + e.Message);

                return null;
            }
            
            // check to see if the connected target device supports firmware update via OTA, which it should
            // only if it's WT/WH MLC device
            try
            {
                // The second query asks the adapter for the DFU product id of the device behind it
                // and compares it with the caller's targetProductId.
                byte[] buffer = usbToWirelessAdapterDevice.SendGnpReadPacket(
                                                            (ushort) (VendorId.CsrAsynchronous), 
                                                            GNP_IDENT_CMD,
                                                            new[] {(byte) GNP_IDENT_GET_DFU_PID});

                // because the second byte is the LSB and third MSB
                if (buffer[1] + 0x100 * buffer[2] != targetProductId)
                {
                    // Example: a reply {0x13, 0x76, 0x09} gives 0x76 + 0x100 * 0x09 = 0x976. A
                    // reply shorter than three bytes throws on indexing and ends in the catch
                    // below.
                    rc = ReturnCode.TargetDeviceDoesNotMatchProductId;
                    return null;
                }
            }
            catch (Exception e)
            {
                rc = ReturnCode.UnexpectedException;
                Trace.WriteLine("Failed to create a firmware updater - exception: " + e.Message);

                return null;
            }

            // The updater receives the adapter, the file and targetDevice; targetProductId is used
            // only for the check above.
            return new CsrOtaFirmwareUpdater(usbToWirelessAdapterDevice, firmwareFilename, targetDevice);
        }

        /// <summary>
        /// Runs the same two identify checks as the adapter-based OTA method, but sends them to the
        /// device itself under the UsbOtaTransport vendor id. On success it builds an updater that
        /// also receives the product id and the UsbOta protocol byte.
        /// </summary>
        public static IFirmwareUpdater GetUsbOverTheAirFirmwareUpdater(
            IDevice device,
            string firmwareFilename,
            int targetProductId,
                out ReturnCode rc)
        {
            rc = ReturnCode.Success;

            // factory preconditions
            if (device == null)
            {
                throw new ArgumentNullException("device");
            }

            if (string.IsNullOrEmpty(firmwareFilename))
            {
                throw new ArgumentException("firmwareFilename is invalid");
            }

            // check to see if the device supports OTA fwu
            try
            {
                // Asks the device which update protocols it supports; the reply layout is checked
                // exactly as in the adapter-based method.
                byte[] buffer = device.SendGnpReadPacket(
                                            (ushort) (VendorId.UsbOtaTransport),
                                            GNP_IDENT_CMD,
                                            new[] {(byte) GNP_IDENT_FWU_PROTOCOL});

                // A reply that is too short or lacks the echoed sub-command returns null with
                // TargetDeviceDoesNotSupportOtaFwu.
                if (buffer.Length < 2 || buffer[0] != GNP_IDENT_FWU_PROTOCOL)
                {
                    rc = ReturnCode.TargetDeviceDoesNotSupportOtaFwu;
                    return null;
                }

                bool wireless = false;
                // check if one of the supported protocols is OTA
                for (int i = 1; i < buffer.Length; i++)
                {
                    if (buffer[i] == (byte)FirmwareUpdateProtocolId.Ota)
                    {
                        wireless = true;
                        break;
                    }
                }

                if (!wireless)
                {
                    rc = ReturnCode.TargetDeviceDoesNotSupportOtaFwu;
                    return null;
                }
            }
            catch (Exception e)
            {
                // Any exception from the first query is reported as TargetDeviceNotConnected, with
                // the message written to the trace output.
                rc = ReturnCode.TargetDeviceNotConnected;
                Trace.WriteLine("Failed to create a firmware updater - exception: " + e.Message);

                return null;
            }

            // check if the device matches DFU PID 
            try
            {
                // Reads the DFU product id from the device; bytes 1 and 2 are combined low byte
                // first before the comparison.
                byte[] buffer = device.SendGnpReadPacket(
                                                    (ushort) (VendorId.UsbOtaTransport),
                                                    GNP_IDENT_CMD,
                                                    new[] {(byte) GNP_IDENT_GET_DFU_PID});

                // because the second byte is the LSB and third MSB
                if (buffer[1] + 0x100 * buffer[2] != targetProductId)
                {
                    // A mismatch is a normal outcome reported through rc, not an exception.
                    rc = ReturnCode.TargetDeviceDoesNotMatchProductId;
                    return null;
                }
            }
            catch (Exception e)
            {
                rc = ReturnCode.UnexpectedException;
                Trace.WriteLine("Failed to create a firmware updater - exception: " + e.Message);
                return null;
            }

            // The protocol byte passed here is UsbOta, while the capability check above searched
            // the reply for the Ota id.
            return new CsrUsbOtaFirmwareUpdater(device, firmwareFilename, targetProductId, (byte)FirmwareUpdateProtocolId.UsbOta);
        }

        /// <summary>
        /// Builds a Bluetooth LE OTA updater without querying the adapter. The only device check is
        /// the adapter's update-mode product id.
        /// </summary>
        public static IFirmwareUpdater GetBluetoothLeOverTheAirFirmwareUpdater(
            IDevice usbToWirelessAdapterDevice,
            string firmwareFilename,
            byte[] btAddress,
            int connectionFlags,
            out ReturnCode rc)
        {
            rc = ReturnCode.Success;

            // factory preconditions
            if (usbToWirelessAdapterDevice == null)
            {
                throw new ArgumentNullException("usbToWirelessAdapterDevice");
            }

            if (string.IsNullOrEmpty(firmwareFilename))
            {
                throw new ArgumentException("firmwareFilename is missing");
            }

            // Any adapter whose FirmwareUpdateModeProductId is not 0x976 gets a null result with
            // UnsupportedWirelessAdapter.
            if (usbToWirelessAdapterDevice.FirmwareUpdateModeProductId != 0x976)
            {
                rc = ReturnCode.UnsupportedWirelessAdapter;
                return null;
            }

            // btAddress and connectionFlags are passed through unchecked, together with a literal
            // 0 argument.
            return new CsrBleOtaFirmwareUpdater(usbToWirelessAdapterDevice, firmwareFilename, btAddress, 0,
                connectionFlags);
        }

        /// <summary>
        /// returns the proper firmware updater based on the target device firmware update protocol id.
        /// Works in a firmware update mode only.
        /// </summary>
        /// <param name="targetDevice"></param>
        /// <param name="firmwareFilename"></param>
        /// <returns></returns>
        public static IFirmwareUpdater GetFirmwareUpdater(IRecoverableDevice targetDevice, string firmwareFilename)
        {
            // Overload for recoverable devices in firmware update mode. It offers the same
            // protocol set as the IDevice overload, but its Sysalor decision differs.
            IFirmwareUpdater fwUpdater = null;

            // factory preconditions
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
                // Exceptions from this switch are traced and rethrown exactly as in the IDevice
                // overload.
                switch (targetDevice.FirmwareUpdateProtocolId)
                {
                    case (int)FirmwareUpdateProtocolId.Csr:
                        fwUpdater = new CsrFirmwareUpdater(targetDevice, firmwareFilename);
                        break;

                    case (int)FirmwareUpdateProtocolId.Sysalor:
                        // Here the flag is not toggled and only a Match status counts. A combined
                        // update is chosen by a nonzero BootloaderLoaderPid instead of a version
                        // threshold.
                        fwUpdater = new SysalorFirmwareUpdater(targetDevice, firmwareFilename);

                        // in the case of DFU mode we support either a bootloader only update or a bootloader+firmware
                        // in the case that a bootloader+firmware update option not available, we will go into a
                        // bootloader only update (that's the currently implemented in the above updater class)

                        if (fwUpdater.PreconditionStatus ==
                            PreconditionStatusCode.Match)   // matches a DFU mode mask
                        {
                            // if it's a bootloader update candidate
                            if (fwUpdater.BuildVectorInfo.BootloaderLoaderPid != 0)
                            {
                                // the combo update requires both a bootloader only and a bootloader+fw image in the build vector
                                if (fwUpdater.BuildVectorInfo.FirmwareFiles.Any(file => file.ContentId == FwBuildVectorReader.FirmwareBuildVector.ContentID.SSP) &&
                                    fwUpdater.BuildVectorInfo.FirmwareFiles.Any(file => file.ContentId == FwBuildVectorReader.FirmwareBuildVector.ContentID.SST))
                                {
                                    // The combined updater still needs both SSP and SST content.
                                    // Otherwise the bootloader-only Sysalor updater built above is
                                    // returned.
                                    fwUpdater.Dispose();
                                    fwUpdater = new SysalorBootloaderAndFirmwareUpdater(targetDevice, firmwareFilename);
                                }
                            }
                        }
                        break;

                    case (int)FirmwareUpdateProtocolId.StmOld:
                        fwUpdater = new StmFirmwareUpdater(targetDevice, firmwareFilename);
                        break;

                    case (int)FirmwareUpdateProtocolId.SygmaStm:
                        fwUpdater = new TridentFirmwareUpdater(targetDevice, firmwareFilename);
                        break;

                    case (int)FirmwareUpdateProtocolId.Trident:
                        fwUpdater = new NewTridentFirmwareUpdater(targetDevice, firmwareFilename);
                        break;

                    case (int)FirmwareUpdateProtocolId.XtremeMobility:
                        fwUpdater = new ConexantFirmwareUpdater(targetDevice, firmwareFilename);
                        break;

                    case (int)FirmwareUpdateProtocolId.CsrStm:
                        // Csr -> STM FWU class
                        fwUpdater = new CsrStmFirmwareUpdater(targetDevice, firmwareFilename);
                        break;

                    case (int)FirmwareUpdateProtocolId.CphAdvance :
                        fwUpdater = new CphAdvanceFirmwareUpdater(targetDevice, firmwareFilename);
                        break;

                    default:
                        // Ids with no case here throw NotImplementedException, which the catch
                        // traces and rethrows.
                        throw new NotImplementedException();
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine("Failed to create a firmware updater - exception: " + e.Message);

                throw;
            }

            return fwUpdater;
        }

        /// <summary>
        /// returns the proper firmware updater based on the target device firmware update protocol id.
        /// Supports protocols for the initial device mode (normal/fwu) only.
        /// </summary>
        /// <param name="targetDevice"></param>
        /// <param name="firmwareFilename"></param>
        /// <returns></returns>
        internal static IFirmwareUpdater GetFirmwareUpdater(
            IDevice targetDevice, 
            string firmwareFilename, 
            Action dfuModeAction)
        {
            // Internal overload that passes dfuModeAction to each updater constructor. Only the
            // Csr, CsrStm and CphAdvance protocols are handled here.
            IFirmwareUpdater fwUpdater = null;

            // factory preconditions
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
                // Sysalor, STM, Trident, Conexant and any other id fall to the default case and
                // throw. Callers needing those protocols must use the public overloads.
                switch (targetDevice.FirmwareUpdateProtocolId)
                {
                    case (int)FirmwareUpdateProtocolId.Csr:
                        fwUpdater = new CsrFirmwareUpdater(targetDevice, firmwareFilename, dfuModeAction);
                        break;

                    case (int)FirmwareUpdateProtocolId.CsrStm:
                        // Csr -> STM FWU class
                        fwUpdater = new CsrStmFirmwareUpdater(targetDevice, firmwareFilename, dfuModeAction);
                        break;

                    case (int)FirmwareUpdateProtocolId.CphAdvance:
                        fwUpdater = new CphAdvanceFirmwareUpdater(targetDevice, firmwareFilename, dfuModeAction);
                        break;

                    default:
                        // The exception is traced and rethrown by the catch block, so callers see
                        // NotImplementedException directly.
                        throw new NotImplementedException();
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine("Failed to create a firmware updater - exception: " + e.Message);

                throw;
            }

            return fwUpdater;
        }
       #endregion

        #region Nested type: ReturnCode

        /// <summary>
        /// Outcome codes for the OTA factory methods, returned through their out parameter. Success
        /// is the first member and therefore the enum's default value.
        /// </summary>
        public enum ReturnCode
        {
            Success,
            /// <summary>
            /// Set only by the Bluetooth LE method when the adapter's update-mode product id is not
            /// 0x976.
            /// </summary>
            UnsupportedWirelessAdapter,
            /// <summary>
            /// Set when the first identify query, the supported-protocol query, throws.
            /// </summary>
            TargetDeviceNotConnected,
            /// <summary>
            /// Set when the protocol reply is malformed or does not list the Ota protocol id.
            /// </summary>
            TargetDeviceDoesNotSupportOtaFwu,
            /// <summary>
            /// Set when the DFU product id read from the reply differs from the requested
            /// targetProductId.
            /// </summary>
            TargetDeviceDoesNotMatchProductId,
            /// <summary>
            /// Set when the DFU product id query throws, including when its reply is too short to
            /// index.
            /// </summary>
            UnexpectedException
        } ;

        #endregion

    }
}
