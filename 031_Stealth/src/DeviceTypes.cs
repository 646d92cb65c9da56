/*
 * The device types a headset tells over the GN protocol (its major type and subtype), as the
 * factory matches offline records and headsets behind a dongle.
 */
namespace Stealth
{
    internal enum MajorDeviceType
    {
        /// <summary>The headset major type that the other headset families compare with too.</summary>
        Headset = 0x01
    }

    internal enum HeadsetDeviceType
    {
        /// <summary>
        /// No file holds this subtype. 0x13 is chosen because no other family claims it (the other
        /// headsets take 0x03, 0x12, 0x25 and 0x29); it only has to be what the headset tells.
        /// </summary>
        StealthGXB3500PC = 0x13
    }
}
