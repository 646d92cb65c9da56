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
    /// <summary>
    /// The headset families whose plug-ins rest on the shared settings framework (006 EVOLVE 65,
    /// 028 MOTION, 031 STEALTH), through the Shell with their plug-ins loaded by MEF: each headset of
    /// the device file on USB, then remembered offline, and behind the LINK 360 dongle.
    /// </summary>
    public class HeadsetFamilyTests
    {
        private static readonly Guid SoundProfile = new Guid("815E7634-2DB2-4E59-8469-BF1E935799AD");
        private static readonly Guid MuteReminderTone = new Guid("8FE70A01-BF23-4F1F-A7B1-BA4E51E7B854");
        private static readonly Guid Tone = new Guid("F4B212A2-3051-4CC8-8897-9057DB1EE71E");
        private static readonly Guid ButtonSounds = new Guid("50390AC8-4E2E-44B8-8A6D-5ED0B9CBE971");
        private static readonly Guid AudioProtection = new Guid("C6C4B882-1DC6-4FAA-8D27-B6ED726548C3");
        private static readonly Guid PowerNap = new Guid("3423D0DA-947D-4BDB-BCA8-80432B2B9500");

        public HeadsetFamilyTests()
        {
            RunningProgram.DeleteDatabase();
        }

        /// <summary>
        /// Attaches the headset, checks its identity, writes a list and a bool setting (each by its
        /// GN protocol value id at address 1) and reads them back changed on the device, and detaches
        /// it: its offline record is the family's again.
        /// </summary>
        private static void OnUsbAndOffline(int productId, string name, string[] groups, string firmware, string partNumber,
            Guid list, int listValueId, Guid flag, int flagValueId)
        {
            var program = RunningProgram.Start();
            var headset = RunningProgram.DeviceFromFile(productId);
            var id = program.AttachAndReadSettings(headset, name);
            var model = program.DeviceModel(id, m => Setting<ListSetting>(m, list).Enabled);

            Assert.Equal(name, model.AudioName);
            Assert.Equal(groups, model.SettingsGroup.Select(g => g.Name));
            Assert.Equal(new[] { firmware, partNumber }, model.SettingsGroup.Last().Settings.OfType<StaticTextSetting>().Select(s => s.Text).Where(t => t != name && t != "No"));
            var values = Setting<ListSetting>(model, list).Values;
            Assert.Equal(values[0], Setting<ListSetting>(model, list).Value);
            Assert.True(Setting<BoolSetting>(model, flag).Value);

            program.Send(new RequestSettingChangeMessageBag { Id = id, SettingId = list, Value = new ListSetting { Values = values, Value = values[1] } });
            program.Send(new RequestSettingChangeMessageBag { Id = id, SettingId = flag, Value = new BoolSetting { Value = false } });
            program.Send(new RequestSettingWriteMessageBag { Id = id });
            program.DeviceModel(id, m => !m.HasUnsavedChanges && !Setting<BoolSetting>(m, flag).Value);
            Assert.NotEqual(new byte[] { 0 }, headset.GetValue(1, 3, listValueId));
            Assert.Equal(new byte[] { 0 }, headset.GetValue(1, 3, flagValueId));

            headset.SetValue(1, 3, listValueId, new byte[] { 0 });
            headset.SetValue(1, 3, flagValueId, new byte[] { 1 });
            program.Send(new RequestSettingReadMessageBag { Id = id });
            program.DeviceModel(id, m => Setting<ListSetting>(m, list).Value == values[0] && Setting<BoolSetting>(m, flag).Value);

            // The family's plug-in makes the offline device (with its firmware update feature), not the
            // Shell's stand-in for unknown devices.
            UsbBus.Detach(headset);
            program.DeviceModel(id, m => m.IsOffline && m.SupportsFirmwareUpdate);
        }

        /// <summary>The headset behind the dongle is a wireless device of its own family.</summary>
        private static void BehindTheDongle(int productId, string name)
        {
            var program = RunningProgram.Start();
            UsbBus.Attach(RunningProgram.DongleWith(productId, 1));
            var wireless = program.Next<CreateOrUpdateDeviceDataModelMessageBag>(b => b.DeviceDataModel.Name == name && b.DeviceDataModel.IsBluetoothConnected).DeviceDataModel;
            Assert.Equal("Fenlario LINK 360", wireless.EnablerName);
            Assert.False(wireless.IsUsbConnected);
        }

        [Fact]
        public void AnEvolve65OnUsbShowsItsSettingsWritesThemAndIsRememberedOffline()
        {
            RunningProgram.Run(() => OnUsbAndOffline(0x030C, "Fenlario EVOLVE 65", new[] { "Headset", "Mobile phone", "Softphone (PC)", "Product Information" },
                "2.4.0", "6599-823-309", Tone, 12, ButtonSounds, 13));
        }

        [Fact]
        public void AnEvolve65BehindTheDongleIsAWirelessDevice()
        {
            RunningProgram.Run(() => BehindTheDongle(0x030C, "Fenlario EVOLVE 65"));
        }

        [Fact]
        public void AMotionOnUsbShowsItsSettingsWritesThemAndIsRememberedOffline()
        {
            RunningProgram.Run(() => OnUsbAndOffline(0x094B, "Fenlario MOTION", new[] { "Headset", "Product Information" },
                "3.0.2", "6630-900-105", AudioProtection, 14, PowerNap, 38));
        }

        [Fact]
        public void AMotionBehindTheDongleIsAWirelessDevice()
        {
            RunningProgram.Run(() => BehindTheDongle(0x094B, "Fenlario MOTION"));
        }

        [Fact]
        public void AStealthOnUsbShowsItsSettingsWritesThemAndIsRememberedOffline()
        {
            RunningProgram.Run(() => OnUsbAndOffline(0x0963, "Fenlario STEALTH", new[] { "Headset", "Product Information" },
                "1.1.0", "6903-119", SoundProfile, 12, MuteReminderTone, 15));
        }

        [Fact]
        public void AStealthBehindTheDongleIsAWirelessDevice()
        {
            RunningProgram.Run(() => BehindTheDongle(0x0963, "Fenlario STEALTH"));
        }
    }
}
