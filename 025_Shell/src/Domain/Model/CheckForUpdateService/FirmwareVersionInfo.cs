namespace Shell.Domain.Model.CheckForUpdateService
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// FirmwareVersionInfo encapsulates one or more hardware device firmware version numbers.
    /// </summary>
    public class FirmwareVersionInfo : IComparable
    {
        /// <summary>
        /// Firmware component identifiers
        /// </summary>
        public enum ComponentId
        {
            /// <summary>
            /// base version number
            /// </summary>
            BASE,

            /// <summary>
            /// headset version number
            /// </summary>
            HEADSET,

            /// <summary>
            /// dongle version number
            /// </summary>
            DONGLE
        }

        /// <summary>
        /// What base version number to check for announcing an update
        /// </summary>
        public Version MinFirmwareForAnnouncement;

        /// <summary>
        /// Default constructor.
        /// </summary>
        public FirmwareVersionInfo()
        {
            this.ComponentVersions = new Dictionary<ComponentId, Version>();
        }

        /// <summary>
        /// Constructor with base version init'ed to version.
        /// </summary>
        /// <param name="version">Version number</param>
        public FirmwareVersionInfo(Version version)
            : this()
        {
            this.LatestVersion = version;
        }

        /// <summary>
        /// Gets or sets ProductName
        /// </summary>
        public string ProductName { get; set; }

        /// <summary>
        /// Gets or sets LatestVersion
        /// </summary>
        public Version LatestVersion { get; set; }

        /// <summary>
        /// Gets or sets the release date
        /// </summary>
        public string ReleaseDate { get; set; }

        /// <summary>
        /// Gets or sets the download URL for the firmware update file
        /// </summary>
        public Uri FirmwareFileUrl { get; set; }

        /// <summary>
        /// Gets or sets the url for release notes
        /// </summary>
        public Uri ReleaseNotesUrl { get; set; }

        /// <summary>
        /// Gets or sets MinFirmwareUpdaterAppVersion
        /// </summary>
        public Version MinFirmwareUpdaterAppVersion { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether AnnounceToUser
        /// </summary>
        public bool AnnounceToUser { get; set; }
        
        /// <summary>
        /// Gets or sets a value indicating whether the firmware file was not found on the server
        /// </summary>
        public bool FileNotFoundOnServer { get; set; }

        /// <summary>
        /// Gets or sets ErrorMessage
        /// </summary>
        public string ErrorMessage { get; set; }

        public Dictionary<ComponentId, Version> ComponentVersions { get; set; }

        /// <summary>
        /// Comparison test for equality.
        /// </summary>
        /// <param name="obj">Object to compare against</param>
        /// <returns>true if this FirmwareVersionInfo is identical to param1</returns>
        public override bool Equals(object obj)
        {
            if (obj != null && this.GetType() == obj.GetType())
            {
                FirmwareVersionInfo that = (FirmwareVersionInfo)obj;

                if (this.LatestVersion.CompareTo(that.LatestVersion) != 0)
                {
                    return false;
                }

                foreach (KeyValuePair<ComponentId, Version> item in this.ComponentVersions)
                {
                    Version otherVersion;
                    if (that.ComponentVersions.TryGetValue(item.Key, out otherVersion) && !item.Value.Equals(otherVersion))
                    {
                        return false;
                    }
                }

                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Returns a hash code based on the base version number
        /// </summary>
        /// <returns>Hash code of the base version number</returns>
        public override int GetHashCode()
        {
            return this.LatestVersion == null ? 0 : this.LatestVersion.GetHashCode();
        }

        /// <summary>
        /// Comparison operator; compare base version before comparing all
        /// other firmware versions.  This implies that a newer base version
        /// always supersedes any other newer component version.
        /// </summary>
        /// <param name="obj">Object to compare against</param>
        /// <returns>Less than zero if "this" is less than obj, 0 if equal, greater than zero otherwise</returns>
        /// <exception cref="System.ArgumentException">If comparing against something other than a similar FirmwareVersionInfo object.</exception>
        public int CompareTo(object obj)
        {
            if (obj is FirmwareVersionInfo)
            {
                FirmwareVersionInfo that = (FirmwareVersionInfo)obj;
                Version thisLatestVersion = this.LatestVersion;
                Version thatLatestVersion = that.LatestVersion;

                if (thisLatestVersion.Build < 0 && thatLatestVersion.Build >= 0)
                {
                    thisLatestVersion = new Version(thisLatestVersion.Major, thisLatestVersion.Minor, 0);
                }

                if (thatLatestVersion.Build < 0 && thisLatestVersion.Build >= 0)
                {
                    thatLatestVersion = new Version(thatLatestVersion.Major, thatLatestVersion.Minor, 0);
                }

                int compareStatus = thisLatestVersion.CompareTo(thatLatestVersion);

                if (compareStatus != 0)
                {
                    return compareStatus;
                }

                foreach (KeyValuePair<ComponentId, Version> item in this.ComponentVersions)
                {
                    Version otherVersion;
                    if (that.ComponentVersions.TryGetValue(item.Key, out otherVersion))
                    {
                        int tempCompareStatus = item.Value.CompareTo(otherVersion);
                        if (tempCompareStatus != 0)
                        {
                            return tempCompareStatus;
                        }
                    }
                }
                
                return 0;
            }

            throw new ArgumentException("object is not a FirmwareVersionInfo");
        }
    }
}
