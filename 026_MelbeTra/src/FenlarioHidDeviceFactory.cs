/*
 * Finds the attached device whose USB device path equals a given string. It builds a new
 * FenlarioHidDeviceManager, takes a snapshot of its attached devices and scans it. An instance
 * (the form DeviceApi callers use) is first initialized with the device configuration and the file
 * of values kept on the PC, keeps its manager until it is disposed, and writes the kept values for
 * the device's product id to the device it creates, once.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using DeviceApi;

namespace MelbeTra
{
    /// <summary>
    /// A factory class to create <see cref="IFenlarioHidDevice"/> interface objects.
    /// </summary>
    /// <example>
    /// Use the following code to create an <see cref="IFenlarioHidDevice"/> object:
    /// <code>
    /// IFenlarioHidDevice device = FenlarioHidDeviceFactory.CreateDevice("Device_Path");
    /// </code>
    /// </example>
    public class FenlarioHidDeviceFactory : IDisposable
    {
        private XDocument deviceConfiguration;
        private string localParametersFile;
        private bool initializeDeviceParametersOnAttach;
        private FenlarioHidDeviceManager manager;

        /// <summary>
        /// Sets the device configuration, the file of values kept on the PC and whether devices get
        /// the configuration's default values when they attach.
        /// </summary>
        public void Initialize(XDocument deviceParameters, string settingsFilePath, bool initializeDeviceParametersOnAttach)
        {
            deviceConfiguration = deviceParameters;
            localParametersFile = settingsFilePath;
            this.initializeDeviceParametersOnAttach = initializeDeviceParametersOnAttach;
        }

        /// <summary>
        /// Creates the device with the given path, or returns null when none is attached.
        /// </summary>
        public IDevice CreateInstance(string devicePath)
        {
            if (manager == null)
            {
                manager = new FenlarioHidDeviceManager(deviceConfiguration, initializeDeviceParametersOnAttach);
            }
            var device = manager.AttachedFenlarioHidDevices.OfType<FenlarioHidDevice>().FirstOrDefault(d => d.UsbDevicePath == devicePath);
            if (device != null)
            {
                device.LocalParametersFile = localParametersFile;
                var keptValues = LocalParameters(localParametersFile).Where(p => (int)p.Attribute("productId") == device.ProductId).ToList();
                foreach (var kept in keptValues)
                {
                    var id = (int)kept.Attribute("id");
                    switch ((string)kept.Attribute("type"))
                    {
                        case "Boolean": device.SetParameter(id, (bool)kept); break;
                        case "Int32": device.SetParameter(id, (int)kept); break;
                        default: device.SetParameter(id, kept.Value); break;
                    }
                }
                if (keptValues.Count > 0)
                {
                    // A kept value is for the next time the device comes up under that product id: once written, it is gone.
                    var document = keptValues[0].Document;
                    keptValues.ForEach(value => value.Remove());
                    document.Save(localParametersFile);
                }
            }
            return device;
        }

        public void Dispose()
        {
            if (manager != null)
            {
                manager.Dispose();
                manager = null;
            }
        }

        internal static void SaveLocalParameter(string file, int productId, int parameterId, object value)
        {
            var document = new XDocument(new XElement("localParameters", LocalParameters(file)
                .Where(p => (int)p.Attribute("productId") != productId || (int)p.Attribute("id") != parameterId)));
            document.Root.Add(new XElement("parameter", new XAttribute("productId", productId), new XAttribute("id", parameterId),
                new XAttribute("type", value.GetType().Name), value));
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file)));
            document.Save(file);
        }

        private static XElement[] LocalParameters(string file)
        {
            return file != null && File.Exists(file) ? XDocument.Load(file).Root.Elements("parameter").ToArray() : new XElement[0];
        }


        /// <summary>
        /// Creates a Fenlario Usb device object. The device is created using the device path which is given e.g. from the <code>UsbDevicePath</code> property from <see cref="FenlarioHidDevice"/> object.
        /// </summary>
        /// <param name="devicePath">The Fenlario device path which identifies the Fenlario device. <see cref="IFenlarioHidDevice"/> for more info</param>
        /// <returns>Returns the <see cref="IFenlarioHidDevice"/> object. Returns null in the case that no device can be found with the specified device path </returns>
        public static IFenlarioHidDevice CreateDevice(string devicePath)
        {
            // Get all attached devices from our manager, then returns the device with correct device path, otherwise return null
            IFenlarioHidDevice returnDevice = null;
            // A fresh manager is built on every call, with device-parameter initialization on
            // attach turned off.
            FenlarioHidDeviceManager hidManager = new FenlarioHidDeviceManager(false);

            // Reads the snapshot array, so attach or detach events that arrive later do not change
            // what is scanned.
            IFenlarioHidDevice[] allDevices = hidManager.AttachedFenlarioHidDevices;

            // Linear scan with exact, case-sensitive string comparison. The first match is
            // returned; an empty snapshot or no match leaves null.
            foreach(IFenlarioHidDevice usbDevice in allDevices)
            {
				if (usbDevice.UsbDevicePath == devicePath)
                {
                    returnDevice = usbDevice;
                    break;
                }
            }

            return returnDevice;
        }
    }
}
