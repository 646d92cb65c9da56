/*
 * Carries the newest application version found by a web update check and the addresses for its
 * download, result XML, files and check endpoint. Every property is settable and unvalidated.
 */
using System;
using Shell.Domain.Model.Configuration.Repository;

namespace Shell.Domain.Model.Configuration.DataTransferObjecs
{
    public partial class DirectUpdateInfoDto
    {
        public Version DirectApplicationUpdateAvailableVersion { get; set; }
        public string DirectApplicationUpdateAvailableUrl { get; set; }
        public string DirectResultXmlUrl { get; set; }
        public string DirectFilesUrl { get; set; }
        public string DirectWebUpdateCheckUrl { get; set; }
    }
}
