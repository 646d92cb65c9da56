using System;
using FwBuildVectorReader;

namespace FirmwareUpdateApi
{
    // The updaters the factory creates that this build does not hold yet: each refuses the update
    // (UpdateNotSupported) and says so when started.

    public abstract class UnsupportedFirmwareUpdater : IFirmwareUpdater
    {
        public event FirmwareUpdateProgressHandler ProgressChanged;

        public PreconditionStatusCode PreconditionStatus { get { return PreconditionStatusCode.UpdateNotSupported; } }
        public Version FirmwareFileVersion { get { return null; } }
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
        public int LibraryErrorCode { get { return 0; } }

        public bool StartUpdate()
        {
            ProgressChanged?.Invoke(0, FirmwareUpdateProgressStatus.Aborted, true, GetType().Name + " is not in this build");
            return false;
        }

        public void Dispose()
        {
        }
    }

    public class CsrOtaFirmwareUpdater : UnsupportedFirmwareUpdater
    {
        internal CsrOtaFirmwareUpdater(IDevice adapter, string firmwareFile, IOtaDevice target) { }
    }

    public class CsrUsbOtaFirmwareUpdater : UnsupportedFirmwareUpdater
    {
        internal CsrUsbOtaFirmwareUpdater(IDevice device, string firmwareFile, int targetProductId, byte protocolId) { }
    }

    public class CsrBleOtaFirmwareUpdater : UnsupportedFirmwareUpdater
    {
        internal CsrBleOtaFirmwareUpdater(IDevice adapter, string firmwareFile, byte[] btAddress, int zero, int connectionFlags) { }
    }
}
