/*
 * Runs firmware updates end to end against simulated devices on a simulated USB bus. Helpers build
 * a device, attach it and find it through a device scanner, write DFU files and zipped build
 * vectors into a per-instance temporary folder, and run an updater until it reports completion
 * while recording its progress. Each test builds a device and a file, asks the updater factory for
 * an updater, checks its type and precondition status, and then uses Run and AssertUpdated to
 * check that the device is back in normal mode on the new version. Devices listed in attached are
 * detached, and the folder is deleted, in Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using FirmwareUpdateApi;
using Ionic.Zip;
using SimulatedUsbBus;
using UsbDeviceInfo;
using Xunit;

namespace Tests.FirmwareUpdateApi
{
    /// <summary>
    /// Firmware updates through the library's factory: a device from the device database, in normal
    /// mode on the simulated bus, is put in firmware update mode, takes the image and comes back in
    /// normal mode running it.
    /// </summary>
    public class FirmwareUpdaterTests : IDisposable
    {
        /// <summary>
        /// The vendor id of every simulated device built here, of the DFU suffix DfuFile writes,
        /// and of the factory's lookups by vendor and product id.
        /// </summary>
        private const int VendorId = 0x0B0E;
        /// <summary>
        /// Devices that Dispose detaches from the bus. Attach adds to it, and tests also add
        /// devices that only go on the bus later, through request callbacks.
        /// </summary>
        private readonly List<SimulatedDevice> attached = new List<SimulatedDevice>();
        /// <summary>
        /// xUnit creates a new instance for each test, so each test writes its DFU files and build
        /// vector into a fresh folder named with a new GUID.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "fwu-tests-" + Guid.NewGuid().ToString("N"));

        public FirmwareUpdaterTests()
        {
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            // Serial numbers come from product ids, and several tests reuse the same ids. A device
            // left on the bus would make the scanner's Single lookup in a later test find two
            // matches and throw.
            attached.ForEach(UsbBus.Detach);
            // Deleted recursively, because it holds every file the test wrote.
            Directory.Delete(folder, true);
        }

        internal static SimulatedDevice Device(int productId, int dfuProductId, string version)
        {
            // The serial number is "FW" plus the product id in four hex digits, so 0x2F01 gives
            // "FW2F01". The firmware version and the text value set below both start at version,
            // and AssertUpdated checks that both changed.
            var device = new SimulatedDevice(VendorId, productId, "Headset", "FW" + productId.ToString("X4"), new Version(version)) { FirmwareUpdateModeProductId = dfuProductId };
            device.AddCollection(SimulatedDevice.GnProtocolUsagePage);
            // AssertUpdated compares the value at (1, 2, 3) with the new version's text after the
            // update.
            device.SetValue(1, 2, 3, SimulatedDevice.Text(version));
            return device;
        }

        internal static UsbHidDeviceInfo Attach(SimulatedDevice device, List<SimulatedDevice> attached)
        {
            // The device is added before it is attached, so Dispose still detaches it if the
            // lookup below throws.
            attached.Add(device);
            using (var scanner = new UsbDeviceScanner.UsbDeviceScanner())
            {
                // The device is on the bus before the scanner starts, so the scan finds it.
                UsbBus.Attach(device);
                scanner.Start();
                // Single throws when no attached device, or more than one, has this serial number.
                return scanner.AttachedFenlarioHidDevices.Single(d => d.SerialNumber == device.SerialNumber);
            }
        }

        private FwuDevice Open(SimulatedDevice device)
        {
            // The factory builds the device from the scanned info and the device database file
            // named here.
            return FwuDeviceFactory.CreateFwuDevice(Attach(device, attached), "FwuDevices.xml");
        }

        /// <summary>A DFU file: the simulated image (its first line is its comment) and the DFU suffix.</summary>
        internal static string DfuFile(string folder, string name, int productId, string comment)
        {
            // The image is the comment as ASCII, a newline and 5000 zero bytes. The comment
            // "2.0.0" gives 6 bytes followed by the zeros.
            var image = Encoding.ASCII.GetBytes(comment + "\n").Concat(new byte[5000]).ToList();
            // This is the 16-byte suffix of the USB DFU standard. It holds bcdDevice 0, the
            // product id little-endian (0x2F02 becomes 0x02, 0x2F), the vendor id little-endian
            // (0x0E, 0x0B), bcdDFU 0x0100, the "UFD" signature and the length 16, and four zero
            // bytes close it.
            image.AddRange(new byte[] { 0, 0, (byte)productId, (byte)(productId >> 8), VendorId & 0xFF, VendorId >> 8, 0, 1, (byte)'U', (byte)'F', (byte)'D', 16, 0, 0, 0, 0 });
            var file = Path.Combine(folder, name);
            File.WriteAllBytes(file, image.ToArray());
            return file;
        }

        /// <summary>A build vector: info.xml, listing the files with their content, target and version, and the files.</summary>
        internal static string BuildVector(string folder, string version, int productId, params Tuple<string, string, byte[]>[] files)
        {
            // Overload with no extra elements in info.xml.
            return BuildVector(folder, version, productId, "", files);
        }

        /// <summary>
        /// elements is inserted as raw XML after the target product ids and before the regions, as
        /// the bootloader threshold test does with its element.
        /// </summary>
        internal static string BuildVector(string folder, string version, int productId, string elements, params Tuple<string, string, byte[]>[] files)
        {
            var info = new StringBuilder();
            // The product id is written in four hex digits, so 0x2F52 becomes "0x2F52". It is the
            // only target product id listed.
            info.AppendFormat("<buildVector version=\"{0}\"><targetUsbPids><usbPid>0x{1:X4}</usbPid></targetUsbPids>", version, productId);
            // There is a single region with id 1, which langpack entries point to with their
            // regionId element.
            info.Append(elements).Append("<regions><region id=\"1\" name=\"Region 1\" /></regions><files>");
            // The name is always vector.zip, so a second call in the same folder would overwrite
            // the first.
            var zipFile = Path.Combine(folder, "vector.zip");
            using (var zip = new ZipFile())
            {
                foreach (var file in files)
                {
                    // Item2 goes into the file element as raw XML (content, target and so on), and
                    // every file gets the vector's own version.
                    info.AppendFormat("<file name=\"{0}\">{1}<version>{2}</version></file>", file.Item1, file.Item2, version);
                    // Item1 names both the info.xml entry and the zip entry, so the two match.
                    zip.AddEntry(file.Item1, file.Item3);
                }
                // info.xml is added only after the loop, because each file's element must be
                // appended first, and the closing tags go on last.
                zip.AddEntry("info.xml", info.Append("</files></buildVector>").ToString());
                zip.Save(zipFile);
            }
            return zipFile;
        }

        /// <summary>Starts the update and waits for its end: the progress reported, in order.</summary>
        internal static List<Tuple<int, FirmwareUpdateProgressStatus>> Run(IFirmwareUpdater updater)
        {
            var progress = new List<Tuple<int, FirmwareUpdateProgressStatus>>();
            var done = new ManualResetEventSlim();
            // The handler may be raised from the updater's own threads, so the list is only
            // touched under its lock. The handler stays subscribed after Run returns.
            updater.ProgressChanged += (percent, status, isCompleted, message) =>
            {
                lock (progress) progress.Add(Tuple.Create(percent, status));
                // Only the event with isCompleted set releases the wait, whatever its status, so a
                // failed update also ends Run.
                if (isCompleted) done.Set();
            };
            // A false return fails the test at once instead of waiting out the timeout.
            Assert.True(updater.StartUpdate());
            // If no completing event comes within two minutes, the test fails with this message.
            Assert.True(done.Wait(TimeSpan.FromMinutes(2)), "the update did not end");
            // A copy is taken under the lock, so events raised later do not change the list the
            // caller checks.
            lock (progress) return progress.ToList();
        }

        internal static void AssertUpdated(SimulatedDevice device, List<Tuple<int, FirmwareUpdateProgressStatus>> progress, string version)
        {
            // The last event must be exactly 100 percent with Completed.
            Assert.Equal(Tuple.Create(100, FirmwareUpdateProgressStatus.Completed), progress.Last());
            // At least one event must have a percentage strictly between 0 and 100, so an updater
            // that only reports its start and end fails.
            Assert.Contains(progress, p => p.Item1 > 0 && p.Item1 < 100);
            Assert.False(device.IsInFirmwareUpdateMode);
            Assert.Equal(new Version(version), device.FirmwareVersion);
            Assert.Equal(SimulatedDevice.Text(version), device.GetValue(1, 2, 3));
        }

        [Fact]
        public void AnStmDeviceIsUpdatedFromADfuFile()
        {
            // Normal-mode product id 0x2F01 and firmware-update-mode product id 0x2F02. The DFU
            // file below targets the update-mode id, not the normal one.
            var device = Device(0x2F01, 0x2F02, "1.0.0");
            var file = DfuFile(folder, "stm.dfu", 0x2F02, "2.0.0");
            // The factory picks the updater type from the device and the file.
            using (var updater = FirmwareUpdaterFactory.GetFirmwareUpdater(Open(device), file))
            {
                Assert.IsType<StmFirmwareUpdater>(updater);
                Assert.Equal(PreconditionStatusCode.Ok, updater.PreconditionStatus);
                AssertUpdated(device, Run(updater), "2.0.0");
            }
        }

        [Fact]
        public void ADeviceLeftInFirmwareUpdateModeIsRecognisedAndRecovered()
        {
            var device = Device(0x2F01, 0x2F02, "1.0.0");
            // The device is attached in normal mode and only then switched to its update mode, so
            // the factory first meets it there.
            Attach(device, attached);
            device.EnterFirmwareUpdateMode();
            bool normalMode, firmwareUpdateMode;
            // The lookup uses the product id the device reports now, in update mode. The out flag
            // firmwareUpdateMode being true shows the database knows that id as an update-mode id.
            Assert.True(FwuDeviceFactory.IsKnownDevice(VendorId, device.ProductId, out normalMode, out firmwareUpdateMode, "FwuDevices.xml"));
            Assert.True(firmwareUpdateMode);
            // The recoverable device is built from the vendor and product ids alone, without
            // scanner info.
            var recoverable = FwuDeviceFactory.CreateRecoverableDevice(VendorId, device.ProductId, "FwuDevices.xml");
            using (var updater = FirmwareUpdaterFactory.GetFirmwareUpdater(recoverable, DfuFile(folder, "stm.dfu", 0x2F02, "2.0.0")))
            {
                AssertUpdated(device, Run(updater), "2.0.0");
            }
        }

        [Fact]
        public void ACsrDeviceIsUpdatedFromADfuFile_WhileAnotherKindOfDeviceIsInItsUpdateMode()
        {
            // A second device stays on the bus in its own update mode for the whole update of the
            // device below.
            var stm = Device(0x2F01, 0x2F02, "1.0.0");
            Attach(stm, attached);
            stm.EnterFirmwareUpdateMode();
            // The device is built from XML by the Shell tests' helper. Its attributes mirror what
            // Device sets, plus the csrDfu flag and the update-mode product id 0x2F12 that the
            // file below targets.
            var device = Shell.RunningProgram.DeviceFrom(System.Xml.Linq.XElement.Parse(
                "<device vendorId='0x0B0E' productId='0x2F11' dfuProductId='0x2F12' csrDfu='true' serialNumber='FW2F11' firmwareVersion='1.0.0'>" +
                "<collection usagePage='0xFF00'/><value address='1' command='2' id='3' text='1.0.0'/></device>"));
            // The version is taken as the last token of the file's first line, as the
            // FirmwareFileVersion assertion shows: "1 2.1.0" gives 2.1.0.
            var file = DfuFile(folder, "csr.dfu", 0x2F12, "1 2.1.0");
            using (var updater = FirmwareUpdaterFactory.GetFirmwareUpdater(Open(device), file))
            {
                Assert.Equal(PreconditionStatusCode.Ok, updater.PreconditionStatus);
                Assert.Equal(new Version(2, 1, 0), updater.FirmwareFileVersion);
                AssertUpdated(device, Run(updater), "2.1.0");
            }
        }

        [Theory]
        [InlineData(0x2F11, 0x2F12, "headset")]
        [InlineData(0x2F61, 0x2F62, "dongle")]
        public void ACsrDeviceIsUpdatedFromTheDfuFileOfABuildVector(int productId, int dfuProductId, string target)
        {
            var device = Device(productId, dfuProductId, "1.0.0");
            // This sets the same flag that the csrDfu attribute sets in the test above.
            device.IsCsrDfuDevice = true;
            // The DFU file is read back to be embedded in the zip. The vector's target product id
            // is the update-mode id, as in the DFU suffix.
            var dfu = File.ReadAllBytes(DfuFile(folder, "firmware.dfu", dfuProductId, "1 2.2.0"));
            var file = BuildVector(folder, "2.2.0", dfuProductId, Tuple.Create("firmware.dfu", "<content>firmware</content><target>" + target + "</target>", dfu));
            using (var updater = FirmwareUpdaterFactory.GetFirmwareUpdater(Open(device), file))
            {
                Assert.Equal(PreconditionStatusCode.Ok, updater.PreconditionStatus);
                // MainVersion is the version attribute of the buildVector element.
                Assert.Equal(new Version(2, 2, 0), updater.BuildVectorInfo.MainVersion);
                AssertUpdated(device, Run(updater), "2.2.0");
            }
        }

        [Fact]
        public void ADfuFileForAnotherProductIsRefusedAndTheDeviceStaysInNormalMode()
        {
            var device = Device(0x2F11, 0x2F12, "1.0.0");
            // The file targets 0x2F02, while this device's update-mode id is 0x2F12, so the
            // precondition is WrongDfuFile.
            var file = DfuFile(folder, "other.dfu", 0x2F02, "1 2.1.0");
            using (var updater = FirmwareUpdaterFactory.GetFirmwareUpdater(Open(device), file))
            {
                Assert.Equal(PreconditionStatusCode.WrongDfuFile, updater.PreconditionStatus);
                Assert.False(updater.StartUpdate());
            }
            // The refused start left the device in normal mode on its old version, even after the
            // updater was disposed.
            Assert.False(device.IsInFirmwareUpdateMode);
            Assert.Equal(new Version(1, 0, 0), device.FirmwareVersion);
        }

        [Fact]
        public void AConexantHeadsetIsUpdatedFromABuildVector()
        {
            var device = Device(0x2F31, 0x2F32, "1.0.0");
            // This is a plain binary, not a DFU file. Its first line carries the version, followed
            // by 10000 zero bytes.
            var image = Encoding.ASCII.GetBytes("4.0.0\n").Concat(new byte[10000]).ToArray();
            var file = BuildVector(folder, "4.0.0", 0x2F32, Tuple.Create("dsp.bin", "<content>firmware</content><target>headset</target>", image));
            using (var updater = FirmwareUpdaterFactory.GetFirmwareUpdater(Open(device), file))
            {
                Assert.IsType<ConexantFirmwareUpdater>(updater);
                Assert.Equal(PreconditionStatusCode.Ok, updater.PreconditionStatus);
                AssertUpdated(device, Run(updater), "4.0.0");
            }
        }

        /// <summary>
        /// A base with a docked headset: the base's Bluetooth core and ARM processor (graphics,
        /// language pack, two flash images) and the headset, each in its own firmware update mode.
        /// The base shows the headset on USB, and its ARM processor's or Bluetooth core's update
        /// mode, when it grants the permission to update that part.
        /// </summary>
        [Fact]
        public void ABaseWithItsDockedHeadsetIsUpdatedTargetByTarget()
        {
            // Update-mode product id 0, because the base enters its update modes only through the
            // requests below, each setting its own product id first.
            var baseDevice = Device(0x1061, 0, "1.0.0");
            var headset = Device(0x094B, 0x094A, "1.0.0");
            headset.IsCsrDfuDevice = true;
            headset.FirmwareAddress = 8;
            // The headset's value (8, 15, 0x16) matches its firmware address, 8, and the request
            // below, and is set empty.
            headset.SetValue(8, 15, 0x16, new byte[0]);
            // Version values of the base's parts start at 1.0.0. After the update, three of them
            // are checked against the files' first lines.
            foreach (var value in new[] { Tuple.Create(1, 2, 9), Tuple.Create(1, 2, 6), Tuple.Create(2, 2, 3), Tuple.Create(10, 2, 3) })
            {
                baseDevice.SetValue(value.Item1, value.Item2, value.Item3, SimulatedDevice.Text("1.0.0"));
            }
            baseDevice.SetValue(1, 2, 1, new byte[] { 0, 0, 0x44 });
            baseDevice.SetValue(1, 2, 7, new byte[] { 1 });
            baseDevice.SetValue(10, 0x13, 8, new byte[] { 0x09, 0x04 });
            baseDevice.SetValue(1, 15, 0x10, new byte[] { 0, 0 });
            baseDevice.SetValue(1, 15, 0x11, new byte[0]);
            // Granting this request swaps the base for the headset on the bus, and the headset's
            // own request below swaps them back.
            baseDevice.OnRequest(1, 15, new byte[] { 0x10, 0x0A }, () => { UsbBus.Detach(baseDevice); UsbBus.Attach(headset); });
            headset.OnRequest(8, 15, new byte[] { 0x16 }, () => { UsbBus.Detach(headset); UsbBus.Attach(baseDevice); });
            // The product id given here for update mode is set before entering that mode.
            baseDevice.OnRequest(1, 15, new byte[] { 0x10, 0x02 }, () => { baseDevice.FirmwareUpdateModeProductId = 0x1065; baseDevice.EnterFirmwareUpdateMode(); });
            // 0x1060 is the product id that bc.dfu below targets, and this mode also uses the DFU
            // flag.
            baseDevice.OnRequest(1, 15, new byte[] { 0x10, 0x01 }, () => { baseDevice.FirmwareUpdateModeProductId = 0x1060; baseDevice.IsCsrDfuDevice = true; baseDevice.EnterFirmwareUpdateMode(); });
            // The headset only reaches the bus through a callback, so it is added here for Dispose
            // to detach.
            attached.Add(headset);

            // Images are just the first line and a newline, with no padding.
            Func<string, byte[]> image = text => Encoding.ASCII.GetBytes(text + "\n");
            // The first lines of gfx, lang and arm name the (address, id) pairs (1, 9), (1, 6) and
            // (2, 3) that are checked after the update.
            var file = BuildVector(folder, "2.0.0", 0x1061,
                Tuple.Create("bc.dfu", "<content>firmware</content><target>base</target><subtarget>bluecore</subtarget>", File.ReadAllBytes(DfuFile(folder, "bc.dfu", 0x1060, "2.0.0"))),
                Tuple.Create("hs.dfu", "<content>firmware</content><target>headset</target><language id=\"0x0409\">English</language>", File.ReadAllBytes(DfuFile(folder, "hs.dfu", 0x094A, "2.0.0"))),
                Tuple.Create("arm.bin", "<content>firmware</content><target>base</target><subtarget>arm</subtarget>", image("2 3 2.0.0")),
                Tuple.Create("armext.bin", "<content>firmware</content><target>base</target><subtarget>arm-ext</subtarget>", image("2 3 2.0.0")),
                Tuple.Create("gfx.bin", "<content>graphics</content><target>base</target>", image("1 9 2.0.0")),
                Tuple.Create("lang.bin", "<content>langpack</content><target>base</target><regionId>1</regionId>", image("1 6 2.0.0")));
            using (var updater = FirmwareUpdaterFactory.GetFirmwareUpdater(Open(baseDevice), file))
            {
                Assert.IsType<CphAdvanceFirmwareUpdater>(updater);
                Assert.Equal(PreconditionStatusCode.Ok, updater.PreconditionStatus);
                AssertUpdated(baseDevice, Run(updater), "2.0.0");
            }
            Assert.Equal(new Version(2, 0, 0), headset.FirmwareVersion);
            foreach (var value in new[] { Tuple.Create(1, 9), Tuple.Create(1, 6), Tuple.Create(2, 3) })
            {
                Assert.Equal(SimulatedDevice.Text("2.0.0"), baseDevice.GetValue(value.Item1, 2, value.Item2));
            }
        }

        /// <summary>
        /// A base with a docked headset, of the older generation: each part goes to its firmware
        /// update mode in turn, then each is updated, and the caller hands the base back to the
        /// updater when it is attached again in normal mode.
        /// </summary>
        [Fact]
        public void ACsrAndStmBaseIsUpdatedPartByPartAndCompletesWhenTheBaseIsBack()
        {
            // The base's update-mode id 0x1001 is the one that bc.dfu below targets.
            var baseDevice = Device(0x2F41, 0x1001, "1.0.0");
            baseDevice.IsCsrDfuDevice = true;
            // Headset and processor are separate devices that go on the bus only when the base
            // grants their request.
            var headset = new SimulatedDevice(VendorId, 0x1003, "Headset", "HS1003", new Version(1, 0, 0)) { FirmwareUpdateModeProductId = 0x1000, UsbPort = 3, IsCsrDfuDevice = true };
            var stm = new SimulatedDevice(VendorId, 0x1004, "Base processor", "ST1004", new Version(1, 0, 0)) { FirmwareUpdateModeProductId = 0x1002 };
            foreach (var value in new[] { Tuple.Create(1, 9), Tuple.Create(1, 6), Tuple.Create(2, 3), Tuple.Create(10, 3) })
            {
                baseDevice.SetValue(value.Item1, 2, value.Item2, SimulatedDevice.Text("1.0.0"));
            }
            baseDevice.SetValue(1, 2, 7, new byte[] { 1 });
            baseDevice.SetValue(1, 15, 0x10, new byte[] { 0, 0 });
            baseDevice.SetValue(1, 15, 0x11, new byte[0]);
            // Request 0x0A puts the headset, and 0x02 the processor, into update mode and attaches
            // it next to the base, which stays on the bus.
            foreach (var part in new[] { Tuple.Create((byte)0x0A, headset), Tuple.Create((byte)0x02, stm) })
            {
                baseDevice.OnRequest(1, 15, new byte[] { 0x10, part.Item1 }, () => { part.Item2.EnterFirmwareUpdateMode(); UsbBus.Attach(part.Item2); });
                attached.Add(part.Item2);
            }
            // The base itself enters update mode with its own update-mode product id, 0x1001.
            baseDevice.OnRequest(1, 15, new byte[] { 0x10, 0x01 }, baseDevice.EnterFirmwareUpdateMode);

            // arm, gfx and lang are all DFU files for 0x1002, the processor's update-mode id, and
            // the processor receives exactly those three images.
            var file = BuildVector(folder, "2.0.0", 0x1001,
                Tuple.Create("bc.dfu", "<content>firmware</content><target>base</target><subtarget>bluecore</subtarget>", File.ReadAllBytes(DfuFile(folder, "bc.dfu", 0x1001, "2.0.0"))),
                Tuple.Create("hs.dfu", "<content>firmware</content><target>headset</target><subtarget>bluecore</subtarget>", File.ReadAllBytes(DfuFile(folder, "hs.dfu", 0x1000, "2.0.0"))),
                Tuple.Create("arm.dfu", "<content>firmware</content><target>base</target><subtarget>arm</subtarget>", File.ReadAllBytes(DfuFile(folder, "arm.dfu", 0x1002, "2 3 2.0.0"))),
                Tuple.Create("gfx.dfu", "<content>graphics</content><target>base</target>", File.ReadAllBytes(DfuFile(folder, "gfx.dfu", 0x1002, "1 9 2.0.0"))),
                Tuple.Create("lang.dfu", "<content>langpack</content><target>base</target><regionId>1</regionId>", File.ReadAllBytes(DfuFile(folder, "lang.dfu", 0x1002, "1 6 2.0.0"))));
            using (var updater = FirmwareUpdaterFactory.GetFirmwareUpdater(Open(baseDevice), file))
            {
                Assert.IsType<CsrStmFirmwareUpdater>(updater);
                Assert.Equal(PreconditionStatusCode.Ok, updater.PreconditionStatus);
                // This handler is subscribed before Run adds its own, so both see every event.
                updater.ProgressChanged += (percent, status, isCompleted, message) =>
                {
                    // This fires on the 100-percent ReturningToNormalMode event that does not
                    // complete the update. Handing the base back is what leads to the completing
                    // event Run waits for.
                    if (status == FirmwareUpdateProgressStatus.ReturningToNormalMode && percent == 100 && !isCompleted)
                    {
                        // The work runs on another task so the handler returns to the updater's
                        // thread at once.
                        System.Threading.Tasks.Task.Run(() =>
                        {
                            while (baseDevice.IsInFirmwareUpdateMode) Thread.Sleep(100);
                            using (var scanner = new UsbDeviceScanner.UsbDeviceScanner())
                            {
                                scanner.Start();
                                var info = scanner.AttachedFenlarioHidDevices.Single(d => d.SerialNumber == baseDevice.SerialNumber);
                                ((CsrStmFirmwareUpdater)updater).OnDeviceAttachedAfterUpdate(FwuDeviceFactory.CreateFwuDevice(info, "FwuDevices.xml"));
                            }
                        });
                    }
                };
                AssertUpdated(baseDevice, Run(updater), "2.0.0");
            }
            Assert.Equal(new Version(2, 0, 0), headset.FirmwareVersion);
            // The processor took the arm, gfx and lang images.
            Assert.Equal(3, stm.Images.Count);
        }

        /// <summary>
        /// Builds a file entry for the base's arm subtarget with a target id and update order. The
        /// image is only the given first line.
        /// </summary>
        private static Tuple<string, string, byte[]> BootloaderImage(string name, string content, int target, int order, string firstLine)
        {
            var xml = string.Format("<content>{0}</content><target>base</target><subtarget>arm</subtarget><sysalorHidTargetId>{1}</sysalorHidTargetId><updateOrder>{2}</updateOrder>", content, target, order);
            return Tuple.Create(name, xml, Encoding.ASCII.GetBytes(firstLine + "\n"));
        }

        [Fact]
        public void AHidBootloaderDeviceTakesTheImagesOfTheBuildVectorInTheirOrder()
        {
            var device = Device(0x2F51, 0x2F52, "1.0.0");
            // The graphics image's first line "1 9 2.0.0" matches the value (1, 2, 9), which is
            // checked after the update.
            device.SetValue(1, 2, 9, SimulatedDevice.Text("1.0.0"));
            // Graphics has order 1 and firmware order 2, so graphics goes first although it is
            // listed second.
            var file = BuildVector(folder, "2.0.0", 0x2F52,
                BootloaderImage("fw.bin", "firmware", 17, 2, "2.0.0"),
                BootloaderImage("gfx.bin", "graphics", 19, 1, "1 9 2.0.0"));
            using (var updater = FirmwareUpdaterFactory.GetFirmwareUpdater(Open(device), file))
            {
                Assert.IsType<SysalorFirmwareUpdater>(updater);
                // This updater reports Match, not Ok, as its precondition.
                Assert.Equal(PreconditionStatusCode.Match, updater.PreconditionStatus);
                var progress = Run(updater);
                AssertUpdated(device, progress, "2.0.0");
                // The progress of the images runs once to 100%.
                Assert.Equal(progress.Select(p => p.Item1).OrderBy(p => p), progress.Select(p => p.Item1));
            }
            Assert.Equal(SimulatedDevice.Text("2.0.0"), device.GetValue(1, 2, 9));
        }

        [Fact]
        public void AHidBootloaderDeviceBelowTheBuildVectorsThresholdAlsoTakesTheBootloader()
        {
            // Version 1.0.0 is below the 1.5.0 threshold in the element, so the factory returns
            // the updater that also writes both bootloader images.
            var device = Device(0x2F51, 0x2F52, "1.0.0");
            var file = BuildVector(folder, "2.0.0", 0x2F52, "<updateBootloaderIfFwVersionIsBelow>1.5.0</updateBootloaderIfFwVersionIsBelow>",
                BootloaderImage("fw.bin", "firmware", 17, 1, "2.0.0"),
                BootloaderImage("ssp.bin", "bootloader", 17, 0, "1 16 2.0.0"),
                BootloaderImage("sst.bin", "bootloaderloader", 17, 0, "1 17 2.0.0"));
            using (var updater = FirmwareUpdaterFactory.GetFirmwareUpdater(Open(device), file))
            {
                Assert.IsType<SysalorBootloaderAndFirmwareUpdater>(updater);
                AssertUpdated(device, Run(updater), "2.0.0");
            }
            // The bootloader images' first lines named ids 16 and 17 at address 1.
            Assert.Equal(SimulatedDevice.Text("2.0.0"), device.GetValue(1, 2, 16));
            Assert.Equal(SimulatedDevice.Text("2.0.0"), device.GetValue(1, 2, 17));
        }

        /// <summary>An adapter with a wireless headset behind it, reached through the transport unit.</summary>
        private static SimulatedDevice Adapter(int productId, int dfuProductId, int transportAddress, bool headsetConnected)
        {
            var adapter = Device(productId, dfuProductId, "1.0.0");
            // The transport address goes to OtaAddresses, and the two values at it are set before
            // any update.
            adapter.OtaAddresses.Add(transportAddress);
            adapter.SetValue(transportAddress, 2, 0x14, new byte[] { 0x01, 0x07 });
            adapter.SetValue(transportAddress, 2, 0x13, new byte[] { 0x72, 0x2F });
            // The headset's version sits in the child values at (4, 2, 3). The adapter reports it
            // through GetValue only while the child is connected, as the tests below check after
            // connecting.
            adapter.ChildValues[Tuple.Create(4, 2, 3)] = SimulatedDevice.Text("1.0.0");
            if (headsetConnected)
            {
                adapter.ConnectChild();
            }
            return adapter;
        }

        [Fact]
        public void AWirelessHeadsetIsUpdatedOverTheAirThroughItsAdapter_NotWithNoHeadsetBehindIt()
        {
            var adapter = Adapter(0x2F61, 0x2F62, 0x20, false);
            var file = DfuFile(folder, "headset.dfu", 0x2F72, "1 2.0.0");
            FirmwareUpdaterFactory.ReturnCode rc;
            // The OTA target is built from the database by vendor and product id, and the same
            // target and device are reused for both updaters.
            var target = FwuDeviceFactory.CreateOtaDevice(VendorId, 0x2F72, "FwuDevices.xml");
            var device = Open(adapter);
            using (var updater = FirmwareUpdaterFactory.GetOverTheAirFirmwareUpdater(device, file, 0x2F72, target, out rc))
            {
                // With no headset behind the adapter, the update ends at 0 percent with
                // CommunicationError. The return code is not checked here.
                Assert.Equal(Tuple.Create(0, FirmwareUpdateProgressStatus.CommunicationError), Run(updater).Last());
            }
            adapter.ConnectChild();
            // After connecting, the adapter reports the headset's old version.
            Assert.Equal(SimulatedDevice.Text("1.0.0"), adapter.GetValue(4, 2, 3));
            using (var updater = FirmwareUpdaterFactory.GetOverTheAirFirmwareUpdater(device, file, 0x2F72, target, out rc))
            {
                Assert.Equal(FirmwareUpdaterFactory.ReturnCode.Success, rc);
                Assert.Equal(PreconditionStatusCode.Ok, updater.PreconditionStatus);
                Assert.Equal(Tuple.Create(100, FirmwareUpdateProgressStatus.Completed), Run(updater).Last());
            }
            Assert.Equal(SimulatedDevice.Text("2.0.0"), adapter.GetValue(4, 2, 3));
        }

        [Fact]
        public void AnOverTheAirUpdateIsRefusedForAHeadsetOfAnotherProduct()
        {
            var adapter = Adapter(0x2F61, 0x2F62, 0x20, true);
            FirmwareUpdaterFactory.ReturnCode rc;
            var target = FwuDeviceFactory.CreateOtaDevice(VendorId, 0x2F72, "FwuDevices.xml");
            // The file targets 0x2F72, but 0x2F73 is requested, so the factory returns null and
            // sets this return code.
            Assert.Null(FirmwareUpdaterFactory.GetOverTheAirFirmwareUpdater(Open(adapter), DfuFile(folder, "headset.dfu", 0x2F72, "1 2.0.0"), 0x2F73, target, out rc));
            Assert.Equal(FirmwareUpdaterFactory.ReturnCode.TargetDeviceDoesNotMatchProductId, rc);
        }

        [Fact]
        public void AHeadsetIsUpdatedOverTheAirThroughItsUsbTransport()
        {
            // The transport is at 0x21 here instead of 0x20.
            var adapter = Adapter(0x2F61, 0x2F62, 0x21, true);
            var file = DfuFile(folder, "headset.dfu", 0x2F72, "1 2.1.0");
            FirmwareUpdaterFactory.ReturnCode rc;
            using (var updater = FirmwareUpdaterFactory.GetUsbOverTheAirFirmwareUpdater(Open(adapter), file, 0x2F72, out rc))
            {
                Assert.IsType<CsrUsbOtaFirmwareUpdater>(updater);
                Assert.Equal(Tuple.Create(100, FirmwareUpdateProgressStatus.Completed), Run(updater).Last());
            }
            Assert.Equal(SimulatedDevice.Text("2.1.0"), adapter.GetValue(4, 2, 3));
        }

        [Fact]
        public void ABluetoothLowEnergyHeadsetIsConnectedAndUpdatedOverTheAir()
        {
            var adapter = Adapter(0x2F63, 0x0976, 0x20, false);
            var file = DfuFile(folder, "headset.dfu", 0x2F72, "1 2.2.0");
            FirmwareUpdaterFactory.ReturnCode rc;
            // The headset is not connected beforehand. This updater connects it given the six
            // address bytes, and the child stays connected afterwards.
            using (var updater = FirmwareUpdaterFactory.GetBluetoothLeOverTheAirFirmwareUpdater(Open(adapter), file, new byte[] { 1, 2, 3, 4, 5, 6 }, 0, out rc))
            {
                Assert.IsType<CsrBleOtaFirmwareUpdater>(updater);
                Assert.Equal(Tuple.Create(100, FirmwareUpdateProgressStatus.Completed), Run(updater).Last());
            }
            Assert.True(adapter.IsChildConnected);
            Assert.Equal(SimulatedDevice.Text("2.2.0"), adapter.GetValue(4, 2, 3));
        }

        [Fact]
        public void ATridentDeviceIsUpdatedFromABuildVector()
        {
            var device = Device(0x2F21, 0x2F22, "1.0.0");
            var image = Encoding.ASCII.GetBytes("3.0.0\n").Concat(new byte[10000]).ToArray();
            var file = BuildVector(folder, "3.0.0", 0x2F22, Tuple.Create("trident.bin", "<content>firmware</content><target>headset</target>", image));
            using (var updater = FirmwareUpdaterFactory.GetFirmwareUpdater(Open(device), file))
            {
                Assert.IsType<NewTridentFirmwareUpdater>(updater);
                Assert.Equal(PreconditionStatusCode.Ok, updater.PreconditionStatus);
                AssertUpdated(device, Run(updater), "3.0.0");
            }
        }

        [Fact]
        public void ATridentDeviceOnTheFilesVersionIsUpdatedAgain_AsUpToDateTargetsAreNotSkipped()
        {
            // The device already runs the file's version 3.0.0.
            var device = Device(0x2F21, 0x2F22, "3.0.0");
            var image = Encoding.ASCII.GetBytes("3.0.0\n").Concat(new byte[10000]).ToArray();
            var file = BuildVector(folder, "3.0.0", 0x2F22, Tuple.Create("trident.bin", "<content>firmware</content><target>headset</target>", image));
            using (var updater = FirmwareUpdaterFactory.GetFirmwareUpdater(Open(device), file))
            {
                // The updater reports the firmware as up to date, yet the run below still writes
                // the image and reports progress between 0 and 100.
                Assert.True(updater.IsFirmwareUpToDate);
                AssertUpdated(device, Run(updater), "3.0.0");
            }
        }

        [Fact]
        public void AnUpdateFromAMissingFileIsRefused()
        {
            var baseDevice = Device(0x1061, 0, "1.0.0");
            // The value is the same one the docked-base test sets on this product.
            baseDevice.SetValue(1, 2, 1, new byte[] { 0, 0, 0x44 });
            var oldBase = Device(0x2F41, 0x1001, "1.0.0");
            foreach (var device in new[] { baseDevice, oldBase })
            {
                // Each kind of base still gets an updater for a missing file, and its start is
                // refused.
                using (var updater = FirmwareUpdaterFactory.GetFirmwareUpdater(Open(device), Path.Combine(folder, "missing.zip")))
                {
                    Assert.False(updater.StartUpdate());
                }
            }
        }
    }
}
