/*
 * Checks how ChildDeviceInfo compares and hashes. Two children always differ if their names or
 * their parents' instance ids differ. The other constructor values only count when the GN protocol
 * flag is set.
 */
using System;
using ChildDeviceScannerInterface;
using UsbDeviceInfo;
using Xunit;

namespace Tests.ChildDeviceScannerInterface
{
    public class ChildDeviceInfoTests
    {
        private static UsbHidDeviceInfo Dongle(string instanceId)
        {
            // Every dongle built here has the same ids, name, version and serial number, so the
            // tests vary the parent only through its instance id.
            return new UsbHidDeviceInfo(0x0B0E, 0xA345, "Dongle", new Version(1, 2), "DONGLE000001XYZ", instanceId);
        }

        [Fact]
        public void TypeAndSerialCountOnlyForGnProtocolChildren()
        {
            // These two differ only in the numbers and the letter. With the flag off, they must
            // still be equal and give the same hash code.
            var withoutGnp = new ChildDeviceInfo("Headset", false, 1, 2, "A", Dongle(@"USB\VID_0B0E&PID_A345\1"));
            var withoutGnpOther = new ChildDeviceInfo("Headset", false, 3, 4, "B", Dongle(@"USB\VID_0B0E&PID_A345\1"));
            Assert.Equal(withoutGnp, withoutGnpOther);
            Assert.Equal(withoutGnp.GetHashCode(), withoutGnpOther.GetHashCode());

            // With the flag on, changing the letter or the second number makes the infos differ.
            // Changing only the flag also makes them differ.
            var withGnp = new ChildDeviceInfo("Headset", true, 1, 2, "A", Dongle(@"USB\VID_0B0E&PID_A345\1"));
            Assert.Equal(withGnp, new ChildDeviceInfo("Headset", true, 1, 2, "A", Dongle(@"USB\VID_0B0E&PID_A345\1")));
            Assert.NotEqual(withGnp, new ChildDeviceInfo("Headset", true, 1, 2, "B", Dongle(@"USB\VID_0B0E&PID_A345\1")));
            Assert.NotEqual(withGnp, new ChildDeviceInfo("Headset", true, 1, 3, "A", Dongle(@"USB\VID_0B0E&PID_A345\1")));
            Assert.NotEqual(withGnp, withoutGnp);
        }

        [Fact]
        public void ChildrenBehindDifferentParentsOrWithOtherNamesDiffer()
        {
            var child = new ChildDeviceInfo("Headset", true, 1, 2, "A", Dongle(@"USB\VID_0B0E&PID_A345\1"));

            // The same child behind a dongle with another instance id counts as a different child.
            Assert.NotEqual(child, new ChildDeviceInfo("Headset", true, 1, 2, "A", Dongle(@"USB\VID_0B0E&PID_A345\2")));
            Assert.NotEqual(child, new ChildDeviceInfo("Speaker", true, 1, 2, "A", Dongle(@"USB\VID_0B0E&PID_A345\1")));
            // Equals must return false for null rather than throw.
            Assert.False(child.Equals(null));
        }
    }
}
