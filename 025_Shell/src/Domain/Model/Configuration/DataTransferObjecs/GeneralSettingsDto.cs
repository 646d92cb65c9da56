namespace Shell.Domain.Model.Configuration.DataTransferObjecs
{
    using System;

    /// <summary>
    /// General settings DTO for the application
    /// </summary>
    public partial class GeneralSettingsDto
    {
        /// <summary>
        /// Gets or sets a value indicating whether the dashboard should be
        /// shown or not
        /// </summary>
        public bool ShowDashboard { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to perform automated checks for updates
        /// </summary>
        public bool AutoCheckForUpdates { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to allow Direct to enable Presence feature
        /// </summary>
        public bool EnablePresence { get; set; }

        /// <summary>
        /// Gets or sets the IntroShownForVerison version
        /// </summary>
        public Version IntroShownForVersion { get; set; }
    }
}
