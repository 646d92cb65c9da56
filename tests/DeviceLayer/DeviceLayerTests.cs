/*
 * Tests the device layer over the simulated bus. First, GN protocol requests over a USB HID
 * device: matched responses, the response timeout, and failure when the device is removed. Then
 * the settings persister's save and reload. Headset builds a simulated device that answers one
 * value, and Attached puts it on the bus and scans it to get the device info that the HID layer is
 * opened with. Each test detaches its device or deletes its temporary folder at the end, because
 * the bus and the file system outlive the test.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using GnProtocol;
using SimulatedUsbBus;
using UsbDeviceInfo;
using Xunit;

namespace Tests.DeviceLayer
{
    public class DeviceLayerTests
    {
        private static SimulatedDevice Headset()
        {
            var device = new SimulatedDevice(0x0B0E, 0x2544, "Headset", "HS0001", new Version(1, 0));
            // The value set here is the only thing the headset can answer. The version request to
            // address 8 below reads back "1.0.7".
            device.AddCollection(0xFF00);
            device.SetValue(8, 2, 3, SimulatedDevice.Text("1.0.7"));
            return device;
        }

        private static UsbHidDeviceInfo Attached(SimulatedDevice device)
        {
            // The device is attached before the scanner starts, and the scanner is disposed when
            // this method returns. Only the info it found is kept.
            using (var scanner = new UsbDeviceScanner.UsbDeviceScanner())
            {
                UsbBus.Attach(device);
                scanner.Start();
                // Single matches on serial number and throws unless exactly one attached device
                // matches.
                return scanner.AttachedFenlarioHidDevices.Single(d => d.SerialNumber == device.SerialNumber);
            }
        }

        /// <summary>
        /// Builds a read request to the given address, with the id as its only data byte.
        /// </summary>
        private static GnpPacket Read(byte address, byte id)
        {
            return new GnpPacket { DestinationAddress = address, Type = GnpPacket.PacketType.Read, Command = 2, Data = new[] { id } };
        }

        [Fact]
        public void ARequestGetsTheResponseWithItsSequenceNumber_AndFailsAfterTheTimeOutWhenTheDeviceDoesNotAnswer()
        {
            var device = Headset();
            try
            {
                using (var hid = new UsbHidDevice.UsbHidDevice(Attached(device)))
                using (var gnp = new GnProtocolOverUsbHid.GnProtocolOverUsbHid(hid))
                {
                    var version = GnpCommands.GnpIdentVersion;
                    version.DestinationAddress = 8;
                    // The same packet is sent twice. The second response must carry its own
                    // sequence number and the version string, read from data index 1.
                    var first = gnp.SendGnProtocolPacketAndWaitForResponse(version);
                    var second = gnp.SendGnProtocolPacketAndWaitForResponse(version);
                    Assert.Equal("1.0.7", GnpDataSerializer.DeserializeAsciiString(second.Data, 1, true));
                    Assert.NotEqual(first.SequenceNumber, second.SequenceNumber);

                    var watch = Stopwatch.StartNew();
                    // Nothing is set on the headset for id 0x55, so no response comes and the send
                    // must end in a timeout.
                    Assert.Throws<TimeoutException>(() => gnp.SendGnProtocolPacketAndWaitForResponse(Read(8, 0x55)));
                    // The wait must last at least the response timeout, less 100 ms of slack, and
                    // at most 10 seconds.
                    Assert.InRange(watch.ElapsedMilliseconds, GnProtocolOverUsbHid.GnProtocolOverUsbHid.ResponseTimeoutMilliseconds - 100, 10000);
                }
            }
            finally
            {
                UsbBus.Detach(device);
            }
        }

        [Fact]
        public void ADeviceRemovedWhileARequestWaitsFailsTheRequest()
        {
            // There is no finally block here, because the test detaches the device itself.
            var device = Headset();
            using (var hid = new UsbHidDevice.UsbHidDevice(Attached(device)))
            using (var gnp = new GnProtocolOverUsbHid.GnProtocolOverUsbHid(hid))
            {
                // Detaches the device 300 ms later, while the request below is still waiting.
                Task.Delay(300).ContinueWith(t => UsbBus.Detach(device));
                var watch = Stopwatch.StartNew();
                Assert.Throws<DeviceRemovedException>(() => gnp.SendGnProtocolPacketAndWaitForResponse(Read(8, 0x55)));
                // Removal must end the wait early rather than let it run into the response
                // timeout.
                Assert.True(watch.ElapsedMilliseconds < GnProtocolOverUsbHid.GnProtocolOverUsbHid.ResponseTimeoutMilliseconds);
                // After removal, even a send that does not wait for a response throws.
                Assert.Throws<DeviceRemovedException>(() => gnp.SendGnProtocolPacket(GnpCommands.GnpDeviceAttachEvent));
            }
        }

        [Fact]
        public void ASavedSettingIsReadBackByANewPersister()
        {
            // A new folder name for each run keeps runs apart. The folder is deleted at the end if
            // it was created.
            var folder = Path.Combine(Path.GetTempPath(), "SettingsPersisterTests_" + Guid.NewGuid().ToString("N"));
            var file = Path.Combine(folder, "DeviceSettings.xml");
            try
            {
                var persister = new SettingsPersister.SettingsPersister(file);
                // A key is a path of strings. A key that was never set gives back the default
                // passed in.
                Assert.Equal("default", persister.GetValue(new List<string> { "preferredSoftphone" }, "default"));
                persister.SetValue(new List<string> { "preferredSoftphone" }, "3fcd3d53-9b77-457d-a850-1a24aed045c9");
                persister.SetValue(new List<string> { "S810000000001", "volume" }, 7);
                persister.Save();

                // A second persister on the same file sees only what Save wrote.
                var reread = new SettingsPersister.SettingsPersister(file);
                Assert.Equal("3fcd3d53-9b77-457d-a850-1a24aed045c9", reread.GetValue(new List<string> { "preferredSoftphone" }, string.Empty));
                // The int saved under a two-part key comes back as an int.
                Assert.Equal(7, reread.GetValue(new List<string> { "S810000000001", "volume" }, 0));
                // A key that was never set under an existing first part still gives the default.
                Assert.Equal(0, reread.GetValue(new List<string> { "S810000000001", "balance" }, 0));
            }
            finally
            {
                if (Directory.Exists(folder)) Directory.Delete(folder, true);
            }
        }
    }
}
