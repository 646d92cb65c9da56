/*
 * Drives the Shell with a simulated device on the USB bus, attached directly or through a dongle,
 * and checks the device model the Shell reports. It covers the model's name, setting groups and
 * firmware information, setting writes and reads against the device's stored values, a setting
 * action, and how unsupported firmware or a wireless link shows. The constructor deletes the
 * database so each test starts without saved device data. Each test runs in RunningProgram.Run and
 * waits for models with DeviceModel or Next, using the static import for Setting.
 */
using System;
using System.Linq;
using Shell.Domain.DataTransferObjects;
using Shell.Domain.Model.DomainService;
using Shell.Domain.Types.DeviceSettings;
using SimulatedUsbBus;
using Xunit;
using static Tests.Shell.RunningProgram;

namespace Tests.Shell
{
    /// <summary>A SPEAK 510 on USB and behind the LINK 360, through the Shell with the SPEAK510Family plug-in loaded by MEF.</summary>
    public class Speak510Tests
    {
        private const string Name = "Fenlario SPEAK 510";
        /// <summary>
        /// Ids of settings in the device's model, looked up with Setting&lt;T&gt;.
        /// </summary>
        private static readonly Guid VoiceGuidance = new Guid("EE99CC80-820A-48CA-8BE6-5C07B5A60FFF");
        private static readonly Guid ButtonConfiguration = new Guid("B2A5EBA0-F088-4B5D-9328-561729820B3F");
        private static readonly Guid SpeedDialNumber = new Guid("32601C29-8807-414D-BB47-B65E2C609B20");
        private static readonly Guid BluetoothName = new Guid("EE0BD563-C68B-47D5-836A-1198FFE3E2FC");
        private static readonly Guid ClearPairingList = new Guid("73088C26-499A-409D-B2CE-BCE9E3A971C8");

        public Speak510Tests()
        {
            RunningProgram.DeleteDatabase();
        }

        [Fact]
        public void ASpeak510OnUsbAppearsWithItsIdentityAndSettings()
        {
            RunningProgram.Run(() =>
            {
                var program = RunningProgram.Start();
                // AttachAndReadSettings returns the model's id; the test then waits for a model
                // carrying the CustomName Meeting room read from the device.
                var id = program.AttachAndReadSettings(RunningProgram.DeviceFromFile(0x0421), Name);
                var model = program.DeviceModel(id, m => m.CustomName == "Meeting room");

                Assert.Equal(Name, model.AudioName);
                Assert.True(model.SupportsSettingsForCurrentFirmwareVersion);
                Assert.Equal(new[] { "Speakerphone", "Softphone (PC)", "Bluetooth", "Product Information" }, model.SettingsGroup.Select(g => g.Name));
                // The last group's static texts, in order: the name, the firmware version and two
                // further values read from the device.
                Assert.Equal(new[] { Name, "2.1.0", "No", "7510-209" }, model.SettingsGroup.Last().Settings.OfType<StaticTextSetting>().Select(s => s.Text));
                Assert.Equal("Redial", Setting<ListSetting>(model, ButtonConfiguration).Value);
                Assert.True(Setting<BoolSetting>(model, VoiceGuidance).Value);
            });
        }

        [Fact]
        public void TheButtonConfigurationAndSpeedDialNumberAreWrittenAndReadBack_AndThePairingListIsCleared()
        {
            RunningProgram.Run(() =>
            {
                var program = RunningProgram.Start();
                var speak = RunningProgram.DeviceFromFile(0x0421);
                var id = program.AttachAndReadSettings(speak, Name);
                var model = program.DeviceModel(id, m => m.CustomName == "Meeting room");

                var buttonFunctions = Setting<ListSetting>(model, ButtonConfiguration).Values;
                // A list setting is changed by sending its full list of values, taken from the
                // model, together with the chosen one.
                program.Send(new RequestSettingChangeMessageBag { Id = id, SettingId = ButtonConfiguration, Value = new ListSetting { Values = buttonFunctions, Value = "Speed dial" } });
                program.Send(new RequestSettingChangeMessageBag { Id = id, SettingId = SpeedDialNumber, Value = new TextSetting { Value = "+4512345678" } });
                program.Send(new RequestSettingChangeMessageBag { Id = id, SettingId = VoiceGuidance, Value = new BoolSetting { Value = false } });
                program.Send(new RequestSettingChangeMessageBag { Id = id, SettingId = BluetoothName, Value = new TextSetting { Value = "Huddle room" } });
                // One write sends all four changes; the model then shows no unsaved changes and
                // the new Bluetooth name as its CustomName.
                program.Send(new RequestSettingWriteMessageBag { Id = id });
                program.DeviceModel(id, m => !m.HasUnsavedChanges && m.CustomName == "Huddle room");
                // The device's stored values now hold the written choices: 1 for the button, the
                // number as device text, and 0 for voice guidance off.
                Assert.Equal(new byte[] { 1 }, speak.GetValue(8, 3, 39));
                Assert.Equal(SimulatedDevice.Text("+4512345678"), speak.GetValue(8, 3, 40));
                Assert.Equal(new byte[] { 0 }, speak.GetValue(8, 3, 1));

                // The values are changed on the device itself, so a read must bring them into the
                // model: 2 reads back as Voice dial, and 112 as the number.
                speak.SetValue(8, 3, 39, new byte[] { 2 });
                speak.SetValue(8, 3, 40, SimulatedDevice.Text("112"));
                program.Send(new RequestSettingReadMessageBag { Id = id });
                program.DeviceModel(id, m => Setting<ListSetting>(m, ButtonConfiguration).Value == "Voice dial" && Setting<TextSetting>(m, SpeedDialNumber).Value == "112");

                // Invoking the button setting must empty the device's value at 8, 14, 1.
                program.Send(new RequestSettingInvokeMessageBag { Id = id, SettingId = ClearPairingList });
                RunningProgram.WaitUntil(() => speak.GetValue(8, 14, 1).Length == 0);
            });
        }

        [Fact]
        public void ASpeak510WithUnsupportedFirmwareShowsOnlyItsFirmwareVersion()
        {
            RunningProgram.Run(() =>
            {
                var program = RunningProgram.Start();
                var speak = RunningProgram.DeviceFromFile(0x0421);
                // Set before attach, so the Shell reads the changed firmware version from the
                // start.
                speak.SetValue(8, 2, 3, SimulatedDevice.Text("1.9.0"));
                var id = program.AttachAndReadSettings(speak, Name);
                var model = program.DeviceModel(id, m => m.SettingsGroup.SelectMany(g => g.Settings).OfType<StaticTextSetting>().Any(s => s.Text == "1.9.0"));

                Assert.False(model.SupportsSettingsForCurrentFirmwareVersion);
                Assert.False(model.SupportsResetSettingsToDefaultValues);
                // Only one setting remains, the firmware version text waited for above.
                Assert.Single(model.SettingsGroup.SelectMany(g => g.Settings));
            });
        }

        [Fact]
        public void ASpeak510BehindTheDongleIsAWirelessDevice()
        {
            RunningProgram.Run(() =>
            {
                var program = RunningProgram.Start();
                // The device behind the dongle must be reported as Bluetooth-connected, with the
                // dongle as its enabler and no USB connection.
                UsbBus.Attach(RunningProgram.DongleWith(0x0421, 8));
                var wireless = program.Next<CreateOrUpdateDeviceDataModelMessageBag>(b => b.DeviceDataModel.Name == Name && b.DeviceDataModel.IsBluetoothConnected).DeviceDataModel;
                Assert.Equal("Fenlario LINK 360", wireless.EnablerName);
                Assert.False(wireless.IsUsbConnected);
            });
        }
    }
}
