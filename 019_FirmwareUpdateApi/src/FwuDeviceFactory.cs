using System;
using System.Linq;
using System.Xml;
using System.Diagnostics;
using System.IO;
using GnProtocol;
using UsbDeviceInfo;
using UsbHidDeviceInterface;

namespace FirmwareUpdateApi
{
    /// <summary>
    /// Produce Firmware Update Api devices
    /// </summary>
    public static class FwuDeviceFactory
    {
        private const int COPENHAGEN_ADVANCE_DFU_MODE_PID = 0x1060; //4192 
       
        /// <summary>
        /// Determines whether vid/pid pair exist in the firmware update device XML file.
        /// </summary>
        /// <param name="vid">The vendor id.</param>
        /// <param name="pid">The product id.</param>
        /// <param name="normalModeVidPidMatch">if set to <c>true</c>, the normal mode vid/pid combination exists.</param>
        /// <param name="fwUpdateModeVidPidMatch">if set to <c>true</c>, the firmware update mode vid/pid combination exists.</param>
        /// <param name="deviceInfoXmlFile">The device information XML file.</param>
        /// <returns><c>True</c> if the device was known, otherwise <c>false</c></returns>
        public static bool IsKnownDevice(int vid, int pid, out bool normalModeVidPidMatch,
            out bool fwUpdateModeVidPidMatch, string deviceInfoXmlFile)
        {
            normalModeVidPidMatch = false;
            fwUpdateModeVidPidMatch = false;

            // read XML file
            var doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.Load(deviceInfoXmlFile);

            var root = doc.DocumentElement;
            if (root == null || !root.Name.Equals("FenlarioDeviceFirmwareUpdateInfo"))
            {
                throw new XmlException("Invalid root element in " + deviceInfoXmlFile);
            }

            // find device
            XmlNodeList deviceNodes = doc.SelectNodes("/FenlarioDeviceFirmwareUpdateInfo/device");
            if (deviceNodes == null)
            {
                throw new XmlException("Device not found in XML file");
            }

            var vidString = String.Format("0x{0:X04}", vid);
            var pidString = String.Format("0x{0:X04}", pid);
            foreach (XmlNode deviceNode in deviceNodes)
            {
                if (deviceNode.Attributes["usbVendorId"] == null)
                {
                    throw new XmlException("Missing 'usbVendorId' attribute on <device> element");
                }
                if (deviceNode.Attributes["usbProductId"] == null)
                {
                    throw new XmlException("Missing 'usbProductId' attribute on <device> element");
                }
                if (deviceNode.Attributes["usbDfuVendorId"] == null)
                {
                    throw new XmlException("Missing 'usbDfuVendorId' attribute on <device> element");
                }
                if (deviceNode.Attributes["usbDfuProductId"] == null)
                {
                    throw new XmlException("Missing 'usbDfuProductId' attribute on <device> element");
                }

                normalModeVidPidMatch = vidString.Equals(deviceNode.Attributes["usbVendorId"].Value) &&
                                        pidString.Equals(deviceNode.Attributes["usbProductId"].Value);

                fwUpdateModeVidPidMatch = vidString.Equals(deviceNode.Attributes["usbDfuVendorId"].Value) &&
                                          pidString.Equals(deviceNode.Attributes["usbDfuProductId"].Value);

                if (normalModeVidPidMatch || fwUpdateModeVidPidMatch)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Creates firmware update network device from the XML file.
        /// </summary>
        /// <param name="hidDeviceInfo">Basic hid device info for the device.</param>
        /// <param name="deviceInfoXmlFile">Path to XML file where device xml info is located.</param>
        /// <returns>
        /// The <see cref="FwuDevice" />.
        /// </returns>
        /// <exception cref="System.Xml.XmlException">If XML file has incorrect root element</exception>
        /// <exception cref="System.Xml.XmlException"> If Device not found in xml file</exception>
        /// <exception cref="System.Xml.XmlException"> On invalid/unknown device info</exception>
        public static FwuDevice CreateFwuDevice(UsbHidDeviceInfo hidDeviceInfo, string deviceInfoXmlFile)
        {
            // read XML file
            var doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.Load(deviceInfoXmlFile);

            var root = doc.DocumentElement;
            if (root == null || !root.Name.Equals("FenlarioDeviceFirmwareUpdateInfo"))
            {
                throw new XmlException("Invalid root element in " + deviceInfoXmlFile);
            }

            // find device
            XmlNodeList deviceNodes = doc.SelectNodes("/FenlarioDeviceFirmwareUpdateInfo/device");
            if (deviceNodes == null)
            {
                throw new XmlException("Device not found in XML file");
            }

            // Populate the device from the XML properties
            var vendorIdString = String.Format("0x{0:X04}", hidDeviceInfo.VendorId);
            var productIdString = String.Format("0x{0:X04}", hidDeviceInfo.ProductId);
            foreach (XmlNode deviceNode in deviceNodes)
            {
                // attributes
                if (deviceNode.Attributes["usbVendorId"] == null)
                {
                    throw new XmlException("Missing 'usbVendorId' attribute on <device> element");
                }
                if (deviceNode.Attributes["usbProductId"] == null)
                {
                    throw new XmlException("Missing 'usbProductId' attribute on <device> element");
                }
                if (deviceNode.Attributes["usbDfuVendorId"] == null)
                {
                    throw new XmlException("Missing 'usbDfuVendorId' attribute on <device> element");
                }
                if (deviceNode.Attributes["usbDfuProductId"] == null)
                {
                    throw new XmlException("Missing 'usbDfuProductId' attribute on <device> element");
                }

                if (vendorIdString.Equals(deviceNode.Attributes["usbVendorId"].Value) &&
                    productIdString.Equals(deviceNode.Attributes["usbProductId"].Value))
                {
                    // First found the device in XML

                    // child elements 
                    XmlNodeList propertyNodes = deviceNode.ChildNodes;
                    if (propertyNodes == null || propertyNodes.Count == 0)
                    {
                        throw new XmlException("Missing device child elements");
                    }

                    // get GNP address if it exists before creating device instance
                    var primaryGnpAddress = 1;
                    foreach (XmlNode propertyNode in propertyNodes)
                    {
                        if (propertyNode.Name.Equals("primaryGnpAddress"))
                        {
                            primaryGnpAddress = int.Parse(propertyNode.InnerText);
                            break;
                        }
                    }

                    // Create the fwu device instance
                    var fwuDevice = new FwuDevice(hidDeviceInfo, primaryGnpAddress);
                    var value = deviceNode.Attributes["usbDfuVendorId"].Value;
                    fwuDevice.FirmwareUpdateModeVendorId = 
                        int.Parse(value.Substring(2), System.Globalization.NumberStyles.HexNumber);

                    value = deviceNode.Attributes["usbDfuProductId"].Value;
                    fwuDevice.FirmwareUpdateModeProductId =
                        int.Parse(value.Substring(2), System.Globalization.NumberStyles.HexNumber);

                    // Add the rest of the stuff
                    foreach (XmlNode propertyNode in propertyNodes)
                    {
                        switch (propertyNode.Name)
                        {
                            case "fwInfoUrl":
                                fwuDevice.FirmwareInfoUrl = propertyNode.InnerText;
                                break;
                            case "fwUpdateProtocolId":
                                fwuDevice.FirmwareUpdateProtocolId = int.Parse(propertyNode.InnerText);
                                break;
                            case "fwUpdateModeCommandType":
                                fwuDevice.FirmwareUpdateModeCommandType = propertyNode.InnerText;
                                break;
                            case "fwUpdateDurationInSecs":
                                fwuDevice.FirmwareUpdateDurationInSeconds = int.Parse(propertyNode.InnerText);
                                break;
                            case "requiresLanguagePackRegion":
                                fwuDevice.SupportsLanguagePackRegion = bool.Parse(propertyNode.InnerText);
                                break;
                            case "requiresTunePackRegion":
                                fwuDevice.SupportsTunePackRegion = bool.Parse(propertyNode.InnerText);
                                break;
                            case "requiresLanguageSelection":
                                fwuDevice.SupportsLanguageCode = bool.Parse(propertyNode.InnerText);
                                break;
                            case "allowFirmwareDowngrade":
                                fwuDevice.AllowFirmwareDowngrade = bool.Parse(propertyNode.InnerText);
                                break;
                            case "canBeRecoveredFromFailedUpdate":
                                fwuDevice.CanBeRecoveredFromFailedUpdate = bool.Parse(propertyNode.InnerText);
                                break;
                            case "isSelfPowered":
                                fwuDevice.IsSelfPowered = bool.Parse(propertyNode.InnerText);
                                break;
                            case "mustBePowerCycledAfterFwUpdate":
                                fwuDevice.MustBePowerCycledAfterFirmwareUpdate = bool.Parse(propertyNode.InnerText);
                                break;
                            case "hasGnpAddress2":
                                fwuDevice.HasGnpAddress2 = bool.Parse(propertyNode.InnerText);
                                break;
                            case "hasDockableHeadset":
                                fwuDevice.HasDockableHeadset = bool.Parse(propertyNode.InnerText);
                                break;
                            case "primaryGnpAddress":
                                // Already added
                                break;
                            default:
                                Trace.WriteLine("Unknown child element: " + propertyNode.Name);
                                break;
                        }
                    }

                    // Check device type
                    if (deviceNode.Attributes["productTypeId"] != null)
                    {
                        try
                        {
                            int major, minor;
                            fwuDevice.GetDeviceType(out major, out minor, fwuDevice.PrimaryGnpAddress);
                            var productTypeId = major*256 + minor;
                            if (!String.Format("0x{0:X04}", productTypeId).Equals(deviceNode.Attributes["productTypeId"].Value))
                            {
                                // IMPORTANT: We are here because we found the device in XML, but
                                // we cannot use this instance since the product type doesn't match.
                                fwuDevice.Dispose();
                                continue;
                            }
                        }
                        catch (Exception)
                        {
                            // IMPORTANT: We are here because we found the device in XML, but
                            // we cannot use this instance since the product type cannot be determined.
                            fwuDevice.Dispose();
                            continue;
                        }
                    }

                    // Check if the device is a Copenhagen device in fwu mode with product type 68
                    if (fwuDevice.FirmwareUpdateModeProductId == COPENHAGEN_ADVANCE_DFU_MODE_PID)
                    {
                        try
                        {
                            int major, minor;
                            fwuDevice.GetDeviceType(out major, out minor, fwuDevice.PrimaryGnpAddress);
                            var productTypeId = major*256 + minor;
                            if (productTypeId == 68)
                            {
                                // IMPORTANT: We are here because we found the device in XML, but
                                // we cannot use this instance since the product type doesn't match.
                                fwuDevice.Dispose();
                                continue;
                            }
                        }
                        catch (Exception)
                        {
                            // IMPORTANT: We are here because we found the device in XML, but
                            // we cannot use this instance since the product type cannot be determined.
                            fwuDevice.Dispose();
                            continue;
                        }
                    }

                    // Check if device is already in FWU mode
                    if (fwuDevice.FirmwareUpdateProtocolId == 5 &&
                        fwuDevice.NormalModeVendorId == fwuDevice.FirmwareUpdateModeVendorId &&
                        fwuDevice.NormalModeProductId == fwuDevice.FirmwareUpdateModeProductId)
                    {
                        // Advance device in DFU mode has HID usage page 0xFF99
                        if (hidDeviceInfo.TopLevelCollections.Any(x => x.MainUsagePage == 0xFF99))
                        {
                            // IMPORTANT: We are here because we found the device in XML in front of the optional complete Advance device
                            // entry, but we cannot use this instance since the Advance device is already in FWU mode. The real Advance
                            // FWU Mode entry in the XML is not done yet.
                            fwuDevice.Dispose();
                            continue;
                        }
                    }

                    return fwuDevice;
                }
            }
    
            return null;
        }

        /// <summary>
        /// Creates a recoverable device from the XML file.
        /// </summary>
        /// <param name="vid">The vid.</param>
        /// <param name="pid">The pid.</param>
        /// <param name="deviceInfoXmlFile">The device info XML file.</param>
        /// <returns>An instance of RecoverableDevice, otherwise null</returns>
        public static RecoverableDevice CreateRecoverableDevice(int vid, int pid, string deviceInfoXmlFile)
        {
            // read XML file
            var doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.Load(deviceInfoXmlFile);

            var root = doc.DocumentElement;
            if (root == null || !root.Name.Equals("FenlarioDeviceFirmwareUpdateInfo"))
            {
                throw new XmlException("Invalid root element in " + deviceInfoXmlFile);
            }

            // find device
            XmlNodeList deviceNodes = doc.SelectNodes("/FenlarioDeviceFirmwareUpdateInfo/device");
            if (deviceNodes == null)
            {
                throw new XmlException("Device not found in XML file");
            }

            // Populate the device from the XML properties
            var vendorIdString = String.Format("0x{0:X04}", vid);
            var productIdString = String.Format("0x{0:X04}", pid);
            foreach (XmlNode deviceNode in deviceNodes)
            {
                // attributes
                if (deviceNode.Attributes["usbVendorId"] == null)
                {
                    throw new XmlException("Missing 'usbVendorId' attribute on <device> element");
                }
                if (deviceNode.Attributes["usbProductId"] == null)
                {
                    throw new XmlException("Missing 'usbProductId' attribute on <device> element");
                }
                if (deviceNode.Attributes["usbDfuVendorId"] == null)
                {
                    throw new XmlException("Missing 'usbDfuVendorId' attribute on <device> element");
                }
                if (deviceNode.Attributes["usbDfuProductId"] == null)
                {
                    throw new XmlException("Missing 'usbDfuProductId' attribute on <device> element");
                }

                if (vendorIdString.Equals(deviceNode.Attributes["usbDfuVendorId"].Value) &&
                    productIdString.Equals(deviceNode.Attributes["usbDfuProductId"].Value))
                {
                    // First found the device in XML

                    // Create the recoverable device instance
                    var recoverableDevice = new RecoverableDevice
                    {
                        FirmwareUpdateModeVendorId = vid,
                        FirmwareUpdateModeProductId = pid,
                        Name = deviceNode.Attributes["name"].Value,
                    };

                    // Get child elements 
                    XmlNodeList propertyNodes = deviceNode.ChildNodes;
                    if (propertyNodes == null || propertyNodes.Count == 0)
                    {
                        throw new XmlException("Missing device child elements");
                    }

                    // Populate the rest of the stuff
                    foreach (XmlNode propertyNode in propertyNodes)
                    {
                        switch (propertyNode.Name)
                        {
                            case "fwInfoUrl":
                                recoverableDevice.FirmwareInfoUrl = propertyNode.InnerText;
                                break;
                            case "fwUpdateProtocolId":
                                recoverableDevice.FirmwareUpdateProtocolId = int.Parse(propertyNode.InnerText);
                                break;
                            case "fwUpdateDurationInSecs":
                                recoverableDevice.FirmwareUpdateDurationInSeconds = int.Parse(propertyNode.InnerText);
                                break;
                            case "requiresLanguagePackRegion":
                                recoverableDevice.SupportsLanguagePackRegion = bool.Parse(propertyNode.InnerText);
                                break;
                            case "requiresTunePackRegion":
                                recoverableDevice.SupportsTunePackRegion = bool.Parse(propertyNode.InnerText);
                                break;
                            case "requiresLanguageSelection":
                                recoverableDevice.SupportsLanguageCode = bool.Parse(propertyNode.InnerText);
                                break;
                            case "isSelfPowered":
                                recoverableDevice.IsSelfPowered = bool.Parse(propertyNode.InnerText);
                                break;
                            case "mustBePowerCycledAfterFwUpdate":
                                recoverableDevice.MustBePowerCycledAfterFirmwareUpdate = bool.Parse(propertyNode.InnerText);
                                break;
                            case "hasDockableHeadset":
                                recoverableDevice.HasDockableHeadset = bool.Parse(propertyNode.InnerText);
                                break;
                        }
                    }

                    return recoverableDevice;
                }
            }

            return null;
        }

        /// <summary>
        /// Creates an OTA device from the XML file.
        /// </summary>
        /// <param name="dfuVid">The vid.</param>
        /// <param name="dfuPid">The pid.</param>
        /// <param name="deviceInfoXmlFile">The device info XML file.</param>
        /// <returns>An instance of OTAUDevice, otherwise null</returns>
        public static FwuOtaDevice CreateOtaDevice(int dfuVid, int dfuPid, string deviceInfoXmlFile)
        {
            // read XML file
            var doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.Load(deviceInfoXmlFile);

            var root = doc.DocumentElement;
            if (root == null || !root.Name.Equals("FenlarioDeviceFirmwareUpdateInfo"))
            {
                throw new XmlException("Invalid root element in " + deviceInfoXmlFile);
            }

            // find device
            XmlNodeList deviceNodes = doc.SelectNodes("/FenlarioDeviceFirmwareUpdateInfo/device");
            if (deviceNodes == null)
            {
                throw new XmlException("Device not found in XML file");
            }

            // Populate the device from the XML properties
            var vendorIdString = String.Format("0x{0:X04}", dfuVid);
            var productIdString = String.Format("0x{0:X04}", dfuPid);
            foreach (XmlNode deviceNode in deviceNodes)
            {
                // attributes
                if (deviceNode.Attributes["usbVendorId"] == null)
                {
                    throw new XmlException("Missing 'usbVendorId' attribute on <device> element");
                }
                if (deviceNode.Attributes["usbProductId"] == null)
                {
                    throw new XmlException("Missing 'usbProductId' attribute on <device> element");
                }
                if (deviceNode.Attributes["usbDfuVendorId"] == null)
                {
                    throw new XmlException("Missing 'usbDfuVendorId' attribute on <device> element");
                }
                if (deviceNode.Attributes["usbDfuProductId"] == null)
                {
                    throw new XmlException("Missing 'usbDfuProductId' attribute on <device> element");
                }

                if (vendorIdString.Equals(deviceNode.Attributes["usbDfuVendorId"].Value) &&
                    productIdString.Equals(deviceNode.Attributes["usbDfuProductId"].Value))
                {
                    // First found the device in XML

                    // Create the OTA device instance
                    var otaDevice = new FwuOtaDevice
                    {
                        FirmwareUpdateModeVendorId = dfuVid,
                        FirmwareUpdateModeProductId = dfuPid,
                        Name = deviceNode.Attributes["name"].Value,
                    };

                    // Get child elements 
                    XmlNodeList propertyNodes = deviceNode.ChildNodes;
                    if (propertyNodes == null || propertyNodes.Count == 0)
                    {
                        throw new XmlException("Missing device child elements");
                    }

                    // Populate the rest of the stuff
                    foreach (XmlNode propertyNode in propertyNodes)
                    {
                        switch (propertyNode.Name)
                        {
                            case "isSelfPowered":
                                otaDevice.IsSelfPowered = bool.Parse(propertyNode.InnerText);
                                break;
                        }
                    }

                    return otaDevice;
                }
            }

            return null;
        }
    }

    public class FwuOtaDevice : IOtaDevice
    {
        public string Name { get; set; }
        public int FirmwareUpdateModeVendorId { get; set; }
        public int FirmwareUpdateModeProductId { get; set; }
        public bool IsSelfPowered { get; set; }
    }
}
