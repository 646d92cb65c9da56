/*
 * Collects the numeric ids of parameters that an Xpress configuration fixes for the plugin's USB
 * HID device. It reads a DeviceInfo.xml index in the Device Updater folder under the application
 * base directory. It finds the device entries whose vendor and product ids match the plugin's. It
 * follows each match's configuration filename to a settings file and gathers the ids of parameters
 * whose value is not "Leave unchanged". Any exception while loading or parsing is logged and ends
 * the scan, keeping the ids gathered so far.
 */
namespace Shell.Domain.Model.DevicePluginService.Helpers
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Xml.Linq;

    using DevicePluginInterface;
    using Microsoft.Practices.EnterpriseLibrary.Logging;

    /// <summary>
    /// XpressConfigurationReader helper
    /// </summary>
    internal static class XpressConfigurationReaderHelper
    {
        /// <summary>
        /// Reads an Xpress dual protection configuration xml file and returns a list of all ids that are not set to "Leave unchanged"
        /// </summary>
        /// <param name="devicePlugin">
        /// The device Plugin.
        /// </param>
        /// <returns>
        /// The list of ids that should not be updated
        /// </returns>
        public static List<int> GetProtectedIds(IDevicePlugin devicePlugin)
        {
            Logger.Write("XpressConfigurationReaderHelper.GetProtectedIds: Start");

            // This list is returned on every path. It stays empty when the index file is missing,
            // when the plugin id is not a USB HID identifier, or when an error occurs before any
            // id is added.
            List<int> protectedIds = new List<int>();

            string assemblyPath = AppDomain.CurrentDomain.BaseDirectory;
            // The index is located relative to the application base directory, not the current
            // working directory.
            string xpressSetupInfoFile = assemblyPath + @"\Device Updater\DeviceInfo.xml";

            if (File.Exists(xpressSetupInfoFile))
            {
                Logger.Write(string.Format("XpressConfigurationReaderHelper.GetProtectedIds: Loading {0}", xpressSetupInfoFile));

                // The try covers both file loads and the enumeration of the lazy LINQ queries
                // below. A missing attribute, a bad hex or decimal string, or an unreadable file
                // is caught here, and ids added before the failure stay in the result.
                try
                {
                    XDocument xpressSetupInfo = XDocument.Load(xpressSetupInfoFile);

                    // Only plugins identified by a UsbHidDeviceIdentifier are matched; any other
                    // identifier yields an empty list.
                    var usbId = devicePlugin.Id as UsbHidDeviceIdentifier;
                    if (usbId != null)
                    {
                        // Both ids are read as hexadecimal, with or without a "0x" prefix. For
                        // example, "0x1236" is cut to "1236" and parses to 4662, and "0x8450"
                        // parses to 33872. A device entry is kept only when both ids equal the
                        // plugin's. Entries without a configuration/filename child are dropped.
                        var files =
                            xpressSetupInfo.Descendants("device")
                                .Where(
                                    device =>
                                        (device.Attribute("usbVendorId").Value.StartsWith("0x")
                                         && Convert.ToInt32(
                                             device.Attribute("usbVendorId").Value.Substring(2),
                                             16) == usbId.VendorId
                                         || // Examples: 0x1236, or other
                                         Convert.ToInt32(device.Attribute("usbVendorId").Value, 16)
                                         == usbId.VendorId)
                                        && (device.Attribute("usbProductId").Value.StartsWith("0x")
                                            && Convert.ToInt32(
                                                device.Attribute("usbProductId").Value.Substring(2),
                                                16) == usbId.ProductId
                                            || // Examples: 0x8450, or other
                                            Convert.ToInt32(
                                                device.Attribute("usbProductId").Value,
                                                16) == usbId.ProductId))
                                .Select(device => new { device, configurationElement = device.Element("configuration") })
                                .Where(b => b.configurationElement != null)
                                .Select(b => new { b, filenameElement = b.configurationElement.Element("filename") })
                                .Where(b => b.filenameElement != null)
                                .Select(b => b.filenameElement.Value);

                        foreach (var file in files)
                        {
                            // Each filename is taken as relative to the same Device Updater folder
                            // as the index.
                            var fullPath = assemblyPath + @"\Device Updater\" + file;
                            Logger.Write(
                                string.Format(
                                    "XpressConfigurationReaderHelper.GetProtectedIds: Loading settings file {0}",
                                    fullPath));

                            XDocument xpressConfigSettings = XDocument.Load(fullPath);

                            // Parameters with no value child are skipped. The "Leave unchanged"
                            // test ignores case. A kept parameter without an id attribute throws
                            // when enumerated.
                            var ids =
                                xpressConfigSettings.Descendants("parameter")
                                    .Select(parameter => new { parameter, valueElement = parameter.Element("value") })
                                    .Where(
                                        b =>
                                        b.valueElement != null
                                        && !b.valueElement.Value.Equals(
                                            "Leave unchanged",
                                            StringComparison.InvariantCultureIgnoreCase))
                                    .Select(b => b.parameter.Attribute("id").Value);

                            foreach (string id in ids)
                            {
                                // The id is parsed as decimal. The Contains check keeps each id
                                // once, in first-seen order across all settings files.
                                int protectedId = Convert.ToInt32(id);
                                if (!protectedIds.Contains(protectedId))
                                {
                                    protectedIds.Add(protectedId);
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // Only the exception message is logged; the partially filled list is still
                    // returned.
                    Logger.Write(string.Format("XpressConfigurationReaderHelper.GetProtectedIds: Got an exception {0}", e.Message));
                }
            }

            return protectedIds;
        }
    }
}
