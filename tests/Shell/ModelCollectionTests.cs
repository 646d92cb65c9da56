/*
 * Starts the full Shell for each test, drives it over the simulated USB bus, and checks the
 * messages it answers with. Devices are built either by hand, like the unknown headset, or from
 * the device file, like the dongle with a chosen child type. The configuration test runs three
 * program sessions in turn over one database to show what survives a restart. The update and
 * diagnostic tests place files in a fixed folder, and the diagnostic test reads the report back
 * through ZipEntry.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Microsoft.Win32;
using Shell.Domain.DataTransferObjects;
using SimulatedUsbBus;
using Xunit;

namespace Tests.Shell
{
    /// <summary>The Shell's jobs, through ModelCollection as the program builds it, over the simulated bus and the database.</summary>
    public class ModelCollectionTests
    {
        /// <summary>
        /// The update check reads versionInfo.xml from this folder, and the diagnostic report is
        /// saved here too.
        /// </summary>
        private const string VersionFolder = "/tmp/ralmevex-tests";

        public ModelCollectionTests()
        {
            RunningProgram.DeleteDatabase();
        }

        private static SimulatedDevice UnknownHeadset(string serialNumber)
        {
            // Vendor and product ids that no plug-in claims; the serial number also goes into the
            // name, so tests find each headset by name.
            var device = new SimulatedDevice(0x0B0E, 0x0A01, "Headset " + serialNumber, serialNumber, new Version(3, 1));
            // AddCollection(0x000B) is the one collection this headset gets.
            device.AddCollection(0x000B);
            return device;
        }

        /// <summary>The dongle of the device file, with a headset of the given type behind it, not yet connected.</summary>
        private static SimulatedDevice Dongle(byte[] childType)
        {
            var dongle = RunningProgram.DeviceFromFile(0xA345);
            dongle.DisconnectChild();
            // The child's name is stored under (1, 2, 4), so the wireless model appears as "Desk
            // headset".
            dongle.ChildValues[Tuple.Create(1, 2, 4)] = SimulatedDevice.Text("Desk headset");
            // The bytes under (4, 2, 1) give the child's type; all zeros are rejected, as the
            // bad-child test shows.
            dongle.ChildValues[Tuple.Create(4, 2, 1)] = childType;
            return dongle;
        }

        [Fact]
        public void AnAttachedDeviceStaysAsAnOfflineDeviceUntilItIsDeleted()
        {
            RunningProgram.Run(() =>
            {
                var program = RunningProgram.Start();
                var first = UnknownHeadset("A1");
                // A second headset stays offline after the single delete, so the remove-all
                // request below has a device left to delete.
                var second = UnknownHeadset("B2");
                UsbBus.Attach(first);
                UsbBus.Attach(second);
                var attached = program.Next<CreateOrUpdateDeviceDataModelMessageBag>(b => b.DeviceDataModel.Name == "Headset A1" && b.DeviceDataModel.IsUsbConnected).DeviceDataModel;
                Assert.False(attached.IsOffline);
                var id = attached.Id;
                var other = program.Next<CreateOrUpdateDeviceDataModelMessageBag>(b => b.DeviceDataModel.Name == "Headset B2").DeviceDataModel.Id;

                UsbBus.Detach(first);
                UsbBus.Detach(second);
                // Detaching keeps the model and marks it offline instead of deleting it.
                program.Next<CreateOrUpdateDeviceDataModelMessageBag>(b => b.DeviceDataModel.Id == id && b.DeviceDataModel.IsOffline);

                program.Send(new RequestDeviceDataModelDeleteMessageBag { Id = id });
                program.Next<DeleteDeviceDataModelMessageBag>(b => b.Id == id);
                // Deletes every remaining offline device, here only the second headset.
                program.Send(new RequestRemoveAllOfflineDevicesMessageBag());
                program.Next<DeleteDeviceDataModelMessageBag>(b => b.Id == other);
            });
        }

        [Fact]
        public void AHeadsetBehindADongleAppearsAsAWirelessDeviceOfItsOwn_AndABadOneIsReported()
        {
            RunningProgram.Run(() =>
            {
                var program = RunningProgram.Start();
                // A non-zero child type, so the headset behind the dongle can become a device.
                var dongle = Dongle(new byte[] { 0, 0x05, 0x01 });
                UsbBus.Attach(dongle);
                program.Next<CreateOrUpdateDeviceDataModelMessageBag>(b => b.DeviceDataModel.Name == "Fenlario LINK 360" && b.DeviceDataModel.IsUsbConnected);

                dongle.ConnectChild();
                var headset = program.Next<CreateOrUpdateDeviceDataModelMessageBag>(b => b.DeviceDataModel.Name == "Desk headset").DeviceDataModel;
                Assert.True(headset.IsBluetoothConnected);
                Assert.False(headset.IsUsbConnected);

                // A child that tells no type cannot be a device.
                dongle.DisconnectChild();
                // Waits for the disconnect before changing the type, so the next connect is
                // handled as a new child.
                program.Next<CreateOrUpdateDeviceDataModelMessageBag>(b => b.DeviceDataModel.Id == headset.Id && !b.DeviceDataModel.IsBluetoothConnected);
                dongle.ChildValues[Tuple.Create(4, 2, 1)] = new byte[] { 0, 0, 0 };
                dongle.ConnectChild();
                program.Next<ReportErrorsMessageBag>(b => b.Errors.Any(e => e.Description.Contains("ChildDeviceMajorType and ChildDeviceSubType are zero")));
                program.Send(new RequestErrorsMessageBag());
                // The same failure is also returned when errors are requested, under the title of
                // the handler that threw.
                Assert.Contains(program.Next<ReportErrorsMessageBag>().Errors, e => e.Title == "Exception in DevicePluginService.OnChildDeviceConnected");
            });
        }

        [Fact]
        public void TheGeneralSettingsAreKeptInTheDatabase()
        {
            RunningProgram.Run(() =>
            {
                var program = RunningProgram.Start();
                program.Send(new RequestConfigurationMessageBag());
                var defaults = program.Next<UpdateConfigurationMessageBag>();
                Assert.True(defaults.ShowDashboard);
                Assert.True(defaults.AutoCheckForUpdates);
                Assert.False(defaults.EnablePresence);

                program.Send(new RequestConfigurationSaveMessageBag { ShowDashboard = false, AutoCheckForUpdates = false, EnablePresence = true, IntroShownForVersion = new Version(2, 1, 0, 3) });
                program.Next<UpdateConfigurationMessageBag>(b => b.EnablePresence);
            });
            // The second session starts on the database the first one left, so it reads the saved
            // values back.
            RunningProgram.Run(() =>
            {
                var program = RunningProgram.Start();
                program.Send(new RequestConfigurationMessageBag());
                var saved = program.Next<UpdateConfigurationMessageBag>();
                Assert.False(saved.ShowDashboard);
                Assert.False(saved.AutoCheckForUpdates);
                Assert.True(saved.EnablePresence);
                Assert.Equal(new Version(2, 1, 0, 3), saved.IntroShownForVersion);
            });
            RunningProgram.Run(() =>
            {
                // A database with a setting fewer, as another version of the program left it.
                var stored = new global::Shell.Domain.Model.Configuration.Repository.GeneralSettingsAccess();
                // Removes one stored setting row before the program starts; the other saved values
                // must still load.
                stored.Delete(stored.GetGeneralSetting("DirectReleaseNoteUrl"));
                var program = RunningProgram.Start();
                program.Send(new RequestConfigurationMessageBag());
                var saved = program.Next<UpdateConfigurationMessageBag>();
                Assert.False(saved.ShowDashboard);
                Assert.True(saved.EnablePresence);
            });
        }

        [Fact]
        public void ACheckForUpdatesReportsANewerApplicationVersion_AndAMissingRecordAsAnError()
        {
            // The version file claims a newer application than the one running, so both checks
            // below report an available update.
            Directory.CreateDirectory(VersionFolder);
            File.WriteAllText(Path.Combine(VersionFolder, "versionInfo.xml"), @"<versionInfo>
  <productName>RalmeVex</productName><version>9.0.0.0</version><releaseDate>2026-12-01</releaseDate>
  <installerUrl>https://downloads.fenlario.example/RalmeVex_9.msi</installerUrl>
  <releaseNotesUrl>https://downloads.fenlario.example/notes</releaseNotesUrl>
</versionInfo>");
            RunningProgram.Run(() =>
            {
                var program = RunningProgram.Start();
                program.Send(new RequestCheckForUpdatesMessageBag());
                var application = program.Next<UpdateProductUpdateInfosMessageBag>().ProductInfos.Single(p => p.IsApplicationUpdate);
                Assert.True(application.IsUpdateAvailable);
                program.Send(new RequestDirectUpdateInfoMessageBag());
                Assert.True(program.Next<UpdateDirectUpdateInfoMessageBag>().ProductInfo.IsUpdateAvailable);

                // With the version file gone, the next check reports an error instead of update
                // information.
                File.Delete(Path.Combine(VersionFolder, "versionInfo.xml"));
                program.Send(new RequestCheckForUpdatesMessageBag());
                Assert.Equal("Unable to check for application update", program.Next<ReportCheckForUpdatesErrorMessageBag>().Error.Title);
            });
        }

        [Fact]
        public void TheDiagnosticReportIsSavedAsAZipOfItsParts()
        {
            var zip = Path.Combine(VersionFolder, "Diagnostics.zip");
            Directory.CreateDirectory(VersionFolder);
            // Windows has this key; the report lists the programs under it.
            Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall").Close();
            try
            {
                RunningProgram.Run(() =>
                {
                    var program = RunningProgram.Start();
                    UsbBus.Attach(UnknownHeadset("C3"));
                    program.Next<CreateOrUpdateDeviceDataModelMessageBag>(b => b.DeviceDataModel.Name == "Headset C3");
                    program.Send(new RequestSaveDiagnosticReportMessageBag { FileName = Path.Combine(VersionFolder, "Diagnostics.zip") });
                    // Drain runs before the session ends, and the zip is read only after Run
                    // returns.
                    program.Drain();
                });

                Assert.Contains("Headset C3", ZipEntry(zip, "Devices.txt"));
                Assert.All(new[] { "RalmeVex.txt", "SoftphoneIntegrations.txt", "OsInformation.txt", "AppData/RalmeVex.log" }, name => Assert.NotNull(ZipEntry(zip, name)));
            }
            finally
            {
                // The zip is removed even when an assertion fails.
                File.Delete(zip);
            }
        }

        /// <summary>The text of an entry of a zip file, or null.</summary>
        internal static string ZipEntry(string zip, string name)
        {
            // Returns null for an entry that is missing, which the Assert.NotNull check above
            // relies on.
            using (var archive = ZipFile.OpenRead(zip))
            {
                var entry = archive.GetEntry(name);
                if (entry == null)
                {
                    return null;
                }
                using (var reader = new StreamReader(entry.Open()))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        [Fact]
        public void TheProductNameIsTheApplicationName()
        {
            RunningProgram.Run(() =>
            {
                var program = RunningProgram.Start();
                program.Send(new RequestProductNameMessageBag());
                var name = program.Next<UpdateProductNameMessageBag>();
                Assert.Equal("RalmeVex", name.Productname);
                // The reported version must equal the version of the assembly that holds
                // ModelCollection.
                Assert.Equal(typeof(global::Shell.Domain.Model.ModelCollection).Assembly.GetName().Version, name.Version);
            });
        }
    }
}
