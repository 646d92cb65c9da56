/*
 * Loads a build-vector package through BuildVectorInfo and flattens its per-target file tables
 * into one list of FirmwareFileInfo, each tagged by content, target and subtarget.
 * BuildVectorReader.Load loads the info before building the vector, because the constructor reads
 * the info's tables as they stand. The list is built in four passes: target-sorted files mapped by
 * Kind, language-specific headset files, language packs, then CompleteFw copies of some firmware
 * entries. Version, bootloader and USB pid queries go straight to the loaded info.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FwuInterface;

namespace FwBuildVectorReader
{
    /// <summary>Reads a build-vector package (a zip file with info.xml and the firmware files).</summary>
    public static class BuildVectorReader
    {
        /// <summary>Unpacks the package into the folder (cleared first) and reads its info.xml.</summary>
        public static FirmwareBuildVector Load(string zipFilename, string unpackFolderPath)
        {
            var info = new BuildVectorInfo();
            info.Load(zipFilename, unpackFolderPath);
            return new FirmwareBuildVector(info);
        }
    }

    /// <summary>A build vector: its versions, the USB product ids it is for, and its firmware files.</summary>
    public class FirmwareBuildVector
    {
        /// <summary>
        /// FirmwareUpdate and IsrFw share Firmware's value, so they compare equal to it, and
        /// ToString on that value may give any of the three names.
        /// </summary>
        public enum ContentID
        {
            Firmware,
            GUI,
            LanguagePack,
            /// <summary>The bootloader image.</summary>
            SSP,
            /// <summary>The bootloader loader image, that brings the bootloader with it.</summary>
            SST,
            FirmwareUpdate = Firmware,
            IsrFw = Firmware
        }

        public enum TargetID
        {
            Base,
            Headset,
            Dongle,
            ManifestedPatch,
            /// <summary>The complete firmware image of the device the vector is for, whichever target that is.</summary>
            CompleteFw,
            /// <summary>
            /// AFH shares Headset's value, so a filter on TargetID.Headset also matches AFH.
            /// </summary>
            AFH = Headset
        }

        public enum SubtargetID
        {
            None,
            Bluecore,
            InternalFlash,
            ExternalFlash
        }

        public class FirmwareFileInfo
        {
            public ContentID ContentId { get; set; }
            public TargetID TargetId { get; set; }
            public SubtargetID SubtargetId { get; set; }
            /// <summary>
            /// LanguageId is set only for language-specific headset files and their CompleteFw
            /// copies, and RegionId only for language packs. Both stay null everywhere else.
            /// </summary>
            public int? LanguageId { get; set; }
            public int? RegionId { get; set; }
            public Version Version { get; set; }
            public string Filename { get; set; }
        }

        private readonly BuildVectorInfo info;

        /// <summary>The build vector as the earlier reader read it.</summary>
        public FirmwareBuildVector(BuildVectorInfo info)
        {
            this.info = info;
            var files = new List<FirmwareFileInfo>();
            foreach (var file in info.FirmwareFiles.Values)
            {
                // Kind returns null for targets it does not map, and the files of those targets
                // are dropped from the list.
                var kind = Kind(file.TargetId);
                if (kind != null)
                {
                    files.Add(new FirmwareFileInfo { ContentId = kind.Item1, TargetId = kind.Item2, SubtargetId = kind.Item3, Version = file.Version, Filename = file.Filename });
                }
            }
            // Every language-specific file is tagged as headset Bluecore firmware, with no look at
            // a target of its own.
            files.AddRange(info.LanguageSpecificFirmwareFiles.Values.Select(file => new FirmwareFileInfo
            {
                ContentId = ContentID.Firmware,
                TargetId = TargetID.Headset,
                SubtargetId = SubtargetID.Bluecore,
                LanguageId = file.LanguageId,
                Version = file.Version,
                Filename = file.Filename
            }));
            // Packs without a file name are skipped, and the pack's region code goes into
            // RegionId.
            files.AddRange(info.LanguagePacks.Values.Where(pack => pack.LanguagePackFilename != null).Select(pack => new FirmwareFileInfo
            {
                ContentId = ContentID.LanguagePack,
                TargetId = TargetID.Base,
                SubtargetId = SubtargetID.InternalFlash,
                RegionId = pack.RegionCode,
                Version = pack.LanguagePackVersion,
                Filename = pack.LanguagePackFilename
            }));
            // Copies each Firmware entry that is for Bluecore or for the dongle, retagged as
            // CompleteFw with the same file. Example: Headset maps to (Firmware, Headset,
            // Bluecore) and Dongle to (Firmware, Dongle, None), so both get a CompleteFw twin,
            // while a Base internal flash entry does not. ToList is needed because the query reads
            // the same list that AddRange adds to. Enumerating a list while it grows throws
            // InvalidOperationException.
            files.AddRange(files.Where(file => file.ContentId == ContentID.Firmware && (file.SubtargetId == SubtargetID.Bluecore || file.TargetId == TargetID.Dongle)).Select(file => new FirmwareFileInfo
            {
                ContentId = file.ContentId,
                TargetId = TargetID.CompleteFw,
                SubtargetId = file.SubtargetId,
                LanguageId = file.LanguageId,
                Version = file.Version,
                Filename = file.Filename
            }).ToList());
            // Set once here; the private setter keeps outside code from replacing the list.
            FirmwareFiles = files;
        }

        public IEnumerable<FirmwareFileInfo> FirmwareFiles { get; private set; }
        public Version MainVersion { get { return info.MainVersion; } }
        public Version BootloaderUpdateThresholdVersion { get { return info.BootloaderUpdateThresholdVersion; } }
        public int BootloaderLoaderPid { get { return info.BootloaderLoaderPid; } }
        /// <summary>
        /// True when the info holds any language-specific file; the second pass turned each of
        /// these into a headset entry.
        /// </summary>
        public bool HasLanguageSpecificFirmwareFiles { get { return info.LanguageSpecificFirmwareFiles.Count > 0; } }

        public bool IsUsbPidSupported(int pid)
        {
            return info.IsUsbPidSupported(pid);
        }

        /// <summary>The content, target and subtarget of a file the earlier reader sorted by target.</summary>
        private static Tuple<ContentID, TargetID, SubtargetID> Kind(BuildVectorInfo.TargetID target)
        {
            // Example: Graphics maps to (GUI, Base, InternalFlash) and Bootloader to (SSP, Base,
            // None). Any target not listed falls to null.
            switch (target)
            {
                case BuildVectorInfo.TargetID.Base: return Tuple.Create(ContentID.Firmware, TargetID.Base, SubtargetID.InternalFlash);
                case BuildVectorInfo.TargetID.BaseExtFlash: return Tuple.Create(ContentID.Firmware, TargetID.Base, SubtargetID.ExternalFlash);
                case BuildVectorInfo.TargetID.BaseBluetooth: return Tuple.Create(ContentID.Firmware, TargetID.Base, SubtargetID.Bluecore);
                case BuildVectorInfo.TargetID.Headset: return Tuple.Create(ContentID.Firmware, TargetID.Headset, SubtargetID.Bluecore);
                case BuildVectorInfo.TargetID.Headset2ndProcessor: return Tuple.Create(ContentID.Firmware, TargetID.Headset, SubtargetID.InternalFlash);
                case BuildVectorInfo.TargetID.Dongle: return Tuple.Create(ContentID.Firmware, TargetID.Dongle, SubtargetID.None);
                case BuildVectorInfo.TargetID.Graphics: return Tuple.Create(ContentID.GUI, TargetID.Base, SubtargetID.InternalFlash);
                case BuildVectorInfo.TargetID.Bootloader: return Tuple.Create(ContentID.SSP, TargetID.Base, SubtargetID.None);
                case BuildVectorInfo.TargetID.BootloaderLoader: return Tuple.Create(ContentID.SST, TargetID.Base, SubtargetID.None);
                default: return null;
            }
        }
    }
}
