namespace Shell.Domain.Model.CheckForUpdateService
{
    using System;

    /// <summary>
    /// Class represents version info for SW Application on the update server
    /// </summary>
    public class ApplicationVersionInfo
    {
        /// <summary>
        /// Product Name
        /// </summary>
        public string ProductName { get; set; }

        /// <summary>
        /// Latest version on server
        /// </summary>
        public Version LatestVersion { get; set; }

        /// <summary>
        /// Release date or latest version on server
        /// </summary>
        public DateTime ReleaseDate { get; set; }

        /// <summary>
        /// Installer for SW Appliocation
        /// </summary>
        public Uri InstallerUrl { get; set; }

        /// <summary>
        /// Release note for latest version
        /// </summary>
        public Uri ReleaseNotesUrl { get; set; }

        /// <summary>
        /// Gets or sets the announcement watermark version
        /// </summary>
        public Version AnnouncementWatermarkVersion { get; set; }

        /// <summary>
        /// Gets or sets ErrorMessage
        /// Read abour error when the version info was checked in server
        /// </summary>
        public string ErrorMessage { get; set; }
    }
}
