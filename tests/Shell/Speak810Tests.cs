/*
 * Drives the running program against a simulated speakerphone read from a device file, checking
 * what reaches the device model, the diagnostic report, the device's stored values and a
 * configuration file. Each test starts the program inside RunningProgram.Run, attaches the device,
 * and waits for a DeviceModel whose Bluetooth name reads "Conference room" before going on, so
 * later requests act on settings already read. Requests go in as message bags through Send. Their
 * effects are checked either on the model, through a predicate, or on the simulated device's
 * values, which are addressed by three numbers.
 */
using System;
using System.IO;
using System.Linq;
using Shell.Domain.DataTransferObjects;
using Shell.Domain.Model.DomainService;
using Shell.Domain.Types.DeviceSettings;
using SimulatedUsbBus;
using Xunit;
using static Tests.Shell.RunningProgram;

namespace Tests.Shell
{
    /// <summary>A SPEAK 810 on USB, through the Shell with the SPEAK810 plug-in loaded by MEF from its folder.</summary>
    public class Speak810Tests
    {
        /// <summary>
        /// Setting ids used both to find a setting in a model through Setting&lt;T&gt; and as the
        /// SettingId of change and invoke requests.
        /// </summary>
        private static readonly Guid VoiceGuidance = new Guid("EE99CC80-820A-48CA-8BE6-5C07B5A60FFF");
        private static readonly Guid BluetoothName = new Guid("EE0BD563-C68B-47D5-836A-1198FFE3E2FC");
        private static readonly Guid BluetoothSupport = new Guid("6EB5BF09-7411-4A42-A708-AD05B691197E");
        private static readonly Guid ClearPairingList = new Guid("73088C26-499A-409D-B2CE-BCE9E3A971C8");

        /// <summary>
        /// xUnit creates a new instance for every test, so DeleteDatabase runs before each of them
        /// rather than once for the class.
        /// </summary>
        public Speak810Tests()
        {
            RunningProgram.DeleteDatabase();
        }

        [Fact]
        public void ASpeak810OnUsbAppearsWithItsIdentityAndSettings()
        {
            RunningProgram.Run(() =>
            {
                var program = RunningProgram.Start();
                var id = program.AttachAndReadSettings(RunningProgram.DeviceFromFile(0x2544), "Fenlario SPEAK 810");
                // "Conference room" is the Bluetooth name the device file starts with, and also
                // what a reset restores, so this predicate holds once the settings have been read.
                var model = program.DeviceModel(id, m => Setting<TextSetting>(m, BluetoothName).Value == "Conference room");

                Assert.Equal("Fenlario SPEAK 810", model.AudioName);
                // The group order is asserted exactly, and the next line relies on it by taking
                // Last() as Product Information.
                Assert.Equal(new[] { "Speakerphone", "Softphone (PC)", "Bluetooth", "Product Information" }, model.SettingsGroup.Select(g => g.Name));
                var productInformation = model.SettingsGroup.Last().Settings.OfType<StaticTextSetting>().Select(s => s.Text).ToList();
                Assert.Contains("2.1.0", productInformation);
                Assert.Contains("810-109", productInformation);
                Assert.True(Setting<BoolSetting>(model, VoiceGuidance).Value);

                // The report's Devices.txt entry must show firmware 2.1.0, the same version the
                // product information shows, together with the serial number, and the zip is
                // deleted at the end.
                var zip = Path.Combine("/tmp/ralmevex-tests", "Speak810Diagnostics.zip");
                Directory.CreateDirectory(Path.GetDirectoryName(zip));
                program.Send(new RequestSaveDiagnosticReportMessageBag { FileName = zip });
                program.Drain();
                var devices = ModelCollectionTests.ZipEntry(zip, "Devices.txt");
                Assert.Contains("Serial number: S81000000001", devices);
                Assert.Contains("Firmware version: 2.1.0", devices);
                File.Delete(zip);
            });
        }

        [Fact]
        public void ChangedSettingsAreWrittenReadBackAndResetToTheDefaults()
        {
            RunningProgram.Run(() =>
            {
                var program = RunningProgram.Start();
                var speak = RunningProgram.DeviceFromFile(0x2544);
                var id = program.AttachAndReadSettings(speak, "Fenlario SPEAK 810");
                program.DeviceModel(id, m => Setting<TextSetting>(m, BluetoothName).Value == "Conference room");

                // The three changes go into the model first and reach the device with one write
                // request; the test waits for HasUnsavedChanges to be false with the new name
                // before checking the device.
                program.Send(new RequestSettingChangeMessageBag { Id = id, SettingId = VoiceGuidance, Value = new BoolSetting { Value = false } });
                program.Send(new RequestSettingChangeMessageBag { Id = id, SettingId = BluetoothName, Value = new TextSetting { Value = "Huddle room" } });
                program.Send(new RequestSettingChangeMessageBag { Id = id, SettingId = BluetoothSupport, Value = new BoolSetting { Value = false } });
                program.Send(new RequestSettingWriteMessageBag { Id = id });
                program.DeviceModel(id, m => !m.HasUnsavedChanges && Setting<TextSetting>(m, BluetoothName).Value == "Huddle room");

                // Voice guidance turned off is stored on the device as the single byte 0.
                Assert.Equal(new byte[] { 0 }, speak.GetValue(8, 3, 1));
                Assert.Equal(SimulatedDevice.Text("Huddle room"), speak.GetValue(8, 3, 3));
                // The radio takes a write only in configuration mode, which was ended after it.
                Assert.Equal(new byte[] { 0 }, speak.GetValue(8, 3, 4));
                Assert.False(speak.IsInConfigMode);

                // The device value is changed directly and then read, and voice guidance turns
                // true in the model without any change request.
                speak.SetValue(8, 3, 1, new byte[] { 1 });
                program.Send(new RequestSettingReadMessageBag { Id = id });
                program.DeviceModel(id, m => Setting<BoolSetting>(m, VoiceGuidance).Value);

                // ClearPairingList carries no value, so its effect is checked on the device, where
                // the value at (8, 14, 1) becomes empty.
                program.Send(new RequestSettingInvokeMessageBag { Id = id, SettingId = ClearPairingList });
                RunningProgram.WaitUntil(() => speak.GetValue(8, 14, 1).Length == 0);

                // The reset restores both values the write changed, the name and the byte 1 for
                // Bluetooth support, and configuration mode has to end again afterwards.
                program.Send(new RequestSettingsResetMessageBag { Id = id });
                RunningProgram.WaitUntil(() => speak.GetValue(8, 3, 3).SequenceEqual(SimulatedDevice.Text("Conference room")));
                Assert.Equal(new byte[] { 1 }, speak.GetValue(8, 3, 4));
                RunningProgram.WaitUntil(() => !speak.IsInConfigMode);
            });
        }

        [Fact]
        public void ADevicePasswordProtectsSettingsUntilItIsReset()
        {
            RunningProgram.Run(() =>
            {
                var program = RunningProgram.Start();
                var speak = RunningProgram.DeviceFromFile(0x2544);
                // Password bytes are set before attaching, so the first read finds voice guidance
                // protected and disabled, the Bluetooth name unprotected, and no reset to defaults
                // offered.
                speak.SetValue(8, 3, 5, new byte[] { 1, 2, 3, 4 });
                var id = program.AttachAndReadSettings(speak, "Fenlario SPEAK 810");
                var model = program.DeviceModel(id, m => Setting<BoolSetting>(m, VoiceGuidance).IsProtected);

                Assert.False(Setting<BoolSetting>(model, VoiceGuidance).Enabled);
                Assert.False(Setting<TextSetting>(model, BluetoothName).IsProtected);
                Assert.False(model.SupportsResetSettingsToDefaultValues);

                // The test waits for the device's password bytes to become four zero bytes, then
                // reads again before expecting voice guidance editable and reset offered.
                program.Send(new RequestResetPasswordMessageBag { Id = id });
                RunningProgram.WaitUntil(() => speak.GetValue(8, 3, 5).SequenceEqual(new byte[4]));
                program.Send(new RequestSettingReadMessageBag { Id = id });
                model = program.DeviceModel(id, m => !Setting<BoolSetting>(m, VoiceGuidance).IsProtected && Setting<BoolSetting>(m, VoiceGuidance).Enabled);
                Assert.True(model.SupportsResetSettingsToDefaultValues);
            });
        }

        [Fact]
        public void SettingsAreSavedToAndLoadedFromAConfigurationFile()
        {
            RunningProgram.Run(() =>
            {
                var program = RunningProgram.Start();
                var speak = RunningProgram.DeviceFromFile(0x2544);
                var id = program.AttachAndReadSettings(speak, "Fenlario SPEAK 810");
                program.DeviceModel(id, m => Setting<TextSetting>(m, BluetoothName).Value == "Conference room");
                var file = Path.Combine("/tmp/ralmevex-tests", "Speak810Settings.xml");
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                // Deleting a file left by an earlier run keeps the wait below from passing on old
                // content.
                File.Delete(file);

                program.Send(new RequestSaveSettingsConfigurationMessageBag { Id = id, FileName = file });
                RunningProgram.WaitUntil(() => File.ReadAllText(file).Contains("Conference room"));

                // The name and voice guidance are moved away from the saved state and read into
                // the model, so loading the file has values to restore.
                speak.SetValue(8, 3, 3, SimulatedDevice.Text("Other name"));
                speak.SetValue(8, 3, 1, new byte[] { 0 });
                program.Send(new RequestSettingReadMessageBag { Id = id });
                program.DeviceModel(id, m => Setting<TextSetting>(m, BluetoothName).Value == "Other name");
                // The write follows the load, and the device is checked after both: the saved name
                // comes back and voice guidance returns to 1.
                program.Send(new RequestLoadSettingsConfigurationMessageBag { Id = id, FileName = file });
                program.Send(new RequestSettingWriteMessageBag { Id = id });
                RunningProgram.WaitUntil(() => speak.GetValue(8, 3, 3).SequenceEqual(SimulatedDevice.Text("Conference room")));
                Assert.Equal(new byte[] { 1 }, speak.GetValue(8, 3, 1));
                File.Delete(file);
            });
        }
    }
}
