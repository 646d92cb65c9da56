/*
 * Checks how VersionChecker reads application and firmware version records from XML files. Each
 * test instance writes its records through Record into a fresh temporary folder. xUnit calls
 * Dispose after the test, which deletes the folder with everything in it.
 */
using System;
using System.IO;
using TelraVia;
using Xunit;

namespace Tests.TelraVia
{
    public class VersionCheckerTests : IDisposable
    {
        /// <summary>
        /// A new GUID for each instance keeps tests from sharing a folder.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "VersionCheckerTests_" + Guid.NewGuid().ToString("N"));

        public VersionCheckerTests()
        {
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        private string Record(string xml)
        {
            // Each record gets its own file name, so one test can write several.
            var file = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".xml");
            File.WriteAllText(file, xml);
            return file;
        }

        [Fact]
        public void ApplicationRecordIsRead_AndADirectUpgradeOverridesTheTopLevelValues()
        {
            var file = Record(@"<versionInfo>
  <productName>Suite</productName><version>2.1.0.5</version><releaseDate>2026-11-30</releaseDate>
  <downloadUrl>http://downloads.example/Suite.msi</downloadUrl>
  <announceNewVersion>No</announceNewVersion>
  <msiUpgradeUrl appName=""OldSuite"">http://downloads.example/Old.msi</msiUpgradeUrl>
  <FenlarioDirectUpgrade>
    <productName>Direct</productName><version>3.0</version><releaseDate>2026-12-01</releaseDate>
    <releaseNotesUrl>http://downloads.example/notes</releaseNotesUrl>
    <installerUrl>http://downloads.example/Direct.exe</installerUrl>
  </FenlarioDirectUpgrade>
</versionInfo>");

            var info = VersionChecker.ReadApplicationVersionInfo(file);

            Assert.Null(info.ErrorMessage);
            Assert.Equal("Direct", info.ProductName);
            Assert.Equal(new Version(3, 0), info.LatestVersion);
            Assert.Equal("http://downloads.example/Direct.exe", info.DownloadUrl);
            Assert.Equal("http://downloads.example/Direct.exe", info.FenlarioDirectInstallerUrl);
            Assert.False(info.AnnounceNewVersion);
            Assert.Equal("http://downloads.example/Old.msi", info.MsiUpgradeUrls["OldSuite"]);

            bool isDirectUpgrade;
            // With the current version 9.0, above the record's 3.0, the check still reports an
            // update and flags it as a direct upgrade.
            Assert.True(VersionChecker.IsNewApplicationVersionAvailable(file, new Version(9, 0), out isDirectUpgrade));
            Assert.True(isDirectUpgrade);
        }

        [Fact]
        public void FirmwareRecordIsRead_AndAMissingBuildNumberCountsAsZero()
        {
            var file = Record(@"<firmwareVersionInfo>
  <productName>Headset</productName><version>1.1</version><releaseDate>2026-10-01</releaseDate>
  <downloadUrl>http://downloads.example/fw.zip</downloadUrl>
  <minFirmwareForAnnouncement>1.0.5</minFirmwareForAnnouncement>
  <subversions><base subtarget=""arm"">4.2</base><headset>1.7</headset></subversions>
</firmwareVersionInfo>");

            var info = VersionChecker.ReadFirmwareVersionInfo(file);

            Assert.Null(info.ErrorMessage);
            Assert.True(info.AnnounceToUser);
            Assert.Equal(new Version(4, 2), info.ComponentVersions[FirmwareVersionInfo.ComponentId.BASE_ARM]);
            Assert.Equal(new Version(1, 7), info.ComponentVersions[FirmwareVersionInfo.ComponentId.HEADSET]);

            bool announce;
            // The record's 1.1 counts as 1.1.0, so an installed 1.1.0 is not older. An installed
            // 1.0.4 is older, but it lies below minFirmwareForAnnouncement 1.0.5, so announce is
            // false.
            Assert.False(VersionChecker.IsNewFirmwareVersionAvailable(file, new Version(1, 1, 0), out announce));
            Assert.True(VersionChecker.IsNewFirmwareVersionAvailable(file, new Version(1, 0, 4), out announce));
            Assert.False(announce);
        }

        [Fact]
        public void MalformedRecordReportsTheParserError()
        {
            var info = VersionChecker.ReadApplicationVersionInfo(Record("<versionInfo><productName>Suite</versionInfo>"));

            // The unclosed productName makes the XML itself invalid, so the parser's message is
            // reported instead of the syntax-error text, and no version is set.
            Assert.NotNull(info.ErrorMessage);
            Assert.NotEqual("Version info syntax error", info.ErrorMessage);
            Assert.Null(info.LatestVersion);
        }

        [Fact]
        public void RecordWithoutAMandatoryElementIsASyntaxError()
        {
            var info = VersionChecker.ReadFirmwareVersionInfo(Record(
                "<firmwareVersionInfo><productName>Headset</productName><version>1.2</version><releaseDate>x</releaseDate></firmwareVersionInfo>"));

            // This record is well-formed but ends after releaseDate, which yields the fixed
            // syntax-error text.
            Assert.Equal("Version info syntax error", info.ErrorMessage);

            bool announce;
            // An application root element given to the firmware check reports no update.
            Assert.False(VersionChecker.IsNewFirmwareVersionAvailable(Record("<versionInfo/>"), new Version(1, 0), out announce));
        }
    }
}
