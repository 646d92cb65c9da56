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
    /// <summary>An EVOLVE 30 II on USB, through the Shell with the EVOLVE30 II plug-in loaded by MEF from its folder.</summary>
    public class Evolve30IITests
    {
        private const string Name = "Fenlario EVOLVE 30 II";
        private static readonly Guid ButtonSounds = new Guid("50390AC8-4E2E-44B8-8A6D-5ED0B9CBE971");

        public Evolve30IITests()
        {
            RunningProgram.DeleteDatabase();
        }

        private static T Setting<T>(DeviceDataModel model, Guid id) where T : class, IBaseSetting
        {
            return model.SettingsGroup.SelectMany(g => g.Settings).SingleOrDefault(s => s.Id == id) as T;
        }

        [Fact]
        public void AnEvolve30IIAppearsWithItsIdentitySettingsAndErrorCodes()
        {
            RunningProgram.Run(() =>
            {
                var program = RunningProgram.Start();
                var id = program.AttachAndReadSettings(RunningProgram.DeviceFromFile(0x0312), Name);
                var model = program.DeviceModel(id, m => Setting<BoolSetting>(m, ButtonSounds).Enabled);

                Assert.Equal(Name, model.AudioName);
                Assert.Equal(new[] { "Headset", "Softphone (PC)", "Product Information" }, model.SettingsGroup.Select(g => g.Name));
                Assert.Equal(new[] { Name, "2.0.1", "Yes", "5399-823-309" }, model.SettingsGroup.Last().Settings.OfType<StaticTextSetting>().Select(s => s.Text));
                Assert.True(Setting<BoolSetting>(model, ButtonSounds).Value);

                var zip = Path.Combine("/tmp/ralmevex-tests", "Evolve30IIDiagnostics.zip");
                Directory.CreateDirectory(Path.GetDirectoryName(zip));
                program.Send(new RequestSaveDiagnosticReportMessageBag { FileName = zip });
                program.Drain();
                var devices = ModelCollectionTests.ZipEntry(zip, "Devices.txt");
                File.Delete(zip);
                Assert.Contains("Serial number: E30000000001", devices);
                Assert.Contains("1:0xDEAD0080", devices);
                Assert.Contains("2:0x00001A2B", devices);
                Assert.Contains("Total error codes: 2", devices);
            });
        }
    }
}
