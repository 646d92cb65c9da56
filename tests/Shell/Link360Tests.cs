/*
 * Runs the Shell against a simulated dongle taken from the device file. The dongle is attached
 * with its headset disconnected, and each test sends request messages to the program. It then
 * waits for the device model to reach a given state, or polls the dongle's stored values by
 * address, command and id until the expected bytes appear. The softphone installed by the
 * constructor feeds the preferred-softphone list, and Dispose removes it again.
 */
using System;
using System.IO;
using System.Linq;
using Shell.Domain.DataTransferObjects;
using Shell.Domain.Model.DomainService;
using Shell.Domain.Types.DeviceSettings;
using SimulatedUsbBus;
using Xunit;

namespace Tests.Shell
{
    /// <summary>A LINK 360 dongle and the SPEAK 810 behind it, through the Shell with both plug-ins loaded by MEF.</summary>
    public class Link360Tests : IDisposable
    {
        /// <summary>
        /// Setting ids that the Shell uses for the dongle's list settings, passed as SettingId in
        /// change requests and matched against Setting.Id in the model.
        /// </summary>
        private static readonly Guid WirelessRange = new Guid("41F969B6-2C7A-43C4-AB51-D85F71D378D0");
        private static readonly Guid PreferredSoftphone = new Guid("956F90A5-9719-4552-B60A-460ECEAC1834");

        /// <summary>
        /// xUnit builds a new instance for each test and disposes it afterwards, so every test
        /// starts on an empty database with the softphone installed.
        /// </summary>
        public Link360Tests()
        {
            RunningProgram.DeleteDatabase();
            SoftphoneTests.InstallUcOne();
        }

        public void Dispose()
        {
            SoftphoneTests.RemoveUcOne();
        }

        /// <summary>Attaches the dongle, with no headset behind it, and asks for its settings.</summary>
        private static int AttachDongle(RunningProgram program, SimulatedDevice dongle)
        {
            // With the child disconnected, the model holds only the dongle; a test that wants the
            // headset connects it with a Bluetooth request.
            dongle.DisconnectChild();
            return program.AttachAndReadSettings(dongle, "Fenlario LINK 360");
        }

        [Fact]
        public void TheDongleShowsItsSettingsAndTakesItsBluetoothCommands()
        {
            RunningProgram.Run(() =>
            {
                var program = RunningProgram.Start();
                var dongle = RunningProgram.DeviceFromFile(0xA345);
                var id = AttachDongle(program, dongle);
                // Waits until all three groups are present and every setting except static text is
                // enabled, so the assertions below see finished settings.
                var model = program.DeviceModel(id, m => m.SettingsGroup.Count == 3 && m.SettingsGroup.SelectMany(g => g.Settings).All(s => s.Enabled || s is StaticTextSetting));
                Assert.Equal(new[] { "Headset", "Softphone (PC)", "Product Information" }, model.SettingsGroup.Select(g => g.Name));
                Assert.True(model.SupportsChildDevices && model.CanEnterPairingMode && model.CanClearPairingList && model.CanBluetoothConnect);
                Assert.False(model.IsChildConnected);
                Assert.True(model.AutoPairing);
                Assert.True(model.HasAudioName);
                Assert.Equal("Fenlario LINK 360", model.AudioName);

                program.Send(new RequestEnterPairingModeMessageBag { Id = id });
                program.Send(new RequestClearParingListMessageBag { Id = id });
                program.Send(new RequestSetAutoPairingMessageBag { Id = id });
                program.DeviceModel(id, m => !m.AutoPairing);
                // These checks follow the three requests: a write recorded at command 15, an empty
                // value at command 14, and 0 at command 3, id 11, once auto pairing has turned
                // off.
                Assert.True(dongle.HasWritten(1, 15, 1));
                Assert.Empty(dongle.GetValue(1, 14, 1));
                Assert.Equal(new byte[] { 0 }, dongle.GetValue(1, 3, 11));

                program.Send(new RequestBluetoothConnectMessageBag { Id = id });
                // Disconnecting is only offered once a child is connected, so the model is read
                // after IsChildConnected turns true.
                Assert.True(program.DeviceModel(id, m => m.IsChildConnected).CanBluetoothDisconnect);
                program.Send(new RequestSetCommunicationlinkMessageBag { Id = id });
                program.DeviceModel(id, m => m.CommunicationLink);
                Assert.Equal(new byte[] { 1 }, dongle.GetValue(1, 13, 19));

                program.Send(new RequestBluetoothDisconnectMessageBag { Id = id });
                program.DeviceModel(id, m => !m.IsChildConnected);
                Assert.False(dongle.IsChildConnected);
            });
        }

        [Fact]
        public void TheWirelessRangeIsWrittenInConfigurationMode()
        {
            RunningProgram.Run(() =>
            {
                var program = RunningProgram.Start();
                var dongle = RunningProgram.DeviceFromFile(0xA345);
                var id = AttachDongle(program, dongle);
                var range = program.DeviceModel(id, m => m.SettingsGroup.SelectMany(g => g.Settings).Any(s => s.Id == WirelessRange && s.Enabled));
                Assert.Equal("Normal", range.SettingsGroup.SelectMany(g => g.Settings).OfType<ListSetting>().Single(s => s.Id == WirelessRange).Value);

                program.Send(new RequestSettingChangeMessageBag { Id = id, SettingId = WirelessRange, Value = new ListSetting { Values = new[] { "Very low", "Low", "Normal" }.ToList(), Value = "Low" } });
                program.Send(new RequestSettingWriteMessageBag { Id = id });
                // 1 is the normal range, 3 the lowest: power save is on below the normal range (written after the range).
                RunningProgram.WaitUntil(() => dongle.GetValue(1, 3, 9)[0] == 2 && dongle.GetValue(1, 3, 10)[0] == 1);
                // Only after both values are written is the dongle expected to have left
                // configuration mode.
                RunningProgram.WaitUntil(() => !dongle.IsInConfigMode);
            });
        }

        [Fact]
        public void TheDongleLeavesConfigurationModeWhenAWriteThereFails()
        {
            RunningProgram.Run(() =>
            {
                var program = RunningProgram.Start();
                // Loads the dongle's entry from the device file next to the test binaries so one
                // of its values can be removed before the device is built.
                var element = System.Xml.Linq.XDocument.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "devices.xml")).Root.Elements("device").Single(d => (string)d.Attribute("productId") == "0xA345");
                // Power save, written in configuration mode after the range, is not answered.
                element.Elements("value").Single(v => (int)v.Attribute("command") == 3 && (int)v.Attribute("id") == 10).Remove();
                // DeviceFrom builds the simulated device from the edited element rather than from
                // the file.
                var dongle = RunningProgram.DeviceFrom(element);
                var id = AttachDongle(program, dongle);
                program.DeviceModel(id, m => m.SettingsGroup.SelectMany(g => g.Settings).Any(s => s.Id == WirelessRange && s.Enabled));
                program.Send(new RequestSettingChangeMessageBag { Id = id, SettingId = WirelessRange, Value = new ListSetting { Values = new[] { "Very low", "Low", "Normal" }.ToList(), Value = "Low" } });
                program.Send(new RequestSettingWriteMessageBag { Id = id });
                // The test passes once a write at command 13, id 17 is recorded and the dongle is
                // out of configuration mode, even though the power-save write got no answer.
                RunningProgram.WaitUntil(() => dongle.HasWritten(1, 13, 17) && !dongle.IsInConfigMode);
            });
        }

        [Fact]
        public void ThePreferredSoftphoneIsOneOfTheSoftphonesTheShellRuns()
        {
            RunningProgram.Run(() =>
            {
                var program = RunningProgram.Start();
                var dongle = RunningProgram.DeviceFromFile(0xA345);
                var id = AttachDongle(program, dongle);
                // Yields null until the setting appears, so the wait below checks for null before
                // reading Values.
                Func<DeviceDataModel, ListSetting> preferred = m => m.SettingsGroup.SelectMany(g => g.Settings).OfType<ListSetting>().SingleOrDefault(s => s.Id == PreferredSoftphone);
                // The list is built from the softphones the Shell runs, so this waits until the
                // one installed by the constructor is listed.
                var model = program.DeviceModel(id, m => preferred(m) != null && preferred(m).Values.Contains("BroadSoft UC One"));
                Assert.Contains("Standard softphone", preferred(model).Values);

                // The dongle learns the choice by the softphone's GN protocol id.
                program.Send(new RequestSettingChangeMessageBag { Id = id, SettingId = PreferredSoftphone, Value = new ListSetting { Values = preferred(model).Values, Value = "BroadSoft UC One" } });
                program.Send(new RequestSettingWriteMessageBag { Id = id });
                // The installed softphone is stored as 7 at command 3, id 8, and "Standard
                // softphone" as 0xFF below.
                RunningProgram.WaitUntil(() => dongle.GetValue(1, 3, 8)[0] == 7);
                program.Send(new RequestSettingChangeMessageBag { Id = id, SettingId = PreferredSoftphone, Value = new ListSetting { Values = preferred(model).Values, Value = "Standard softphone" } });
                program.Send(new RequestSettingWriteMessageBag { Id = id });
                RunningProgram.WaitUntil(() => dongle.GetValue(1, 3, 8)[0] == 0xFF);
            });
        }

        [Fact]
        public void ASpeak810BehindTheDongleIsAWirelessDevice_OneWithTheSameSpeak810OnUsb()
        {
            RunningProgram.Run(() =>
            {
                var program = RunningProgram.Start();
                // Without DisconnectChild, the file's dongle comes up with its headset already
                // connected, so the wireless model appears without any request.
                UsbBus.Attach(RunningProgram.DeviceFromFile(0xA345));
                var wireless = program.Next<CreateOrUpdateDeviceDataModelMessageBag>(b => b.DeviceDataModel.Name == "Fenlario SPEAK 810" && b.DeviceDataModel.IsBluetoothConnected && b.DeviceDataModel.EnablerName == "Fenlario LINK 360").DeviceDataModel;
                Assert.False(wireless.IsUsbConnected);

                // Attaching the headset over USB updates the wireless model's own Id with both
                // connections set, instead of creating a second device.
                UsbBus.Attach(RunningProgram.DeviceFromFile(0x2544));
                program.Next<CreateOrUpdateDeviceDataModelMessageBag>(b => b.DeviceDataModel.Id == wireless.Id && b.DeviceDataModel.IsUsbConnected && b.DeviceDataModel.IsBluetoothConnected);
            });
        }
    }
}
