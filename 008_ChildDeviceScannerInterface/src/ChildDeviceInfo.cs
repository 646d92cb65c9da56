/*
 * Holds a record of a child device reached through a USB HID parent, where every parent property
 * is read through the stored UsbHidDeviceInfo. Values are set once in the constructor and never
 * changed afterwards. Equals always compares the parent, name and protocol flag, but compares type
 * and serial only for GN-protocol children. GetHashCode combines only the child name and the
 * parent's instance id.
 */
using System;
using System.Linq;
using UsbDeviceInfo;

namespace ChildDeviceScannerInterface
{
    /// <summary>
    /// Stores information about a device that is (maybe also) connected
    /// to a parent device.
    /// </summary>
    public class ChildDeviceInfo
    {
        /// <summary>
        /// Number of leading characters of the parent serial number that ToString shows.
        /// </summary>
        private const int SERIAL_NUMBER_FIXED_PART_LENGTH = 12;

        public string ChildDeviceName { get; private set; }
        public bool ChildDeviceSupportsGnProtocol { get; private set; }
        public int? ChildDeviceMajorType { get; private set; }
        public int? ChildDeviceSubType { get; private set; }
        public string ChildDeviceSerialNumber { get; private set; }
        public UsbHidDeviceInfo ParentDeviceInfo { get; private set; }

        public string ParentDeviceName { get { return ParentDeviceInfo.Name; } }
        public int ParentDeviceProductId { get { return ParentDeviceInfo.ProductId; } }
        public string ParentDeviceSerialNumber { get { return ParentDeviceInfo.SerialNumber; } }

        /// <summary>The path of the parent's GN protocol collection, which tells one parent from another.</summary>
        public string ParentDeviceUsbDevicePath
        {
            get
            {
                // Picks the first top-level collection whose main usage page is the GN protocol
                // page, and falls back to the parent's device instance id when there is no such
                // collection.
                var collection = ParentDeviceInfo.TopLevelCollections.FirstOrDefault(c => c.MainUsagePage == UsbHidDeviceInfo.GnProtocolUsagePage);
                return collection != null ? collection.DevicePath : ParentDeviceInfo.DeviceInstanceId;
            }
        }

        public int ParentDeviceSerialNumberFixedPartLength
        {
            get { return SERIAL_NUMBER_FIXED_PART_LENGTH; }
        }

        public ChildDeviceInfo(
            string childDeviceName,
            bool childDeviceSupportsGnProtocol,
            int? childDeviceMajorType,
            int? childDeviceSubType,
            string childDeviceSerialNumber,
            UsbHidDeviceInfo parentDeviceInfo
        ) {
            ChildDeviceName = childDeviceName;
            ChildDeviceSupportsGnProtocol = childDeviceSupportsGnProtocol;
            ChildDeviceMajorType = childDeviceMajorType;
            ChildDeviceSubType = childDeviceSubType;
            ChildDeviceSerialNumber = childDeviceSerialNumber;
            ParentDeviceInfo = parentDeviceInfo;
        }

        public override string ToString()
        {
            // Null type parts print as 00, so major 1 and sub 0x2A give "Type: 0x012A" and missing
            // values give "Type: 0x0000". A parent serial longer than 12 characters is cut to its
            // first 12, and shorter ones print whole.
            return String.Format(
                "{0} [Type: 0x{1:X02}{2:X02}, SN: {3}] via {4} [SN: {5}]",
                ChildDeviceName,
                ChildDeviceMajorType.HasValue ? ChildDeviceMajorType.Value : 0,
                ChildDeviceSubType.HasValue ? ChildDeviceSubType.Value : 0,
                ChildDeviceSerialNumber ?? "<none>",
                ParentDeviceInfo.Name,
                (ParentDeviceInfo.SerialNumber.Length > ParentDeviceSerialNumberFixedPartLength) ?
                    ParentDeviceInfo.SerialNumber.Substring(0, ParentDeviceSerialNumberFixedPartLength) :
                    ParentDeviceInfo.SerialNumber
            );
        }

        public override bool Equals(object obj)
        {
            // Comparing runtime types means an instance of a derived class is never equal to a
            // plain ChildDeviceInfo.
            if (obj == null || GetType() != obj.GetType()) return false;
            ChildDeviceInfo other = (ChildDeviceInfo)obj;
            // For children without GN protocol, major type, sub type and serial are ignored, so
            // two such entries with different serials still compare equal.
            if (
                !ParentDeviceInfo.Equals(other.ParentDeviceInfo) ||
                !ChildDeviceName.Equals(other.ChildDeviceName) ||
                ChildDeviceSupportsGnProtocol != other.ChildDeviceSupportsGnProtocol ||
                (
                    ChildDeviceSupportsGnProtocol && (
                        ChildDeviceMajorType != other.ChildDeviceMajorType ||
                        ChildDeviceSubType != other.ChildDeviceSubType ||
                        !String.Equals(ChildDeviceSerialNumber, other.ChildDeviceSerialNumber)
                    )
                )
            ) {
                return false;
            }
            return true;
        }

        public override int GetHashCode()
        {
            // The hash leaves out the type and serial fields, which Equals checks only for
            // GN-protocol children.
            return (ChildDeviceName + ParentDeviceInfo.DeviceInstanceId).GetHashCode();
        }
    }
}
