namespace Shell.Domain.Model.Configuration.DataTransferObjecs
{
    using System;

    /// <summary>
    /// Holds information on the latest application version available for download
    /// </summary>
    public partial class DirectUpdateInfoDto
    {
        /// <summary>
        /// Gets or sets a value indicating whether update or the latest version is available or not
        /// </summary>
        public bool IsUpdateAvailable { get; set; }

        /// <summary>
        /// Gets or sets Latest version of the software available
        /// </summary>
        public Version LatestVersion { get; set; }

        /// <summary>
        /// Gets or sets download URL or latest version of the product
        /// </summary>
        public Uri DownloadUrl { get; set; }

        /// <summary>
        /// Gets or sets a link to release note for latest version of the downloding product
        /// </summary>
        public Uri ReleaseNoteUrl { get; set; }

        /// <summary>
        /// Gets or sets the time of the check
        /// </summary>
        public DateTime? LastCheckUtc { get; set; }
    }
}
