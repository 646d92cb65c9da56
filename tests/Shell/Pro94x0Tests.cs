/*
 * Drives the plug-in for two base models end to end through a running program: each test starts
 * the program inside Run, attaches a simulated base from the shipped device file (sometimes with
 * an attribute or parameter edited), and waits for the device model the domain sends back. It then
 * sends setting, link, reset, password or report requests and checks either the simulated device's
 * parameters or a later model. Attach has to come first in each test, because it yields the model
 * id, and Change takes the list values from that model. The helpers keep no state of their own
 * beyond the program and model handed to them.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Shell.Domain.DataTransferObjects;
using Shell.Domain.Model.DomainService;
using Shell.Domain.Types.DeviceSettings;
using SimulatedUsbBus;
using Xunit;

namespace Tests.Shell
{
    /// <summary>
    /// PRO 9450 and PRO 9470 bases, through the Shell with the PRO94X0Family plug-in loaded by MEF;
    /// the plug-in reaches them through the device library (026) over the simulated bus.
    /// </summary>
    public class Pro94x0Tests
    {
        /// <summary>
        /// Product ids of entries in devices.xml; Pro9450With matches the 9450 entry by its
        /// attribute text "0x1021", so a change here must be made there too.
        /// </summary>
        private const int Pro9450 = 0x1021;
        private const int Pro9470 = 0x1041;
        private const string Pro9450Name = "Contoso PRO 9450";
        private const string Pro9470Name = "Contoso PRO 9470";
        /// <summary>
        /// Setting ids as the model carries them; List finds each one in whichever group holds it.
        /// </summary>
        private static readonly Guid Tone = new Guid("855BABC3-C19C-4DF4-9A13-2D3293645A54");
        private static readonly Guid WirelessRange = new Guid("946C09C1-05D7-4D54-96AB-F3735C4E017D");
        private static readonly Guid Language = new Guid("666FBF2D-EFDC-476D-8A72-49DB229D77B7");
        private static readonly Guid PreferredSoftphone = new Guid("50AA4897-61E9-4360-A28F-4E8B87560B23");

        /// <summary>
        /// xUnit builds a new instance for each test, so these deletes run before every test and no
        /// stored value or earlier choice carries over.
        /// </summary>
        public Pro94x0Tests()
        {
            RunningProgram.DeleteDatabase();
            // The plug-in keeps values for the base's other product id in a file of the user's own.
            File.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Contoso", "Direct", "PRO94X0Family_DeviceSettings.xml"));
        }

        /// <summary>The PRO 9450 of the device file with one of its attributes changed.</summary>
        private static SimulatedDevice Pro9450With(string attribute, string value)
        {
            // The file is loaded again on each call, so editing the element changes neither the
            // file nor any other test; the match is on the attribute's text, so "0x1021" must be
            // written exactly as the file has it.
            var element = XDocument.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "devices.xml")).Root.Elements("device").Single(d => (string)d.Attribute("productId") == "0x1021");
            // SetAttributeValue replaces the attribute or adds it; DeviceFrom then builds the
            // device from the edited element alone.
            element.SetAttributeValue(attribute, value);
            return RunningProgram.DeviceFrom(element);
        }

        /// <summary>
        /// Looks through the settings of every group and yields null when no list setting has the
        /// id; Attach relies on that null to keep waiting, and Single throws if two settings share
        /// the id.
        /// </summary>
        private static ListSetting List(DeviceDataModel model, Guid id)
        {
            return model.SettingsGroup.SelectMany(g => g.Settings).OfType<ListSetting>().SingleOrDefault(s => s.Id == id);
        }

        private static void Change(RunningProgram program, int id, DeviceDataModel model, Guid setting, string value)
        {
            // The new value carries the model's current Values, so the value must be one the model
            // already lists, and a setting missing from the model throws here; the tests follow
            // each batch of changes with a write request.
            program.Send(new RequestSettingChangeMessageBag { Id = id, SettingId = setting, Value = new ListSetting { Values = List(model, setting).Values, Value = value } });
        }

        /// <summary>Attaches a base and waits for its settings.</summary>
        private static int Attach(RunningProgram program, SimulatedDevice device, string name, out DeviceDataModel model)
        {
            // Waits for the first connected model with this name, then asks for its settings.
            var id = program.AttachAndReadSettings(device, name);
            // The first model after attaching may not have its settings yet; waiting until Tone is
            // present means the read has reached the model, and Next only looks at models after
            // the last one taken.
            model = program.DeviceModel(id, m => List(m, Tone) != null);
            return id;
        }

        [Fact]
        public void APro9450AttachesWithItsIdentity()
        {
            // The lambda runs in the program's own domain, so the program and devices must all be
            // made inside it.
            RunningProgram.Run(() =>
            {
                var program = RunningProgram.Start();
                DeviceDataModel model;
                Attach(program, RunningProgram.DeviceFromFile(Pro9450), Pro9450Name, out model);

                Assert.Equal("PRO 9450", model.AudioName);
                // Assert.Equal compares the sequences in order, so group order matters; the 9470
                // has a sixth group, Mobile Phone.
                Assert.Equal(new[] { "Headset", "Base", "Softphone (PC)", "Desk Phone", "Product Information" }, model.SettingsGroup.Select(g => g.Name));
                // Product Information is the last group, and its static texts hold the firmware,
                // part number and region checked below.
                var productInformation = model.SettingsGroup.Last().Settings.OfType<StaticTextSetting>().Select(s => s.Text).ToList();
                Assert.Contains("3.19.2 (12 SP 4)", productInformation);
                Assert.Contains("9450-25-11", productInformation);
                Assert.Contains("Europe", productInformation);
                Assert.True(model.IsHeadsetDocked);
            });
        }

        [Fact]
        public void BasicSettingsAreWrittenAndReadBack()
        {
            RunningProgram.Run(() =>
            {
                var program = RunningProgram.Start();
                var device = RunningProgram.DeviceFromFile(Pro9450);
                DeviceDataModel model;
                var id = Attach(program, device, Pro9450Name, out model);
                // Firmware from 3.19.2 on has the ultra low range.
                Assert.Equal(new[] { "Normal", "Low", "Very low", "Ultra low" }, List(model, WirelessRange).Values);

                // Both changes are only requested here, and the single write request below sends
                // them together.
                Change(program, id, model, Tone, "Bass");
                Change(program, id, model, WirelessRange, "Ultra low");
                program.Send(new RequestSettingWriteMessageBag { Id = id });
                // The range is written in configuration mode, which is ended after it.
                RunningProgram.WaitUntil(() => (int)device.GetParameter(5035) == 4 && device.HasReceivedCommand(5029));
                // Checked once, after the wait for the range, so Bass has already been written by
                // then; the test expects it as 1.
                Assert.Equal(1, device.GetParameter(5009));

                // Setting the device itself and reading again shows that the read takes values
                // from the device: 2 must come back as Treble, while the range stays Ultra low.
                device.SetParameter(5009, 2);
                program.Send(new RequestSettingReadMessageBag { Id = id });
                // DeviceModel waits up to 20 seconds for a model where both hold, and throws if
                // none comes.
                program.DeviceModel(id, m => List(m, Tone).Value == "Treble" && List(m, WirelessRange).Value == "Ultra low");
            });
        }

        [Fact]
        public void AdvancedSettingsAreWrittenAndReadBack()
        {
            RunningProgram.Run(() =>
            {
                var program = RunningProgram.Start();
                var device = RunningProgram.DeviceFromFile(Pro9470);
                DeviceDataModel model;
                var id = Attach(program, device, Pro9470Name, out model);
                Assert.Equal(new[] { "Headset", "Base", "Softphone (PC)", "Desk Phone", "Mobile Phone", "Product Information" }, model.SettingsGroup.Select(g => g.Name));
                // Firmware before 3.19.2 has no ultra low range.
                Assert.Equal(new[] { "Normal", "Low", "Very low" }, List(model, WirelessRange).Values);
                // The languages come from the device; the next test removes parameter 5027 and
                // gets an empty list.
                Assert.Equal(new[] { "English (United States)", "German (Germany)" }, List(model, Language).Values);
                Assert.Equal("English (United States)", List(model, Language).Value);

                Change(program, id, model, Language, "German (Germany)");
                Change(program, id, model, Tone, "Treble");
                program.Send(new RequestSettingWriteMessageBag { Id = id });
                // German is expected as 0x0407 at 5023 and Treble as 2 at 5009, each within its
                // own 20-second wait.
                RunningProgram.WaitUntil(() => (int)device.GetParameter(5023) == 0x0407);
                RunningProgram.WaitUntil(() => (int)device.GetParameter(5009) == 2);

                // The reverse of the write: 1 must be read back as Bass, and the language must
                // stay German.
                device.SetParameter(5009, 1);
                program.Send(new RequestSettingReadMessageBag { Id = id });
                program.DeviceModel(id, m => List(m, Tone).Value == "Bass" && List(m, Language).Value == "German (Germany)");
            });
        }

        [Fact]
        public void ABaseWithoutALanguageListShowsItsSettings()
        {
            RunningProgram.Run(() =>
            {
                var program = RunningProgram.Start();
                // The same lookup as Pro9450With, but for the 9470, and it edits a child element
                // instead of an attribute.
                var element = XDocument.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "devices.xml")).Root.Elements("device").Single(d => (string)d.Attribute("productId") == "0x1041");
                // Single throws unless the entry holds exactly one parameter 5027, so the device
                // file must keep it.
                element.Elements("parameter").Single(p => (string)p.Attribute("id") == "5027").Remove();
                DeviceDataModel model;
                Attach(program, RunningProgram.DeviceFrom(element), Pro9470Name, out model);
                // The setting must still be present, or List would return null and this line would
                // throw; only its values are empty.
                Assert.Empty(List(model, Language).Values);
            });
        }

        [Fact]
        public void AnUnsupportedFirmwareVersionShowsOnlyThePreferredSoftphoneAndTheProductInformation()
        {
            RunningProgram.Run(() =>
            {
                var program = RunningProgram.Start();
                // Attach cannot be used here, because it waits for Tone, which this firmware never
                // shows.
                var id = program.AttachAndReadSettings(Pro9450With("firmwareVersion", "3.4.0"), Pro9450Name);

                // Any model with groups will do, since the expected groups are then checked in
                // full.
                var model = program.DeviceModel(id, m => m.SettingsGroup.Count > 0);
                Assert.False(model.SupportsSettingsForCurrentFirmwareVersion);
                Assert.Equal(new[] { "Softphone (PC)", "Product Information" }, model.SettingsGroup.Select(g => g.Name));
            });
        }

        /// <summary>
        /// The preferred softphone chosen while the base shows one of its product ids is kept for the
        /// other, and written to the base the next time it comes up under that one; a choice made
        /// there then stays.
        /// </summary>
        [Fact]
        public void ThePreferredSoftphoneIsKeptForTheBasesOtherProductId_AndWrittenOnce()
        {
            const string UcOne = "BroadSoft UC One", Standard = "Standard softphone";
            // Makes that softphone available for the choice; the finally removes it even when the
            // scenario fails.
            SoftphoneTests.InstallUcOne();
            try
            {
                RunningProgram.Run(() =>
                {
                    var program = RunningProgram.Start();
                    DeviceDataModel model;
                    var device = RunningProgram.DeviceFromFile(Pro9450);
                    var id = Attach(program, device, Pro9450Name, out model);
                    // The softphone may not be listed in the first model, so the test waits for a
                    // model whose values include it.
                    model = program.DeviceModel(id, m => List(m, PreferredSoftphone).Values.Contains(UcOne));
                    Change(program, id, model, PreferredSoftphone, UcOne);
                    program.Send(new RequestSettingWriteMessageBag { Id = id });
                    // No unsaved changes and the chosen value showing means the write has finished
                    // before the base is detached.
                    program.DeviceModel(id, m => !m.HasUnsavedChanges && List(m, PreferredSoftphone).Value == UcOne);
                    UsbBus.Detach(device);
                    // Waiting for offline ensures that the next Attach picks up a connected model
                    // that comes after this one.
                    program.DeviceModel(id, m => m.IsOffline);

                    // The same base under a second product id; the name stays the same, so
                    // AttachAndReadSettings finds it by name.
                    var other = Pro9450With("productId", "0x1022");
                    id = Attach(program, other, Pro9450Name, out model);
                    // The choice made under 0x1021 shows under 0x1022; this is the per-user file
                    // the constructor deletes.
                    Assert.Equal(UcOne, List(model, PreferredSoftphone).Value);
                    Change(program, id, model, PreferredSoftphone, Standard);
                    program.Send(new RequestSettingWriteMessageBag { Id = id });
                    program.DeviceModel(id, m => !m.HasUnsavedChanges && List(m, PreferredSoftphone).Value == Standard);
                    UsbBus.Detach(other);
                    program.DeviceModel(id, m => m.IsOffline);

                    // The same device attached again must keep Standard, so the kept choice is not
                    // written a second time.
                    id = Attach(program, other, Pro9450Name, out model);
                    Assert.Equal(Standard, List(model, PreferredSoftphone).Value);
                });
            }
            finally
            {
                SoftphoneTests.RemoveUcOne();
            }
        }

        [Fact]
        public void BatteryAndDockingFollowTheBase()
        {
            RunningProgram.Run(() =>
            {
                var program = RunningProgram.Start();
                var device = RunningProgram.DeviceFromFile(Pro9450);
                DeviceDataModel model;
                var id = Attach(program, device, Pro9450Name, out model);

                device.SetParameter(5000, 15);
                device.SetParameter(5001, true);
                device.SetParameter(4999, null);
                // The model must show level 15 and the low flag in the same update.
                program.DeviceModel(id, m => m.BatteryStatus.PercentageLevel == 15 && m.BatteryStatus.BatteryLow);

                // Docking follows the device's parameters both ways: first undocked, then docked
                // again.
                device.SetParameter(4001, null);
                program.DeviceModel(id, m => !m.IsHeadsetDocked);
                device.SetParameter(4000, null);
                program.DeviceModel(id, m => m.IsHeadsetDocked);
            });
        }

        [Fact]
        public void TheCommunicationLinkIsSetAndFollowsTheLine()
        {
            RunningProgram.Run(() =>
            {
                var program = RunningProgram.Start();
                var device = RunningProgram.DeviceFromFile(Pro9450);
                DeviceDataModel model;
                var id = Attach(program, device, Pro9450Name, out model);
                // The test waits for both flags, and the link starts out closed.
                model = program.DeviceModel(id, m => m.ShowCommunicationLink && m.CanSetCommunicationLink);
                Assert.False(model.CommunicationLink);

                // The request reaches the device as 109 becoming true, but the model turns the
                // link on only after the device sets 209, so the model follows the device and not
                // the request.
                program.Send(new RequestSetCommunicationlinkMessageBag { Id = id });
                RunningProgram.WaitUntil(() => (bool)device.GetParameter(109));
                device.SetParameter(209, true);
                program.DeviceModel(id, m => m.CommunicationLink);

                // A busy line lets no closed link be opened (one change at a time: the plug-in handles each on its own task).
                device.SetParameter(209, false);
                program.DeviceModel(id, m => !m.CommunicationLink && m.CanSetCommunicationLink);
                // With 210 set, the link can no longer be set, even while it is closed.
                device.SetParameter(210, true);
                program.DeviceModel(id, m => !m.CanSetCommunicationLink);
            });
        }

        [Fact]
        public void TheDiagnosticReportHoldsTheBasesVersionsAndErrorLogs()
        {
            RunningProgram.Run(() =>
            {
                var program = RunningProgram.Start();
                DeviceDataModel model;
                Attach(program, RunningProgram.DeviceFromFile(Pro9470), Pro9470Name, out model);

                var zip = Path.Combine("/tmp/ralmevex-tests", "Pro9470Diagnostics.zip");
                // The folder is made first, because a report into a missing folder fails with an
                // error bag, which is what Drain relies on.
                Directory.CreateDirectory(Path.GetDirectoryName(zip));
                program.Send(new RequestSaveDiagnosticReportMessageBag { FileName = zip });
                // The work queue runs in order, so once Drain returns the report has been written.
                program.Drain();
                var devices = ModelCollectionTests.ZipEntry(zip, "Devices.txt");
                // Deleted before the asserts, so a failing test leaves no file behind.
                File.Delete(zip);
                Assert.Contains("Serial number: 9470000001", devices);
                Assert.Contains("Firmware version: 3.10.0", devices);
                Assert.Contains("Headset (GNP address 4) FW version: 1.8.0", devices);
                Assert.Contains("Headset serial number: 9470000001H", devices);
                Assert.Contains("Bluetooth processor (GNP address 2) FW version: 2.3.0", devices);
                Assert.Contains("Language pack version: 1.2.0", devices);
                // The two base error codes appear as index and hex value, which agrees with the
                // total of 2 below.
                Assert.Contains("1: 0x000000FF", devices);
                Assert.Contains("2: 0x00000012", devices);
                Assert.Contains("Total base error codes: 2", devices);
                Assert.Contains("No headset error codes", devices);
                Assert.Contains("No Bluetooth error codes", devices);
            });
        }

        [Fact]
        public void ResetToDefaultsRestoresTheBasesSettings()
        {
            RunningProgram.Run(() =>
            {
                var program = RunningProgram.Start();
                var device = RunningProgram.DeviceFromFile(Pro9450);
                DeviceDataModel model;
                // Set before attaching, so the first read already shows Treble.
                device.SetParameter(5009, 2);
                var id = Attach(program, device, Pro9450Name, out model);
                Assert.Equal("Treble", List(model, Tone).Value);

                program.Send(new RequestSettingsResetMessageBag { Id = id });
                // Reset is expected to set 5009 to 0, and a fresh read must then show Normal.
                RunningProgram.WaitUntil(() => (int)device.GetParameter(5009) == 0);
                program.Send(new RequestSettingReadMessageBag { Id = id });
                program.DeviceModel(id, m => List(m, Tone).Value == "Normal");
            });
        }

        [Fact]
        public void TheDevicePasswordIsReset()
        {
            RunningProgram.Run(() =>
            {
                var program = RunningProgram.Start();
                var device = RunningProgram.DeviceFromFile(Pro9470);
                // Any non-empty value here counts as a set password for the checks below.
                device.SetParameter(5016, new byte[] { 1, 2, 3, 4 });
                DeviceDataModel model;
                var id = Attach(program, device, Pro9470Name, out model);
                // A password protects the settings it names, and settings cannot be reset.
                Assert.False(model.SupportsResetSettingsToDefaultValues);

                program.Send(new RequestResetPasswordMessageBag { Id = id });
                // SequenceEqual also compares length, so the reset must leave exactly 16 zero
                // bytes, not four.
                RunningProgram.WaitUntil(() => ((byte[])device.GetParameter(5016)).SequenceEqual(new byte[16]));
            });
        }
    }
}
