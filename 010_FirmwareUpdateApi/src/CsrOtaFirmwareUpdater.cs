/*
 * Sends a CSR DFU file to a wireless device as GN protocol writes to an over-the-air transport
 * unit, reached through an adapter IDevice. The constructor checks the file once (present, valid
 * to DfuApi, vendor and product id, version in its comment) and fixes PreconditionStatus.
 * StartUpdate runs once, reads the file and hands it to Transfer on a thread-pool task without
 * waiting. Transfer calls Connect, writes START with the protocol id and length, 200-byte DATA
 * packets and END, and reports through ProgressChanged, ending with one isCompleted call. The
 * subclasses pick the transport unit, and the Bluetooth low energy one connects first.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CsrCapled;
using CsrCapledGnp;
using DfuEngineWrapper;
using FwBuildVectorReader;

namespace FirmwareUpdateApi
{
    /// <summary>
    /// Updates a wireless device over the air, through a USB-to-wireless adapter: the CSR DFU file
    /// for the device goes in GN protocol writes to the adapter's over-the-air transport unit (start
    /// with the protocol and size, the data, the end), and the device runs it.
    /// </summary>
    public class CsrOtaFirmwareUpdater : IFirmwareUpdater, IDisposable
    {
        /// <summary>
        /// The vendor id the DFU file's header must give; SysalorFirmwareUpdater's DefaultVendorId
        /// has the same value.
        /// </summary>
        private const int FENLARIO_USB_VENDOR_ID = 0xB0E;
        /// <summary>
        /// Every packet of the transfer uses this command; protected so the Bluetooth low energy
        /// subclass's connect packet uses it too.
        /// </summary>
        protected const int GNP_OTA = 0x1A;
        private const byte GNP_OTA_START = 0x01;
        private const byte GNP_OTA_DATA = 0x02;
        private const byte GNP_OTA_END = 0x03;
        /// <summary>
        /// Image bytes per DATA packet, whose payload is then 201 bytes; a 450-byte image goes as
        /// 200, 200 and 50.
        /// </summary>
        private const int ChunkSize = 200;

        private IDevice adapter;
        private readonly string firmwareFile;
        private readonly int transportAddress;
        private readonly byte protocolId;
        private readonly int targetProductId;
        private PreconditionStatusCode preconditionStatus;
        private bool started;

        public event FirmwareUpdateProgressHandler ProgressChanged;

        /// <summary>
        /// A null target throws NullReferenceException while the arguments are built, before the
        /// adapter and file checks of the other constructor run.
        /// </summary>
        internal CsrOtaFirmwareUpdater(IDevice adapter, string firmwareFile, IOtaDevice target)
            : this(adapter, firmwareFile, (ushort)VendorId.CsrAsynchronous, (byte)FirmwareUpdateProtocolId.Ota, target.FirmwareUpdateModeProductId)
        {
        }

        /// <param name="targetProductId">The device's firmware update mode product id, that the file must be for; 0 for any.</param>
        protected CsrOtaFirmwareUpdater(IDevice adapter, string firmwareFile, int transportAddress, byte protocolId, int targetProductId)
        {
            if (adapter == null) throw new ArgumentNullException("adapter");
            if (firmwareFile == null) throw new ArgumentNullException("firmwareFile");

            this.adapter = adapter;
            this.firmwareFile = firmwareFile;
            this.transportAddress = transportAddress;
            this.protocolId = protocolId;
            this.targetProductId = targetProductId;
            Initialize();
        }

        public PreconditionStatusCode PreconditionStatus { get { return preconditionStatus; } }
        public Version FirmwareFileVersion { get; private set; }
        /// <summary>
        /// With no device version and IsFirmwareUpToDate false, no version comparison happens and
        /// any file that passes Initialize is sent.
        /// </summary>
        public Version DeviceFirmwareVersion { get { return null; } }
        public int LanguageCode { get; set; }
        public int LanguagePackRegion { get; set; }
        public int TunePackRegion { get; set; }
        public FirmwareBuildVector BuildVectorInfo { get { return null; } }
        public bool IsFirmwareUpToDate { get { return false; } }
        public bool SkipSubtargetUpdateIfUpToDate { get; set; }
        public bool CreateLogFile { get; set; }
        public bool IsCustomDriverRequired { get { return false; } }
        public bool IsAdminRightsRequiredForDriverInstallation { get { return false; } }
        public bool AllowNoDockedHeadset { get; set; }
        public bool HeadsetMustBeUndockedBeforeRecovery { get { return false; } }
        public int LibraryErrorCode { get; private set; }

        public bool StartUpdate()
        {
            if (started)
            {
                preconditionStatus = PreconditionStatusCode.ExecuteMethodCanOnlyBeCalledOnce;
                TriggerProgressChanged(0, FirmwareUpdateProgressStatus.Aborted, true, "New instance required to start firmware update again");
                return false;
            }
            // Set before the precondition test, so a call refused for preconditions still uses up
            // the instance.
            started = true;

            if (preconditionStatus != PreconditionStatusCode.Ok)
            {
                TriggerProgressChanged(0, FirmwareUpdateProgressStatus.Aborted, true, "Preconditions are not fulfilled");
                return false;
            }

            // Read on the caller's thread; an exception from File.ReadAllBytes reaches the caller
            // of StartUpdate, with started already true.
            byte[] image = File.ReadAllBytes(firmwareFile);
            // The task is not awaited: true means the transfer was started, and its result arrives
            // only through ProgressChanged, raised on a thread-pool thread.
            Task.Run(() => Transfer(image));
            return true;
        }

        /// <summary>Makes the wireless connection to the device, where the transport needs one.</summary>
        protected virtual void Connect(IDevice adapter, int transportAddress)
        {
        }

        private void Transfer(byte[] image)
        {
            try
            {
                // Any exception from Connect lands in the catch below, so no START packet is sent.
                Connect(adapter, transportAddress);
                // START payload is 0x01, the protocol id and BitConverter's four length bytes in
                // machine byte order; a 1000-byte image with protocol id 7 gives 01 07 E8 03 00 00
                // on a little-endian machine.
                adapter.SendGnpWritePacket(transportAddress, GNP_OTA, new[] { GNP_OTA_START, protocolId }.Concat(BitConverter.GetBytes(image.Length)).ToArray());
                for (int offset = 0; offset < image.Length; offset += ChunkSize)
                {
                    byte[] chunk = image.Skip(offset).Take(ChunkSize).ToArray();
                    adapter.SendGnpWritePacket(transportAddress, GNP_OTA, new[] { GNP_OTA_DATA }.Concat(chunk).ToArray());
                    // Integer percent after each chunk: a 450-byte image reports 44, 88, then 100.
                    // An empty image sends START and END with no DATA packet and no division.
                    TriggerProgressChanged(100 * (offset + chunk.Length) / image.Length, FirmwareUpdateProgressStatus.FwDownload, false, "Updating firmware");
                }
                adapter.SendGnpWritePacket(transportAddress, GNP_OTA, new[] { GNP_OTA_END });
            }
            catch (Exception e)
            {
                // Exceptions from ProgressChanged handlers raised inside the loop also land here
                // and end the transfer as CommunicationError.
                Trace.WriteLine("Over-the-air transfer failed: " + e.Message);
                adapter = null;
                TriggerProgressChanged(0, FirmwareUpdateProgressStatus.CommunicationError, true, "Update failed");
                return;
            }
            adapter = null;
            // Reported as soon as END is written; nothing here waits for the device to apply the
            // image.
            TriggerProgressChanged(100, FirmwareUpdateProgressStatus.Completed, true, "Update completed");
        }

        /// <summary>
        /// Checks in order and stops at the first failure; FirmwareFileVersion is set only when
        /// every check passes.
        /// </summary>
        private void Initialize()
        {
            if (!File.Exists(firmwareFile))
            {
                preconditionStatus = PreconditionStatusCode.FirmwareFileNotFound;
                return;
            }

            string comment = "";
            int vid = 0;
            int pid = 0;
            int status = 0;
            using (var dfuApi = new DfuApi())
            {
                if (!dfuApi.IsDFUFileValid(firmwareFile, ref comment, ref vid, ref pid, ref status))
                {
                    // LibraryErrorCode is set only here, to DfuApi's status.
                    LibraryErrorCode = status;
                    preconditionStatus = PreconditionStatusCode.InvalidDfuFile;
                    return;
                }
            }

            // A targetProductId of 0 skips the product id test; the vendor id is always tested.
            if (vid != FENLARIO_USB_VENDOR_ID || (targetProductId != 0 && pid != targetProductId))
            {
                preconditionStatus = PreconditionStatusCode.WrongDfuFile;
                return;
            }

            string[] fields = comment.Split(' ');
            Version version;
            // The comment must begin "1 " and its second space-separated field must parse as a
            // Version: "1 2.10.0 build" gives 2.10.0, while "1  2.10.0" fails because fields[1] is
            // empty.
            if (!comment.StartsWith("1 ") || fields.Length < 2 || !Version.TryParse(fields[1], out version))
            {
                preconditionStatus = PreconditionStatusCode.InvalidDfuCommentFormat;
                return;
            }

            FirmwareFileVersion = version;
            preconditionStatus = PreconditionStatusCode.Ok;
        }

        private void TriggerProgressChanged(int percent, FirmwareUpdateProgressStatus status, bool isCompleted, string msg)
        {
            // Copied to a local so a handler removed between the null test and the call cannot
            // leave a null delegate to invoke.
            FirmwareUpdateProgressHandler handler = ProgressChanged;
            if (handler != null)
            {
                handler(percent, status, isCompleted, msg);
            }
        }

        public void Dispose()
        {
            // Transfer reads this field for each packet, so disposing during a transfer makes the
            // next send throw, which Transfer reports as CommunicationError.
            adapter = null;
        }
    }

    /// <summary>Updates a device over the air through the USB over-the-air transport of the device itself.</summary>
    public class CsrUsbOtaFirmwareUpdater : CsrOtaFirmwareUpdater
    {
        /// <summary>
        /// Takes targetProductId before protocolId, the reverse of the base constructor, and uses
        /// the USB over-the-air transport unit address.
        /// </summary>
        internal CsrUsbOtaFirmwareUpdater(IDevice device, string firmwareFile, int targetProductId, byte protocolId)
            : base(device, firmwareFile, (ushort)VendorId.UsbOtaTransport, protocolId, targetProductId)
        {
        }
    }

    /// <summary>
    /// Updates a Bluetooth low energy device over the air through the adapter, which first connects
    /// to the device at its Bluetooth address.
    /// </summary>
    public class CsrBleOtaFirmwareUpdater : CsrOtaFirmwareUpdater
    {
        private const byte GNP_OTA_CONNECT = 0x04;
        private readonly byte[] btAddress;
        private readonly int connectionFlags;

        /// <summary>
        /// The base constructor, and with it the file checks, runs before btAddress is tested for
        /// null.
        /// </summary>
        internal CsrBleOtaFirmwareUpdater(IDevice adapter, string firmwareFile, byte[] btAddress, int targetProductId, int connectionFlags)
            : base(adapter, firmwareFile, (ushort)VendorId.CsrAsynchronous, (byte)FirmwareUpdateProtocolId.Ota, targetProductId)
        {
            if (btAddress == null) throw new ArgumentNullException("btAddress");

            this.btAddress = btAddress;
            this.connectionFlags = connectionFlags;
        }

        protected override void Connect(IDevice adapter, int transportAddress)
        {
            // Connect payload is 0x04, the address bytes as given, then the low byte of
            // connectionFlags; a 6-byte address gives 8 bytes, and flags 0x1FF are sent as 0xFF.
            adapter.SendGnpWritePacket(transportAddress, GNP_OTA, new[] { GNP_OTA_CONNECT }.Concat(btAddress).Concat(new[] { (byte)connectionFlags }).ToArray());
        }
    }
}
