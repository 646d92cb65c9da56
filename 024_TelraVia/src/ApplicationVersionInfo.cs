using System;
using System.Collections.Generic;

namespace TelraVia {
    /// <summary>
    /// An instance of this class represents the latest published application version.
    /// </summary>
    public class ApplicationVersionInfo {
        public Version LatestVersion;                   // Published application version
        public string ProductName;                      // The name of the product to display to the user
        public string ReleaseDate;                      // Informative text to display to the user
        public string DownloadUrl;                      // The address to the installer to download
        public string ReleaseNotesUrl;                  // The address to a release notes page
        public string FenlarioDirectInstallerUrl;       // Set when the record offers a direct upgrade
        public bool AnnounceNewVersion;
        public string ErrorMessage;
        public Dictionary<string, string> MsiUpgradeUrls; // Upgrade addresses keyed by the previous application's name
    }
}
