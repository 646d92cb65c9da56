/*
 * Runs the Shell in the RunningProgram harness against a simulated headset loaded from a device
 * file, and checks what its plug-in shows and writes. Each test starts the program, attaches the
 * device, and waits on DeviceModel with a predicate until the model reaches the expected state. It
 * then sends request message bags to change, write, read or reset settings and compares the
 * device's raw values. The constructor clears the database and the plug-in's settings file so each
 * test starts from the defaults.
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
    /// <summary>An EVOLVE 30 II on USB, through the Shell with the EVOLVE30 II plug-in loaded by MEF from its folder.</summary>
    public class Evolve30IITests
    {
        /// <summary>
        /// The name is passed to AttachAndReadSettings and is also the AudioName and first
        /// product-information text the model must show.
        /// </summary>
        private const string Name = "Fenlario EVOLVE 30 II";
        /// <summary>
        /// Ids of the settings, looked up in the model by Setting.
        /// </summary>
        private static readonly Guid Tone = new Guid("F4B212A2-3051-4CC8-8897-9057DB1EE71E");
        private static readonly Guid ButtonSounds = new Guid("50390AC8-4E2E-44B8-8A6D-5ED0B9CBE971");
        private static readonly Guid SafeTone = new Guid("C6C4B882-1DC6-4FAA-8D27-B6ED726548C3");
        private static readonly Guid MuteReminder = new Guid("8FE70A01-BF23-4F1F-A7B1-BA4E51E7B854");
        private static readonly Guid Music = new Guid("4D8A7C20-B2A4-4F86-A421-276096524572");
        private static readonly Guid SoftphoneIntegration = new Guid("27720549-9D2A-4E93-9C55-3ABAD66F69C4");
        private static readonly Guid PreferredSoftphone = new Guid("6D0DF9EB-8471-4A2B-B3C4-70C84C38CB98");

        public Evolve30IITests()
        {
            // Clears the database so stored settings from another test do not carry over.
            RunningProgram.DeleteDatabase();
            // The plug-in keeps the preferred softphone in a file of the user's own.
            File.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Fenlario", "Direct", "EVOLVE30_II_DeviceSettings.xml"));
        }

        private static RequestSettingChangeMessageBag Change(int id, Guid setting, IBaseSetting value)
        {
            // Value is the full setting object. A ListSetting change carries its list of values as
            // well as the chosen one, as the callers build it.
            return new RequestSettingChangeMessageBag { Id = id, SettingId = setting, Value = value };
        }

        /// <summary>Whether the headset's telephony buttons are set to the proprietary control, not the standard HID telephony.</summary>
        private static bool ProprietaryTelephony(SimulatedDevice device)
        {
            // Opens the device's first HID collection on the simulated bus.
            using (var handle = UsbBus.Open(device.Collections[0].DevicePath))
            {
                // True only when the feature report lists the button at usage page 0xFF30 and
                // usage 0xFFFF.
                return handle.GetButtons(HidReportKind.Feature).Contains(new HidButton(0xFF30, 0xFFFF, HidReportKind.Feature));
            }
        }

        private static T Setting<T>(DeviceDataModel model, Guid id) where T : class, IBaseSetting
        {
            // Settings of all groups are searched together. SingleOrDefault gives null when the id
            // is absent and throws when it appears twice, and the cast gives null for a setting of
            // another type.
            return model.SettingsGroup.SelectMany(g => g.Settings).SingleOrDefault(s => s.Id == id) as T;
        }

        [Fact]
        public void AnEvolve30IIAppearsWithItsIdentitySettingsAndErrorCodes()
        {
            RunningProgram.Run(() =>
            {
                var program = RunningProgram.Start();
                // The device is loaded from the device file for product id 0x0312.
                var id = program.AttachAndReadSettings(RunningProgram.DeviceFromFile(0x0312), Name);
                // Button sounds becoming enabled is the sign the model waits for before the checks
                // below.
                var model = program.DeviceModel(id, m => Setting<BoolSetting>(m, ButtonSounds).Enabled);

                Assert.Equal(Name, model.AudioName);
                Assert.Equal(new[] { "Headset", "Softphone (PC)", "Product Information" }, model.SettingsGroup.Select(g => g.Name));
                // The static texts of the product-information group, in order: name, firmware
                // version, "Yes" and the number.
                Assert.Equal(new[] { Name, "2.0.1", "Yes", "5399-823-309" }, model.SettingsGroup.Last().Settings.OfType<StaticTextSetting>().Select(s => s.Text));
                Assert.True(Setting<BoolSetting>(model, ButtonSounds).Value);

                var zip = Path.Combine("/tmp/ralmevex-tests", "Evolve30IIDiagnostics.zip");
                // The report's folder is created first, because saving needs it to exist.
                Directory.CreateDirectory(Path.GetDirectoryName(zip));
                program.Send(new RequestSaveDiagnosticReportMessageBag { FileName = zip });
                // Drain lets the program finish the save before the zip is read.
                program.Drain();
                var devices = ModelCollectionTests.ZipEntry(zip, "Devices.txt");
                File.Delete(zip);
                Assert.Contains("Serial number: E30000000001", devices);
                Assert.Contains("1:0xDEAD0080", devices);
                Assert.Contains("2:0x00001A2B", devices);
                Assert.Contains("Total error codes: 2", devices);
            });
        }

        [Fact]
        public void ChangedSettingsAreWrittenReadBackAndResetToTheDefaults()
        {
            RunningProgram.Run(() =>
            {
                var program = RunningProgram.Start();
                var evolve = RunningProgram.DeviceFromFile(0x0312);
                var id = program.AttachAndReadSettings(evolve, Name);
                var model = program.DeviceModel(id, m => Setting<BoolSetting>(m, ButtonSounds).Enabled);
                var safeTones = Setting<ListSetting>(model, SafeTone).Values;

                // Tone is written as the index of its value in the list, so "Bass" at index 1
                // gives the byte 1 checked below.
                program.Send(Change(id, Tone, new ListSetting { Values = new[] { "Normal", "Bass", "Treble" }.ToList(), Value = "Bass" }));
                program.Send(Change(id, ButtonSounds, new BoolSetting { Value = false }));
                // The safe tone's own value list, read from the model, is reused, and its third
                // entry is chosen.
                program.Send(Change(id, SafeTone, new ListSetting { Values = safeTones, Value = safeTones[2] }));
                program.Send(Change(id, MuteReminder, new BoolSetting { Value = false }));
                program.Send(Change(id, Music, new BoolSetting { Value = true }));
                program.Send(Change(id, SoftphoneIntegration, new BoolSetting { Value = false }));
                program.Send(new RequestSettingWriteMessageBag { Id = id });
                // Waits until the write has been applied and the model shows softphone integration
                // switched off.
                program.DeviceModel(id, m => !m.HasUnsavedChanges && !Setting<BoolSetting>(m, SoftphoneIntegration).Value);

                Assert.Equal(new byte[] { 1 }, evolve.GetValue(1, 3, 12));
                Assert.Equal(new byte[] { 0 }, evolve.GetValue(1, 3, 13));
                Assert.Equal(new byte[] { 5 }, evolve.GetValue(1, 3, 14));
                Assert.Equal(new byte[] { 0 }, evolve.GetValue(1, 3, 15));
                Assert.Equal(new byte[] { 1 }, evolve.GetValue(1, 3, 16));
                // Softphone integration takes a write only in configuration mode, which was ended after it.
                Assert.Equal(new byte[] { 0 }, evolve.GetValue(1, 3, 17));
                // Configuration mode is not left open after the write.
                Assert.False(evolve.IsInConfigMode);

                // Writing 2 on the device and then reading makes the model show "Treble", the
                // third entry of the tone list.
                evolve.SetValue(1, 3, 12, new byte[] { 2 });
                program.Send(new RequestSettingReadMessageBag { Id = id });
                model = program.DeviceModel(id, m => Setting<ListSetting>(m, Tone).Value == "Treble");
                Assert.Equal(safeTones[2], Setting<ListSetting>(model, SafeTone).Value);
                Assert.False(Setting<BoolSetting>(model, MuteReminder).Value);
                Assert.True(Setting<BoolSetting>(model, Music).Value);
                // Without softphone integration there is no preferred softphone to choose.
                Assert.False(Setting<ListSetting>(model, PreferredSoftphone).Enabled);

                program.Send(new RequestSettingsResetMessageBag { Id = id });
                // A reset writes the defaults: tone byte 0, safe tone byte 0 and softphone
                // integration byte 1.
                RunningProgram.WaitUntil(() => evolve.GetValue(1, 3, 12)[0] == 0);
                Assert.Equal(new byte[] { 0 }, evolve.GetValue(1, 3, 14));
                Assert.Equal(new byte[] { 1 }, evolve.GetValue(1, 3, 17));
                // Configuration mode also ends after the reset.
                RunningProgram.WaitUntil(() => !evolve.IsInConfigMode);
            });
        }

        [Fact]
        public void SoftphoneIntegrationStaysUnwrittenWhenTheHeadsetRefusesConfigurationMode()
        {
            RunningProgram.Run(() =>
            {
                var program = RunningProgram.Start();
                var evolve = RunningProgram.DeviceFromFile(0x0312);
                // The value (1, 13, 16) set to 0 makes the headset refuse configuration mode, as
                // the error awaited below shows.
                evolve.SetValue(1, 13, 16, new byte[] { 0 });
                var id = program.AttachAndReadSettings(evolve, Name);
                program.DeviceModel(id, m => Setting<BoolSetting>(m, ButtonSounds).Enabled);

                program.Send(Change(id, ButtonSounds, new BoolSetting { Value = false }));
                program.Send(Change(id, SoftphoneIntegration, new BoolSetting { Value = false }));
                program.Send(new RequestSettingWriteMessageBag { Id = id });
                // Waits for the end-user error for this device, identified by its message.
                program.Next<ReportEndUserErrorMessageBag>(b => b.Id == id && b.Error.Exception.Message.Contains("not in a state"));

                // The settings before it are written; it is not.
                Assert.Equal(new byte[] { 0 }, evolve.GetValue(1, 3, 13));
                Assert.Equal(new byte[] { 1 }, evolve.GetValue(1, 3, 17));
            });
        }

        [Fact]
        public void FirmwareBeforeVersion2HasNoSafeTone()
        {
            RunningProgram.Run(() =>
            {
                var program = RunningProgram.Start();
                var evolve = RunningProgram.DeviceFromFile(0x0312);
                // Firmware 1.9.0 is below version 2, so the safe tone is left out.
                evolve.SetValue(1, 2, 3, SimulatedDevice.Text("1.9.0"));
                var id = program.AttachAndReadSettings(evolve, Name);
                var model = program.DeviceModel(id, m => Setting<BoolSetting>(m, ButtonSounds).Enabled);

                // The first group holds exactly these four settings in this order, with no safe
                // tone.
                Assert.Equal(new[] { Tone, ButtonSounds, MuteReminder, Music }, model.SettingsGroup.First().Settings.Select(s => s.Id));
            });
        }

        [Fact]
        public void ThePreferredSoftphoneSwitchesTheTelephonyControl()
        {
            // The UC client is installed for the test and removed in finally even if the run
            // fails.
            SoftphoneTests.InstallUcOne();
            try
            {
                RunningProgram.Run(() =>
                {
                    var program = RunningProgram.Start();
                    var evolve = RunningProgram.DeviceFromFile(0x0312);
                    var id = program.AttachAndReadSettings(evolve, Name);
                    // Waits until the preferred-softphone list is enabled and offers the UC
                    // client.
                    var model = program.DeviceModel(id, m => Setting<ListSetting>(m, PreferredSoftphone).Enabled && Setting<ListSetting>(m, PreferredSoftphone).Values.Contains("BroadSoft UC One"));
                    var softphones = Setting<ListSetting>(model, PreferredSoftphone).Values;
                    // A headset certified for the UC client, with no such client here, takes the standard softphone.
                    Assert.Equal("Standard softphone", Setting<ListSetting>(model, PreferredSoftphone).Value);
                    Assert.False(ProprietaryTelephony(evolve));

                    program.Send(Change(id, PreferredSoftphone, new ListSetting { Values = softphones, Value = "BroadSoft UC One" }));
                    program.Send(new RequestSettingWriteMessageBag { Id = id });
                    // Writing the UC client switches the buttons to the proprietary control, and
                    // WaitUntil polls until the device shows it.
                    RunningProgram.WaitUntil(() => ProprietaryTelephony(evolve));

                    program.Send(Change(id, PreferredSoftphone, new ListSetting { Values = softphones, Value = "Standard softphone" }));
                    program.Send(new RequestSettingWriteMessageBag { Id = id });
                    // Switching back to the standard softphone removes that control again.
                    RunningProgram.WaitUntil(() => !ProprietaryTelephony(evolve));
                });
            }
            finally
            {
                SoftphoneTests.RemoveUcOne();
            }
        }

        [Fact]
        public void ASettingTheShellProtectsIsShownReadOnly()
        {
            // The device updater's files name, for each device, the settings it protects: those not left unchanged.
            var updater = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Device Updater");
            Directory.CreateDirectory(updater);
            // The device list maps the vendor and product ids to the configuration file below.
            File.WriteAllText(Path.Combine(updater, "DeviceInfo.xml"),
                "<devices><device usbVendorId=\"0x0B0E\" usbProductId=\"0x0312\"><configuration><filename>Evolve30II.xml</filename></configuration></device></devices>");
            // One parameter holds a value, and the other is "Leave unchanged", which is not
            // protected.
            File.WriteAllText(Path.Combine(updater, "Evolve30II.xml"),
                "<parameters><parameter id=\"5009\"><value>Bass</value></parameter><parameter id=\"5086\"><value>Leave unchanged</value></parameter></parameters>");
            // Copies the test's own configuration file with XpressDeployed set to true. Single
            // throws if the key is missing or appears twice.
            var configuration = XDocument.Load(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile);
            configuration.Descendants("add").Single(a => (string)a.Attribute("key") == "XpressDeployed").SetAttributeValue("value", "true");
            var configurationFile = Path.Combine(updater, "Xpress.config");
            // The copy is saved in the updater folder and passed to Run as the program's
            // configuration file.
            configuration.Save(configurationFile);
            try
            {
                RunningProgram.Run(() =>
                {
                    var program = RunningProgram.Start();
                    var id = program.AttachAndReadSettings(RunningProgram.DeviceFromFile(0x0312), Name);
                    var model = program.DeviceModel(id, m => Setting<BoolSetting>(m, ButtonSounds).Enabled);

                    // Tone is protected, so it is shown disabled, while button sounds stay
                    // unprotected.
                    Assert.True(Setting<ListSetting>(model, Tone).IsProtected);
                    Assert.False(Setting<ListSetting>(model, Tone).Enabled);
                    Assert.False(Setting<BoolSetting>(model, ButtonSounds).IsProtected);
                }, configurationFile);
            }
            finally
            {
                // Removes the updater folder even if the run fails, so it does not affect other
                // tests.
                Directory.Delete(updater, true);
            }
        }
    }
}
