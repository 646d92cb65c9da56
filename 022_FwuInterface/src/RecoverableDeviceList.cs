/*
 * Builds the fixed table of USB devices that can be recognised while they sit in firmware-update
 * mode. Each entry pairs a vendor ID and an update-mode product ID with a display name, power and
 * dock flags, and a protocol string. The protocol strings come from the private static fields, so
 * every entry that names the same protocol carries the same string. GetRecoverableDevices creates
 * new objects and a new list on each call and keeps no state between calls. RecoverableDevice
 * equality and hashing use only the update-mode product ID, so that ID is what tells entries
 * apart, while product names may repeat.
 */
using System.Collections.Generic;

namespace FwuInterface
{
    /// <summary>
    /// Static and internal, so the table is reachable only inside this assembly and only through
    /// GetRecoverableDevices, and nothing has to be initialised before the first call. The class
    /// offers no lookup method, so any code that needs to know whether a connected device is
    /// recoverable gets a list from here and searches it itself. With List.Contains, IndexOf or a
    /// hash set, RecoverableDevice.Equals decides the match. It compares the runtime type and
    /// FirmwareUpdateModeUsbProductId only, never the vendor ID, name or protocol.
    /// </summary>
    internal static class RecoverableDeviceList
    {
        /// <summary>
        /// Protocol tag for the largest group of entries: every entry from 0xA331 through 0x0972 in
        /// list order, plus 0x0954, 0x094E, 0x0978 and 0x0977. Like the other protocol fields, it
        /// is initialised once when the class is first used, and the shown code only reads it while
        /// building the list. The text is copied as-is into
        /// RecoverableDevice.FirmwareUpdateProtocol, and nothing here parses or checks it. Changing
        /// the text therefore changes what every entry using this field reports.
        /// </summary>
        private static string CsrDfuProtocol = "CSR_DFU";
        /// <summary>
        /// Used by a single entry, 0x1001, which is self-powered and has a dockable headset. Its
        /// neighbour in the list, 0x1000, uses CsrDfuProtocol instead, so the two IDs differ in
        /// protocol as well as in flags.
        /// </summary>
        private static string CsrStDfuProtocol = "CSR_ST_DFU";
        /// <summary>
        /// Used by a single entry, 0x1060. It is the first entry in list order that is self-powered
        /// with a dockable headset, and it sits directly after the run of entries that use
        /// CsrDfuProtocol.
        /// </summary>
        private static string CsrDfuStmHidProtocol = "CSR_DFU_STM_HID";
        /// <summary>
        /// Shared by the entries from 0x1015 through 0x1101 in list order and from 0x0309 through
        /// 0x0842. Several products here appear twice, once with a primary ID and once with an
        /// alternative ID in 0x02FA to 0x02FF. Examples are 0x2300 with 0x02FD, and 0x0304 with
        /// 0x02FE. Both IDs of such a pair carry this tag and the same ProductName, so whichever ID
        /// the device enumerates with, it resolves to the same name and protocol.
        /// </summary>
        private static string SysalorHidProtocol = "SYSALOR_HID";
        /// <summary>
        /// Used only by 0x0926, 0x0928 and 0x0851. None of these three entries is marked
        /// self-powered or as having a dockable headset.
        /// </summary>
        private static string StDfuProtocol = "ST_DFU";
        /// <summary>
        /// Used by three runs of consecutive update-mode IDs: 0x0030 to 0x0033, 0x0930 to 0x0931,
        /// and 0x2002 to 0x2004. Each run shares one ProductName per run. Every ID is its own
        /// entry, so a device enumerating under any of them is found, and ToString shows the same
        /// name for all IDs in a run.
        /// </summary>
        private static string TridentUacProtocol = "TRIDENT_UAC";
        /// <summary>
        /// Used only by the last entry. It is the one entry with vendor ID 0x074D instead of
        /// 0x0B0E, and its ProductName is a generic recovery-mode label rather than a model name,
        /// so ToString on it yields that label.
        /// </summary>
        private static string GnTridentProtocol = "GN_TRIDENT";

        /// <summary>
        /// Returns a newly allocated, non-empty list describing every device the table knows in
        /// update mode. Each call runs the whole collection initializer again, so callers get their
        /// own list and their own RecoverableDevice objects. Adding, removing or editing entries in
        /// the result never affects another caller or a later call. Entries keep the order written
        /// below. No two entries share an update-mode product ID, so for lookups by that ID the
        /// order does not change which entry matches.
        /// </summary>
        public static List<RecoverableDevice> GetRecoverableDevices()
        {
            // The list is created and filled entry by entry in source order before being returned,
            // and every entry sets all six properties explicitly. When adding a device, choose a
            // FirmwareUpdateModeUsbProductId not already present. Equals and GetHashCode use only
            // that ID, so a new entry reusing it, even under another vendor ID, is equal to the
            // existing one, and Distinct, HashSet or a dictionary keyed on devices keeps just one.
            // A product that enumerates under several IDs gets one entry per ID with the same
            // ProductName, as 0xA336 and 0xA337 do.
            var recoverableDevicesWithLaxDfuSupport = new List<RecoverableDevice>()
            {
                new RecoverableDevice()
                {
                    // Vendor 0x0B0E is shared by every entry except the last, which uses 0x074D,
                    // so the vendor alone never singles out an entry. The product ID is an int
                    // written as a hex literal. For example, 0xA331 is 41777, which GetHashCode
                    // returns unchanged. Both flags are false here and on most entries. They are
                    // true together only on 0x1060, 0x1015, 0x1036, 0x1020, 0x1040, 0x1101 and
                    // 0x1001. 0x101A is the one entry with a dockable headset that is not
                    // self-powered.
                    UsbVendorId = 0x0B0E,
                    FirmwareUpdateModeUsbProductId = 0xA331, // Jabra A330 in DFU mode
                    IsSelfPowered = false,
                    HasDockableHeadset = false,
                    ProductName = "Jabra A330",
                    FirmwareUpdateProtocol = CsrDfuProtocol
                },
                new RecoverableDevice()
                {
                    UsbVendorId = 0x0B0E,
                    FirmwareUpdateModeUsbProductId = 0xA336, // Jabra A335w in DFU mode
                    IsSelfPowered = false,
                    HasDockableHeadset = false,
                    ProductName = "Jabra A335w",
                    FirmwareUpdateProtocol = CsrDfuProtocol
                },
                new RecoverableDevice()
                {
                    UsbVendorId = 0x0B0E,
                    FirmwareUpdateModeUsbProductId = 0xA337, // Jabra A335w in DFU mode, alternative productID
                    IsSelfPowered = false,
                    HasDockableHeadset = false,
                    ProductName = "Jabra A335w",
                    FirmwareUpdateProtocol = CsrDfuProtocol
                },
                new RecoverableDevice()
                {
                    UsbVendorId = 0x0B0E,
                    FirmwareUpdateModeUsbProductId = 0x0321, // Jabra LINK 320 in DFU mode
                    IsSelfPowered = false,
                    HasDockableHeadset = false,
                    ProductName = "Jabra LINK 320",
                    FirmwareUpdateProtocol = CsrDfuProtocol
                },
                new RecoverableDevice()
                {
                    UsbVendorId = 0x0B0E,
                    FirmwareUpdateModeUsbProductId = 0xA341, // Jabra LINK 350 in DFU mode
                    IsSelfPowered = false,
                    HasDockableHeadset = false,
                    ProductName = "Jabra LINK 350",
                    FirmwareUpdateProtocol = CsrDfuProtocol
                },
                new RecoverableDevice()
                {
                    UsbVendorId = 0x0B0E,
                    FirmwareUpdateModeUsbProductId = 0xA347, // Jabra LINK 360 in DFU mode
                    IsSelfPowered = false,
                    HasDockableHeadset = false,
                    ProductName = "Jabra LINK 360",
                    FirmwareUpdateProtocol = CsrDfuProtocol
                },
                new RecoverableDevice()
                {
                    UsbVendorId = 0x0B0E,
                    FirmwareUpdateModeUsbProductId = 0x0976, // Jabra LINK 370 in DFU mode
                    IsSelfPowered = false,
                    HasDockableHeadset = false,
                    ProductName = "Jabra LINK 370",
                    FirmwareUpdateProtocol = CsrDfuProtocol
                },
                new RecoverableDevice()
                {
                    UsbVendorId = 0x0B0E,
                    FirmwareUpdateModeUsbProductId = 0x091B, // Jabra BIZ 2400 in dfu mode
                    IsSelfPowered = false,
                    HasDockableHeadset = false,
                    ProductName = "Jabra BIZ 2400",
                    FirmwareUpdateProtocol = CsrDfuProtocol
                },
                new RecoverableDevice()
                {
                    UsbVendorId = 0x0B0E,
                    FirmwareUpdateModeUsbProductId = 0x2402, // Jabra BIZ 2400 in dfu mode - alternative productID
                    IsSelfPowered = false,
                    HasDockableHeadset = false,
                    ProductName = "Jabra BIZ 2400",
                    FirmwareUpdateProtocol = CsrDfuProtocol
                },
                new RecoverableDevice()
                {
                    UsbVendorId = 0x0B0E,
                    FirmwareUpdateModeUsbProductId = 0x096A, // Jabra BIZ 2400 II in DFU mode
                    IsSelfPowered = false,
                    HasDockableHeadset = false,
                    ProductName = "Jabra BIZ 2400 II",
                    FirmwareUpdateProtocol = CsrDfuProtocol
                },
                new RecoverableDevice()
                {
                    UsbVendorId = 0x0B0E,
                    FirmwareUpdateModeUsbProductId = 0x096C, // Jabra BIZ 2400 II CC in DFU mode
                    IsSelfPowered = false,
                    HasDockableHeadset = false,
                    ProductName = "Jabra BIZ 2400 II",
                    FirmwareUpdateProtocol = CsrDfuProtocol
                },
                new RecoverableDevice()
                {
                    UsbVendorId = 0x0B0E,
                    FirmwareUpdateModeUsbProductId = 0x090D, // Jabra LINK 220 in DFU mode
                    IsSelfPowered = false,
                    HasDockableHeadset = false,
                    ProductName = "Jabra LINK 220",
                    FirmwareUpdateProtocol = CsrDfuProtocol
                },
                new RecoverableDevice()
                {
                    UsbVendorId = 0x0B0E,
                    FirmwareUpdateModeUsbProductId = 0x090F, // Jabra LINK 280 in DFU mode
                    IsSelfPowered = false,
                    HasDockableHeadset = false,
                    ProductName = "Jabra LINK 280",
                    FirmwareUpdateProtocol = CsrDfuProtocol
                },
                new RecoverableDevice()
                {
                    UsbVendorId = 0x0B0E,
                    FirmwareUpdateModeUsbProductId = 0x0411, // Jabra SPEAK 410 in DFU mode
                    IsSelfPowered = false,
                    HasDockableHeadset = false,
                    ProductName = "Jabra SPEAK 410",
                    FirmwareUpdateProtocol = CsrDfuProtocol
                },
                new RecoverableDevice()
                {
                    UsbVendorId = 0x0B0E,
                    FirmwareUpdateModeUsbProductId = 0x0413, // Jabra SPEAK 410 in DFU mode - alternative productID
                    IsSelfPowered = false,
                    HasDockableHeadset = false,
                    ProductName = "Jabra SPEAK 410",
                    FirmwareUpdateProtocol = CsrDfuProtocol
                },
                new RecoverableDevice()
                {
                    UsbVendorId = 0x0B0E,
                    FirmwareUpdateModeUsbProductId = 0x0421, // Jabra SPEAK 510 in DFU mode
                    IsSelfPowered = false,
                    HasDockableHeadset = false,
                    ProductName = "Jabra SPEAK 510",
                    FirmwareUpdateProtocol = CsrDfuProtocol
                },
                new RecoverableDevice()
                {
                    UsbVendorId = 0x0B0E,
                    FirmwareUpdateModeUsbProductId = 0x0970, // Jabra SPEAK 610 in DFU mode
                    IsSelfPowered = false,
                    HasDockableHeadset = false,
                    ProductName = "Jabra SPEAK 610",
                    FirmwareUpdateProtocol = CsrDfuProtocol
                },
                new RecoverableDevice()
                {
                    UsbVendorId = 0x0B0E,
                    FirmwareUpdateModeUsbProductId = 0x0971, // Jabra SPEAK 810 in DFU mode
                    IsSelfPowered = false,
                    HasDockableHeadset = false,
                    ProductName = "Jabra SPEAK 810",
                    FirmwareUpdateProtocol = CsrDfuProtocol
                },
                new RecoverableDevice()
                {
                    UsbVendorId = 0x0B0E,
                    FirmwareUpdateModeUsbProductId = 0x0948, // Jabra SPEAK 450 Cisco in DFU mode
                    IsSelfPowered = false,
                    HasDockableHeadset = false,
                    ProductName = "Jabra SPEAK 450 Cisco",
                    FirmwareUpdateProtocol = CsrDfuProtocol
                },
                new RecoverableDevice()
                {
                    UsbVendorId = 0x0B0E,
                    FirmwareUpdateModeUsbProductId = 0x1000, // Jabra GO 6400 in DFU mode
                    IsSelfPowered = false,
                    HasDockableHeadset = false,
                    ProductName = "Jabra GO 6400",
                    FirmwareUpdateProtocol = CsrDfuProtocol
                },
                new RecoverableDevice()
                {
                    UsbVendorId = 0x0B0E,
                    FirmwareUpdateModeUsbProductId = 0x0942, // Jabra SOLEMATE in DFU mode
                    IsSelfPowered = false,
                    HasDockableHeadset = false,
                    ProductName = "Jabra SOLEMATE",
                    FirmwareUpdateProtocol = CsrDfuProtocol
                },
                new RecoverableDevice()
                {
                    UsbVendorId = 0x0B0E,
                    FirmwareUpdateModeUsbProductId = 0x0944, // Jabra TOUR in DFU mode
                    IsSelfPowered = false,
                    HasDockableHeadset = false,
                    ProductName = "Jabra TOUR",
                    FirmwareUpdateProtocol = CsrDfuProtocol
                },
                new RecoverableDevice()
                {
                    UsbVendorId = 0x0B0E,
                    FirmwareUpdateModeUsbProductId = 0x094C, // Jabra REVO in DFU mode - BT - Headset
                    IsSelfPowered = false,
                    HasDockableHeadset = false,
                    ProductName = "Jabra REVO",
                    FirmwareUpdateProtocol = CsrDfuProtocol
                },
                new RecoverableDevice()
                {
                    UsbVendorId = 0x0B0E,
                    FirmwareUpdateModeUsbProductId = 0x093A, // Jabra SUPREME in DFU mode
                    IsSelfPowered = false,
                    HasDockableHeadset = false,
                    ProductName = "Jabra SUPREME",
                    FirmwareUpdateProtocol = CsrDfuProtocol
                },
                new RecoverableDevice()
                {
                    UsbVendorId = 0x0B0E,
                    FirmwareUpdateModeUsbProductId = 0x094A, // Jabra MOTION in DFU mode
                    IsSelfPowered = false,
                    HasDockableHeadset = false,
                    ProductName = "Jabra MOTION",
                    FirmwareUpdateProtocol = CsrDfuProtocol
                },
                new RecoverableDevice()
                {
                    UsbVendorId = 0x0B0E,
                    FirmwareUpdateModeUsbProductId = 0x0975, // Jabra MOTION II in DFU mode
                    IsSelfPowered = false,
                    HasDockableHeadset = false,
                    ProductName = "Jabra MOTION II",
                    FirmwareUpdateProtocol = CsrDfuProtocol
                },
                new RecoverableDevice()
                {
                    UsbVendorId = 0x0B0E,
                    FirmwareUpdateModeUsbProductId = 0x0962, // Jabra STEALTH in DFU mode
                    IsSelfPowered = false,
                    HasDockableHeadset = false,
                    ProductName = "Jabra STEALTH",
                    FirmwareUpdateProtocol = CsrDfuProtocol
                },
                new RecoverableDevice()
                {
                    UsbVendorId = 0x0B0E,
                    FirmwareUpdateModeUsbProductId = 0x0974, // Jabra Sophia WeChat in DFU mode
                    IsSelfPowered = false,
                    HasDockableHeadset = false,
                    ProductName = "Jabra Sophia WeChat",
                    FirmwareUpdateProtocol = CsrDfuProtocol
                },
                new RecoverableDevice()
                {
                    UsbVendorId = 0x0B0E,
                    FirmwareUpdateModeUsbProductId = 0x0972, // Jabra Mason in DFU mode
                    IsSelfPowered = false,
                    HasDockableHeadset = false,
                    ProductName = "Jabra Mason",
                    FirmwareUpdateProtocol = CsrDfuProtocol
                },
                new RecoverableDevice()
                {
                    UsbVendorId = 0x0B0E,
                    FirmwareUpdateModeUsbProductId = 0x1060, // Jabra MOTION OFFICE in DFU mode
                    IsSelfPowered = true,
                    HasDockableHeadset = true,
                    ProductName = "Jabra MOTION OFFICE",
                    FirmwareUpdateProtocol = CsrDfuStmHidProtocol
                },
                new RecoverableDevice()
                {
                    UsbVendorId = 0x0B0E,
                    FirmwareUpdateModeUsbProductId = 0x1015, // Jabra PRO 9x0 in DFU mode
                    IsSelfPowered = true,
                    HasDockableHeadset = true,
                    ProductName = "Jabra PRO 9x0",
                    FirmwareUpdateProtocol = SysalorHidProtocol
                },
                new RecoverableDevice()
                {
                    UsbVendorId = 0x0B0E,
                    FirmwareUpdateModeUsbProductId = 0x1036, // Jabra PRO 9x5 in DFU mode
                    IsSelfPowered = true,
                    HasDockableHeadset = true,
                    ProductName = "Jabra PRO 9x5",
                    FirmwareUpdateProtocol = SysalorHidProtocol
                },
                new RecoverableDevice()
                {
                    UsbVendorId = 0x0B0E,
                    FirmwareUpdateModeUsbProductId = 0x1020, // Jabra PRO 9450 in DFU mode
                    IsSelfPowered = true,
                    HasDockableHeadset = true,
                    ProductName = "Jabra PRO 9450",
                    FirmwareUpdateProtocol = SysalorHidProtocol
                },
                new RecoverableDevice()
                {
                    UsbVendorId = 0x0B0E,
                    FirmwareUpdateModeUsbProductId = 0x1040, // Jabra PRO 94x0 in DFU mode
                    IsSelfPowered = true,
                    HasDockableHeadset = true,
                    ProductName = "Jabra PRO 94x0",
                    FirmwareUpdateProtocol = SysalorHidProtocol
                },
                new RecoverableDevice()
                {
                    UsbVendorId = 0x0B0E,
                    FirmwareUpdateModeUsbProductId = 0x101A, // Jabra HANDSET 450 in DFU mode
                    IsSelfPowered = false,
                    HasDockableHeadset = true,
                    ProductName = "Jabra HANDSET 450",
                    FirmwareUpdateProtocol = SysalorHidProtocol
                },
                new RecoverableDevice()
                {
                    UsbVendorId = 0x0B0E,
                    FirmwareUpdateModeUsbProductId = 0x2300, // Jabra BIZ 2300 in DFU mode
                    IsSelfPowered = false,
                    HasDockableHeadset = false,
                    ProductName = "Jabra BIZ 2300",
                    FirmwareUpdateProtocol = SysalorHidProtocol
                },
                new RecoverableDevice()
                {
                    UsbVendorId = 0x0B0E,
                    FirmwareUpdateModeUsbProductId = 0x02FD, // Jabra BIZ 2300 in DFU mode - alternative ProductID
                    IsSelfPowered = false,
                    HasDockableHeadset = false,
                    ProductName = "Jabra BIZ 2300",
                    FirmwareUpdateProtocol = SysalorHidProtocol

                },
                new RecoverableDevice()
                {
                    UsbVendorId = 0x0B0E,
                    FirmwareUpdateModeUsbProductId = 0x2310, // Jabra LINK 265 in DFU mode
                    IsSelfPowered = false,
                    HasDockableHeadset = false,
                    ProductName = "Jabra LINK 265",
                    FirmwareUpdateProtocol = SysalorHidProtocol
                },
                new RecoverableDevice()
                {
                    UsbVendorId = 0x0B0E,
                    FirmwareUpdateModeUsbProductId = 0x02FC, // Jabra LINK 265 in DFU mode - alternative ProductID
                    IsSelfPowered = false,
                    HasDockableHeadset = false,
                    ProductName = "Jabra LINK 265",
                    FirmwareUpdateProtocol = SysalorHidProtocol

                },
                new RecoverableDevice()
                {
                    UsbVendorId = 0x0B0E,
                    FirmwareUpdateModeUsbProductId = 0x2314, // Jabra LINK 230 in DFU mode
                    IsSelfPowered = false,
                    HasDockableHeadset = false,
                    ProductName = "Jabra LINK 230",
                    FirmwareUpdateProtocol = SysalorHidProtocol
                },
                new RecoverableDevice()
                {
                    UsbVendorId = 0x0B0E,
                    FirmwareUpdateModeUsbProductId = 0x02FB, // Jabra LINK 230 in DFU mode - alternative ProductID
                    IsSelfPowered = false,
                    HasDockableHeadset = false,
                    ProductName = "Jabra LINK 230",
                    FirmwareUpdateProtocol = SysalorHidProtocol
                },
                new RecoverableDevice()
                {
                    UsbVendorId = 0x0B0E,
                    FirmwareUpdateModeUsbProductId = 0x2318, // Jabra LINK 260 in DFU mode
                    IsSelfPowered = false,
                    HasDockableHeadset = false,
                    ProductName = "Jabra LINK 260",
                    FirmwareUpdateProtocol = SysalorHidProtocol
                },
                new RecoverableDevice()
                {
                    UsbVendorId = 0x0B0E,
                    FirmwareUpdateModeUsbProductId = 0x02FA, // Jabra LINK 260 in DFU mode - alternative ProductID
                    IsSelfPowered = false,
                    HasDockableHeadset = false,
                    ProductName = "Jabra LINK 260",
                    FirmwareUpdateProtocol = SysalorHidProtocol

                },
                new RecoverableDevice()
                {
                    UsbVendorId = 0x0B0E,
                    FirmwareUpdateModeUsbProductId = 0x0304, // Jabra EVOLVE 20 in DFU mode
                    IsSelfPowered = false,
                    HasDockableHeadset = false,
                    ProductName = "Jabra EVOLVE 20",
                    FirmwareUpdateProtocol = SysalorHidProtocol
                },
                new RecoverableDevice()
                {
                    UsbVendorId = 0x0B0E,
                    FirmwareUpdateModeUsbProductId = 0x02FE, // Jabra EVOLVE 20 in DFU mode - alternative ProductID
                    IsSelfPowered = false,
                    HasDockableHeadset = false,
                    ProductName = "Jabra EVOLVE 20",
                    FirmwareUpdateProtocol = SysalorHidProtocol
                },
                new RecoverableDevice()
                {
                    UsbVendorId = 0x0B0E,
                    FirmwareUpdateModeUsbProductId = 0x1101, // Jabra Rio I in DFU mode
                    IsSelfPowered = true,
                    HasDockableHeadset = true,
                    ProductName = "Jabra Rio I",
                    FirmwareUpdateProtocol = SysalorHidProtocol
                },
                new RecoverableDevice()
                {
                    UsbVendorId = 0x0B0E,
                    FirmwareUpdateModeUsbProductId = 0x0954, // Jabra EVOLVE 65 in DFU mode
                    IsSelfPowered = false,
                    HasDockableHeadset = false,
                    ProductName = "Jabra EVOLVE 65",
                    FirmwareUpdateProtocol = CsrDfuProtocol
                },
                new RecoverableDevice()
                {
                    UsbVendorId = 0x0B0E,
                    FirmwareUpdateModeUsbProductId = 0x094E, // Jabra EVOLVE 65 in DFU mode
                    IsSelfPowered = false,
                    HasDockableHeadset = false,
                    ProductName = "Jabra EVOLVE 65",
                    FirmwareUpdateProtocol = CsrDfuProtocol
                },
                new RecoverableDevice()
                {
                    UsbVendorId = 0x0B0E,
                    FirmwareUpdateModeUsbProductId = 0x0978, // Jabra EVOLVE 65 II in DFU mode
                    IsSelfPowered = false,
                    HasDockableHeadset = false,
                    ProductName = "Jabra EVOLVE 65 II",
                    FirmwareUpdateProtocol = CsrDfuProtocol
                },
                new RecoverableDevice()
                {
                    UsbVendorId = 0x0B0E,
                    FirmwareUpdateModeUsbProductId = 0x0977, // Jabra EVOLVE 65 II in DFU mode - alternative ProductID
                    IsSelfPowered = false,
                    HasDockableHeadset = false,
                    ProductName = "Jabra EVOLVE 65 II",
                    FirmwareUpdateProtocol = CsrDfuProtocol
                },
                new RecoverableDevice()
                {
                    UsbVendorId = 0x0B0E,
                    FirmwareUpdateModeUsbProductId = 0x0309, // Jabra EVOLVE LINK in DFU mode
                    IsSelfPowered = false,
                    HasDockableHeadset = false,
                    ProductName = "Jabra EVOLVE LINK",
                    FirmwareUpdateProtocol = SysalorHidProtocol
                },
                new RecoverableDevice()
                {
                    UsbVendorId = 0x0B0E,
                    FirmwareUpdateModeUsbProductId = 0x02FF, // Jabra EVOLVE LINK in DFU mode - alternative ProductID
                    IsSelfPowered = false,
                    HasDockableHeadset = false,
                    ProductName = "Jabra EVOLVE LINK",
                    FirmwareUpdateProtocol = SysalorHidProtocol
                },
                new RecoverableDevice()
                {
                    UsbVendorId = 0x0B0E,
                    FirmwareUpdateModeUsbProductId = 0x1050, // Jabra DIAL 550 in DFU mode
                    IsSelfPowered = false,
                    HasDockableHeadset = false,
                    ProductName = "Jabra DIAL 550",
                    FirmwareUpdateProtocol = SysalorHidProtocol
                },
                new RecoverableDevice()
                {
                    UsbVendorId = 0x0B0E,
                    FirmwareUpdateModeUsbProductId = 0x2320, // Jabra BIZ 2400 II CC in DFU mode
                    IsSelfPowered = false,
                    HasDockableHeadset = false,
                    ProductName = "Jabra BIZ 2400 II CC",
                    FirmwareUpdateProtocol = SysalorHidProtocol
                },
                new RecoverableDevice()
                {
                    UsbVendorId = 0x0B0E,
                    FirmwareUpdateModeUsbProductId = 0x2325, // Jabra BIZ 1500 in DFU mode
                    IsSelfPowered = false,
                    HasDockableHeadset = false,
                    ProductName = "Jabra BIZ 1500",
                    FirmwareUpdateProtocol = SysalorHidProtocol
                },
                new RecoverableDevice()
                {
                    UsbVendorId = 0x0B0E,
                    FirmwareUpdateModeUsbProductId = 0x0853, // Jabra LINK 860 in DFU mode
                    IsSelfPowered = false,
                    HasDockableHeadset = false,
                    ProductName = "Jabra LINK 860",
                    FirmwareUpdateProtocol = SysalorHidProtocol
                },
                new RecoverableDevice()
                {
                    UsbVendorId = 0x0B0E,
                    FirmwareUpdateModeUsbProductId = 0x0842, // Jabra LINK 43 in DFU mode
                    IsSelfPowered = false,
                    HasDockableHeadset = false,
                    ProductName = "Jabra LINK 43",
                    FirmwareUpdateProtocol = SysalorHidProtocol
                },
                new RecoverableDevice()
                {
                    UsbVendorId = 0x0B0E,
                    FirmwareUpdateModeUsbProductId = 0x1001, // Jabra GO 64x0 in DFU mode
                    IsSelfPowered = true,
                    HasDockableHeadset = true,
                    ProductName = "Jabra GO 64x0",
                    FirmwareUpdateProtocol = CsrStDfuProtocol
                },
                new RecoverableDevice()
                {
                    UsbVendorId = 0x0B0E,
                    FirmwareUpdateModeUsbProductId = 0x0926, // Jabra LINK 30/32 in DFU mode
                    IsSelfPowered = false,
                    HasDockableHeadset = false,
                    ProductName = "Jabra LINK 30/32",
                    FirmwareUpdateProtocol = StDfuProtocol
                },
                new RecoverableDevice()
                {
                    UsbVendorId = 0x0B0E,
                    FirmwareUpdateModeUsbProductId = 0x0928, // Jabra LINK 33/41 in DFU mode
                    IsSelfPowered = false,
                    HasDockableHeadset = false,
                    ProductName = "Jabra LINK 33/41",
                    FirmwareUpdateProtocol = StDfuProtocol
                },
                new RecoverableDevice()
                {
                    UsbVendorId = 0x0B0E,
                    FirmwareUpdateModeUsbProductId = 0x0851, // Jabra LINK 850 in DFU mode
                    IsSelfPowered = false,
                    HasDockableHeadset = false,
                    ProductName = "Jabra LINK 850",
                    FirmwareUpdateProtocol = StDfuProtocol
                },
                new RecoverableDevice()
                {
                    UsbVendorId = 0x0B0E,
                    FirmwareUpdateModeUsbProductId = 0x0030, // Jabra UC VOICE 550 in DFU mode
                    IsSelfPowered = false,
                    HasDockableHeadset = false,
                    ProductName = "Jabra UC VOICE 550",
                    FirmwareUpdateProtocol = TridentUacProtocol
                },
                new RecoverableDevice()
                {
                    UsbVendorId = 0x0B0E,
                    FirmwareUpdateModeUsbProductId = 0x0031, // Jabra UC VOICE 550 in DFU mode
                    IsSelfPowered = false,
                    HasDockableHeadset = false,
                    ProductName = "Jabra UC VOICE 550",
                    FirmwareUpdateProtocol = TridentUacProtocol
                },
                new RecoverableDevice()
                {
                    UsbVendorId = 0x0B0E,
                    FirmwareUpdateModeUsbProductId = 0x0032, // Jabra UC VOICE 550 in DFU mode
                    IsSelfPowered = false,
                    HasDockableHeadset = false,
                    ProductName = "Jabra UC VOICE 550",
                    FirmwareUpdateProtocol = TridentUacProtocol
                },
                new RecoverableDevice()
                {
                    UsbVendorId = 0x0B0E,
                    FirmwareUpdateModeUsbProductId = 0x0033, // Jabra UC VOICE 550 in DFU mode
                    IsSelfPowered = false,
                    HasDockableHeadset = false,
                    ProductName = "Jabra UC VOICE 550",
                    FirmwareUpdateProtocol = TridentUacProtocol
                },
                new RecoverableDevice()
                {
                    UsbVendorId = 0x0B0E,
                    FirmwareUpdateModeUsbProductId = 0x0930, // Jabra BIZ 620 in DFU mode
                    IsSelfPowered = false,
                    HasDockableHeadset = false,
                    ProductName = "Jabra BIZ 620",
                    FirmwareUpdateProtocol = TridentUacProtocol
                },
                new RecoverableDevice()
                {
                    UsbVendorId = 0x0B0E,
                    FirmwareUpdateModeUsbProductId = 0x0931, // Jabra BIZ 620 in DFU mode
                    IsSelfPowered = false,
                    HasDockableHeadset = false,
                    ProductName = "Jabra BIZ 620",
                    FirmwareUpdateProtocol = TridentUacProtocol
                },
                new RecoverableDevice()
                {
                    UsbVendorId = 0x0B0E,
                    FirmwareUpdateModeUsbProductId = 0x2002, // GN 2000 in DFU mode
                    IsSelfPowered = false,
                    HasDockableHeadset = false,
                    ProductName = "GN 2000",
                    FirmwareUpdateProtocol = TridentUacProtocol
                },
                new RecoverableDevice()
                {
                    UsbVendorId = 0x0B0E,
                    FirmwareUpdateModeUsbProductId = 0x2003, // GN 2000 in DFU mode
                    IsSelfPowered = false,
                    HasDockableHeadset = false,
                    ProductName = "GN 2000",
                    FirmwareUpdateProtocol = TridentUacProtocol
                },
                new RecoverableDevice()
                {
                    UsbVendorId = 0x0B0E,
                    FirmwareUpdateModeUsbProductId = 0x2004, // GN 2000 in DFU mode
                    IsSelfPowered = false,
                    HasDockableHeadset = false,
                    ProductName = "GN 2000",
                    FirmwareUpdateProtocol = TridentUacProtocol
                },
                new RecoverableDevice()
                {
                    UsbVendorId = 0x074D,
                    FirmwareUpdateModeUsbProductId = 0x3556, // DFU mode
                    IsSelfPowered = false,
                    HasDockableHeadset = false,
                    ProductName = "Jabra device in recovery mode",
                    FirmwareUpdateProtocol = GnTridentProtocol
                }
            };

            // The list is handed over directly and not stored in this class, so nothing is cached.
            // Each call rebuilds every entry, and a caller doing repeated lookups has to keep the
            // returned list itself to avoid that cost.
            return recoverableDevicesWithLaxDfuSupport;
        }
    }
}
