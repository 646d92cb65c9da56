/*
 * Loads the simulated devices from devices.xml and runs a child device scanner on top of a USB
 * device scanner, then checks the events it raises as a headset behind a dongle connects and
 * disconnects. The handlers may run on other threads, so they push text into a blocking
 * collection, and Next takes one event at a time. This checks both the order and the content of
 * the events. The finally block disposes both scanners and detaches every loaded device, so the
 * next test starts with an empty bus.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using ChildDeviceScanner;
using ChildDeviceScannerInterface;
using SimulatedUsbBus;
using Xunit;

namespace Tests.ChildDeviceScanner
{
    public class ChildDeviceScannerTests
    {
        private class NoLogger : ILogger
        {
            public void Write(string message)
            {
            }
        }

        [Fact]
        public void HeadsetBehindADongleIsReportedAsItConnectsAndDisconnects()
        {
            var devices = UsbBus.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "devices.xml"));
            var dongle = devices.Single(d => d.ProductId == 0xA345);
            var events = new BlockingCollection<string>();
            var usbScanner = new UsbDeviceScanner.UsbDeviceScanner();
            // The scanner is given two product ids: 0xA345, which is the dongle picked above, and
            // 0xA346.
            var scanner = new global::ChildDeviceScanner.ChildDeviceScanner(new[] { 0xA345, 0xA346 }, usbScanner, new NoLogger());
            scanner.ChildDeviceConnected += info => events.Add("connected " + info);
            scanner.ChildDeviceDisconnected += info => events.Add("disconnected " + info.ChildDeviceName);
            try
            {
                scanner.Start();
                usbScanner.Start();

                // The connected handler concatenates the info object into a string, so this text
                // is that object's string form: the child's name, type and serial number, then the
                // parent's name and serial number.
                Assert.Equal("connected SPEAK 810 [Type: 0x0804, SN: S81000000001] via LINK 360 [SN: L36000000001]", Next(events));
                var child = scanner.ConnectedChildDevices.Single();
                Assert.Equal(dongle.SerialNumber, child.ParentDeviceInfo.SerialNumber);
                Assert.True(child.ChildDeviceSupportsGnProtocol);

                // Disconnecting and reconnecting the child while the dongle stays attached must
                // each raise exactly one event. The disconnected handler records only the child's
                // name.
                dongle.DisconnectChild();
                Assert.Equal("disconnected SPEAK 810", Next(events));
                Assert.Empty(scanner.ConnectedChildDevices);

                dongle.ConnectChild();
                Assert.StartsWith("connected SPEAK 810", Next(events));

                // Setting this button on the dongle makes the scanner report the child as gone.
                // Clearing the button reports it as connected again.
                dongle.SetButton(0xFF30, 0xFFFC, true);
                Assert.Equal("disconnected SPEAK 810", Next(events));
                dongle.SetButton(0xFF30, 0xFFFC, false);
                Assert.StartsWith("connected SPEAK 810", Next(events));

                // Removing the parent from the bus also reports its child as disconnected.
                UsbBus.Detach(dongle);
                Assert.Equal("disconnected SPEAK 810", Next(events));
            }
            finally
            {
                scanner.Dispose();
                usbScanner.Dispose();
                foreach (var device in devices) UsbBus.Detach(device);
            }
        }

        /// <summary>
        /// TryTake waits at most 15 seconds. If no event arrives, the assert fails with a message
        /// instead of the test hanging.
        /// </summary>
        private static string Next(BlockingCollection<string> events)
        {
            string next;
            Assert.True(events.TryTake(out next, TimeSpan.FromSeconds(15)), "no child device event");
            return next;
        }
    }
}
