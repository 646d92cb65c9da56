using System;
using FwBuildVectorReader;

namespace FirmwareUpdateApi
{
    /// <summary>Progress of an update; the last call has isCompleted set.</summary>
    public delegate void FirmwareUpdateProgressHandler(int percent, FirmwareUpdateProgressStatus status, bool isCompleted, string message);

    /// <summary>
    /// Updates the firmware of one device from one file. The preconditions are worked out when the
    /// updater is made; an updater runs one update.
    /// </summary>
    public interface IFirmwareUpdater : IDisposable
    {
        event FirmwareUpdateProgressHandler ProgressChanged;

        PreconditionStatusCode PreconditionStatus { get; }
        Version FirmwareFileVersion { get; }
        Version DeviceFirmwareVersion { get; }
        int LanguageCode { get; set; }
        int LanguagePackRegion { get; set; }
        int TunePackRegion { get; set; }
        FirmwareBuildVector BuildVectorInfo { get; }
        bool IsFirmwareUpToDate { get; }
        bool SkipSubtargetUpdateIfUpToDate { get; set; }
        bool CreateLogFile { get; set; }
        bool IsCustomDriverRequired { get; }
        bool IsAdminRightsRequiredForDriverInstallation { get; }
        bool AllowNoDockedHeadset { get; set; }
        bool HeadsetMustBeUndockedBeforeRecovery { get; }
        int LibraryErrorCode { get; }

        bool StartUpdate();
    }
}
