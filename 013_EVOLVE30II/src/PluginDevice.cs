/*
 * Represents one headset to the host in one of three modes, chosen by which constructor runs: an
 * offline record, a plain USB device in firmware-update mode, or a live HID device. Only the live
 * mode, outside its firmware-update product, opens the HID device and wraps it in a protocol
 * object at address 1. It then reads identity data and hands device, protocol and data to a
 * settings object. The other modes use offline settings or none. Settings calls are forwarded to
 * that object and followed by a Settings change notification. A shared lock keeps the password
 * reset and error-code read from overlapping Dispose, which nulls the device fields to mark the
 * headset closed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Autofac;
using DevicePluginInterface;
using DevicePluginInterface.Settings;
using DiagnosticsDataFeatureInterface;
using GnProtocolCommands;
using PluginHelpers;
using EVOLVE30_II.Settings;
using FirmwareUpdateFeatureInterface;
using GnProtocol;
using UsbDeviceInfo;
using Microsoft.Practices.EnterpriseLibrary.Logging;
using UsbHidDeviceInterface;
using UsbHidDeviceIdentifierEx;

namespace EVOLVE30_II
{
    public class PluginDevice : IDevicePlugin, IDisposable, INotifyPropertyChanged, IFirmwareUpdateFeature, IDiagnosticsDataFeature
    {
        #region Private Constants
        private const string EVOLVE_30_MONO_THUMBNAIL = @"pack://application:,,,/EVOLVE30_II_Part;component/Resources/EVOLVE_30_II_MONO_80x80.png";
        private const string EVOLVE_30_MONO_IMAGE = @"pack://application:,,,/EVOLVE30_II_Part;component/Resources/EVOLVE_30_II_MONO_380x380.png";
        private const string EVOLVE_30_DUO_THUMBNAIL = @"pack://application:,,,/EVOLVE30_II_Part;component/Resources/EVOLVE_30_II_DUO_80x80.png";
        private const string EVOLVE_30_DUO_IMAGE = @"pack://application:,,,/EVOLVE30_II_Part;component/Resources/EVOLVE_30_II_DUO_380x380.png";
        private const string TORRITIX_PRO_DUO_THUMBNAIL = @"pack://application:,,,/EVOLVE30_II_Part;component/Resources/TORRITIX_PRO_STEREO_HEADSET_UC350_80x80.png";
        private const string TORRITIX_PRO_DUO_IMAGE = @"pack://application:,,,/EVOLVE30_II_Part;component/Resources/TORRITIX_PRO_STEREO_HEADSET_UC350_380x380.png";
        private const string PRODUCT_NAME = "Fenlario EVOLVE 30 II";
        private const string TORRITIX_PRO_DUO_PRODUCT_NAME = "TORRITIX PRO STEREO HEADSET UC350";

        private const string EVOLVE_30_FIRMWARE_INFO_URL = "https://www.fenlario.example/firmwareinfo_0316.xml";

        /// <summary>
        /// Only this many trailing characters of a raw serial number are kept; see
        /// GetRealSerialNumber.
        /// </summary>
        private const int SERIAL_NUMBER_LENGTH = 12;
        #endregion

        #region Private Fields
        /// <summary>
        /// Assigned once by whichever constructor runs: offline settings, device settings for a
        /// live headset, or nothing in the plain USB constructor.
        /// </summary>
        private readonly ISettingsBase settings;

        /// <summary>
        /// Null in the offline and firmware-update modes and after Dispose; the locked methods
        /// treat null as no open device.
        /// </summary>
        private IUsbHidDevice usbHidDevice;
        private IGnProtocol gnProtocol;

        /// <summary>
        /// Guards the device and protocol fields so Dispose cannot close them while a password
        /// reset or error-code read is using them.
        /// </summary>
        private readonly object devicePluginLock = new object();

        private ConcurrentQueue<object> pendingDeviceCommands = new ConcurrentQueue<object>();
        private ILogger logger;
        private IWorkQueue workQueue;
        /// <summary>
        /// Protocol destination address of the headset; set to 1 in live mode and left at zero
        /// otherwise.
        /// </summary>
        private byte gnpAddress;
        /// <summary>
        /// Read from the headset in live mode, and replaced by a placeholder text when the read
        /// returns nothing.
        /// </summary>
        private string skuId;
        private Guid softphoneInFocus;
        #endregion

        #region IDevicePlugin Members

        public string AudioName { get; set; } // Used when creating predefined softphone applications

        public bool HasAudioName { get; set; } // Used when creating predefined softphone applications

        public List<SoftphoneInfo> AvailableSoftphones
        {
            set { settings.AvailableSoftphones = value; } // Used when creating predefined softphone applications
        }

        public DeviceIdentifier Id { get; set; }

        public string ProductName
        {
            get
            {
                // Only product 0xA509 has its own name; every other ID, including the
                // firmware-update one, reports the common name.
                if (GetProductId() == 0xA509) // TORRITIX_PRO_DUO_UC350
                {
                    return TORRITIX_PRO_DUO_PRODUCT_NAME;
                }
                return PRODUCT_NAME;
            }
        }

        public Uri ThumbnailImageUri
        {
            get
            {
                // Mono and duo products share pictures by shape, and the firmware-update product
                // shows the duo picture. An ID outside the factory's list throws
                // ArgumentException, and an identifier of an unknown type throws from GetProductId
                // first.
                switch (GetProductId())
                {
                    case 0x0314: // EVOLVE_30_MONO_MICROSOFT
                    case 0x0315: // EVOLVE_30_MONO_UNIFIED
                        return new Uri(EVOLVE_30_MONO_THUMBNAIL);
                    
                    case 0x0312: // EVOLVE_30_DUO_UNIFIED
                    case 0x0313: // EVOLVE_30_DUO_MICROSOFT
                    case 0x0316: // EVOLVE_30_DUO_FIRMWARE_UPDATE
                        return new Uri(EVOLVE_30_DUO_THUMBNAIL);

                    case 0xA509: // EVOLVE_30_DUO_PRO_OC020
                        return new Uri(TORRITIX_PRO_DUO_THUMBNAIL);

                    default:
                        throw new ArgumentException(); // Should never happen
                }
            }
        }

        public Uri FullSizeImageUri
        {
            get
            {
                // Same product-to-picture mapping as the thumbnail, using the large pictures.
                switch (GetProductId())
                {
                    case 0x0314: // EVOLVE_30_MONO_MICROSOFT
                    case 0x0315: // EVOLVE_30_MONO_UNIFIED
                        return new Uri(EVOLVE_30_MONO_IMAGE);

                    case 0x0312: // EVOLVE_30_DUO_UNIFIED
                    case 0x0313: // EVOLVE_30_DUO_MICROSOFT
                    case 0x0316: // EVOLVE_30_DUO_FIRMWARE_UPDATE
                        return new Uri(EVOLVE_30_DUO_IMAGE);
                    case 0xA509: // EVOLVE_30_DUO_PRO_OC020
                        return new Uri(TORRITIX_PRO_DUO_IMAGE);
                   
                    default:
                        throw new ArgumentException(); // Should never happen
                }
            }
        }

        public bool SupportsFirmwareVersion { get { return true; } }
        public Version FirmwareVersion { get; set; }

        public bool SupportsSerialNumber { get; private set; }
        public string SerialNumber { get; set; }

        public bool CanStartFirmwareUpdate { get; set; }

        public Uri FirmwareUpdateCheckUrl { get { return new Uri(EVOLVE_30_FIRMWARE_INFO_URL); } }

        public bool IsInFirmwareUpdateMode { get; set; }

        public bool SupportsFirmwareUpdateCheckUrl { get { return true; } }

        public bool SupportsSoftphoneIntegration { get; set; }

        public bool SupportsUsbConnection { get { return true; } }

        public bool IsUsbConnected { get; set; }

        public bool SupportsBluetoothConnection { get { return false; } }

        public bool IsBluetoothConnected { get { return false; } }

        public bool IsBusy { get; set; }

        public IDevicePluginSettings Settings
        {
            get { return settings; }
        }

        public List<int> ProtectedParameterIds
        {
            set { settings.ProtectedParameterIds = value; }
        }

        public Guid SoftphoneInFocus
        {
            get
            {
                return softphoneInFocus;
            }
            set
            {
                // The notification is raised only when the value actually differs, so setting the
                // same Guid again raises nothing.
                if (softphoneInFocus != value)
                {
                    softphoneInFocus = value;
                    NotifyPropertyChanged("SoftphoneInFocus");
                }
            }
        }

        public bool SupportsResetSettingsToDefaultValues { get { return settings.SupportsResetSettingsToDefaultValues; } }

        public List<string> DiagnosticsData
        {
            get
            {
                // Queries the headset on every read, so this blocks on device I/O and yields null
                // when no device is open.
                return GetPanicLogData();
            }
        }


        /// <summary>
        /// Raised only through ReportExceptionFromWorkerThread.
        /// </summary>
        public event ChangedHandler<Exception, bool> ExceptionFromWorkerThread;

        /// <summary>
        /// Initialize a new instance of the PluginDevice class representing a device for which the Family Factory is creating a configuration instance
        /// </summary>
        /// <param name="id">OfflineDeviceIdentifier for the device to be supported</param>
        public PluginDevice(OfflineDeviceIdentifier id)
        {
            Id = id;

            logger = IocContainer.Container.Resolve<ILogger>();

            logger.Write("EVOLVE 30 II: Creating offline device factory");

            // Serial number and firmware version come straight from the stored identifier, and the
            // serial number counts as supported even when that value is empty.
            SerialNumber = id.SerialNumber;
            SupportsSerialNumber = true;
            FirmwareVersion = id.FirmwareVersion;

            AudioName = string.Empty;
		    SoftphoneInFocus = Guid.Empty;
            // No work queue or device is created in this mode, so Dispose has nothing to release.
            settings = IocContainer.Container.Resolve<ISettingsOffline>();
        }

        /// <summary>
        /// Initialize a new instance of the PluginDevice class representing a device which needs a firmware update
        /// </summary>
        /// <param name="id">UsbDeviceIdentifier for the device to be supported</param>
        public PluginDevice(UsbDeviceIdentifier id)
        {
            Id = id;

            logger = IocContainer.Container.Resolve<ILogger>();

            logger.Write("EVOLVE 30 II: Creating device instance in update mode");

            AudioName = string.Empty;

            // Only flags are set here: no device, protocol, work queue or settings object is
            // created in this mode.
            IsUsbConnected = true;
            IsInFirmwareUpdateMode = true;
            CanStartFirmwareUpdate = true;
        }

        /// <summary>
        /// Initialize a new instance of the PluginDevice class representing a device which communicates via USB
        /// </summary>
        /// <param name="id">UsbHidDeviceIdentifierEx for the device to be supported</param>
        public PluginDevice(UsbHidDeviceIdentifierEx.UsbHidDeviceIdentifierEx id)
        {
            Id = id;

            logger = IocContainer.Container.Resolve<ILogger>();

            logger.Write("EVOLVE 30 II: Creating USB device instance");
            // The work queue is started before any device access, and Dispose stops it.
            workQueue = IocContainer.Container.Resolve<IWorkQueue>();
            workQueue.Start();
            IsUsbConnected = true;
            SoftphoneInFocus = Guid.Empty;
            CanStartFirmwareUpdate = true;

            // Product 0x316 is the firmware-update form: it gets no protocol connection, and its
            // serial number comes from the USB descriptor instead of a read from the headset.
            if (id.ProductId == 0x316) // EVOLVE_30_DUO_FIRMWARE_UPDATE
            {
                Logger.Write("EVOLVE 30 II: Creating device instance in update mode");
                IsInFirmwareUpdateMode = true;

                // Read out the serial number and firmware version
                string unprotectedSerialNumber = GetRealSerialNumber(id.SerialNumber, SERIAL_NUMBER_LENGTH);
                if (string.IsNullOrEmpty(unprotectedSerialNumber) == false)
                {
                    SupportsSerialNumber = true;
                    SerialNumber = unprotectedSerialNumber;
                }

                // Created directly, not through the container, and without any device connection.
                settings = new SettingsOffline();
            }
            else
            {
                SupportsSoftphoneIntegration = true;

                // The identifier and each of its top-level collections are copied into a
                // UsbHidDeviceInfo, which is the constructor argument used to resolve the HID
                // device.
                var usbDeviceInfo = new UsbHidDeviceInfo(id.VendorId, id.ProductId, id.ProductName, id.FirmwareVersion, id.SerialNumber, id.DeviceInstanceId);

                foreach (TopLevelCollection topLevelCollection in id.TopLevelCollections)
                {
                    var usbHidDeviceInterfaceInfo = new UsbHidDeviceInterfaceInfo
                    {
                        VendorId = topLevelCollection.VendorId,
                        ProductId = topLevelCollection.ProductId,
                        DevicePath = topLevelCollection.DevicePath,
                        FirmwareVersion = topLevelCollection.FirmwareVersion,
                        MainUsagePage = topLevelCollection.MainUsagePage,
                        MainUsagePageName = topLevelCollection.MainUsagePageName,
                        SerialNumber = topLevelCollection.SerialNumber,
                        ParentDeviceInstanceId = topLevelCollection.ParentDeviceInstanceId,
                        ParentParentDeviceInstanceId = topLevelCollection.ParentParentDeviceInstanceId
                    };

                    usbDeviceInfo.AddTopLevelCollection(usbHidDeviceInterfaceInfo);
                }

                try
                {
                    usbHidDevice = IocContainer.Container.Resolve<IUsbHidDevice>(new TypedParameter(typeof (UsbHidDeviceInfo), usbDeviceInfo));
                }
                finally
                {
                    // The info object is disposed whether resolution succeeds or throws.
                    usbDeviceInfo.Dispose();
                }

                // The protocol is built over the HID device just resolved; both are externally
                // owned and closed in Dispose.
                gnProtocol = IocContainer.Container.Resolve<IGnProtocol>(new TypedParameter(typeof(IUsbHidDevice), usbHidDevice));

                gnpAddress = 0x01;
                // The attach event is sent before any identity read.
                GnpDeviceAttachEvent.SendEvent(gnProtocol, gnpAddress);

                // Example: a raw ID of 15 characters keeps its last 12; an empty result leaves
                // SupportsSerialNumber false and SerialNumber null.
                string unprotectedSerialNumber = GetRealSerialNumber(GnpIdentId.Read(gnProtocol, gnpAddress), SERIAL_NUMBER_LENGTH);
                if (string.IsNullOrEmpty(unprotectedSerialNumber) == false)
                {
                    SupportsSerialNumber = true;
                    SerialNumber = unprotectedSerialNumber;
                }

                FirmwareVersion = GnpIdentVersion.Read(gnProtocol, gnpAddress);
                AudioName = GnpIdentAudioName.Read(gnProtocol, gnpAddress);
                // False when the headset returns a null or empty audio name.
                HasAudioName = !string.IsNullOrEmpty(AudioName);

                skuId = GnpConfigSkuId.Read(gnProtocol, gnpAddress);
                if (string.IsNullOrEmpty(skuId))
                {
                    skuId = "N/A";
                    logger.Write("EVOLVE 30 II: Error reading SKU ID");
                }

                // Settings are resolved with this device's identifier. They then receive the HID
                // device, protocol and address if they implement IUsbHidInjection, and finally the
                // product data just read.
                settings = IocContainer.Container.Resolve<ISettings>(new TypedParameter(typeof(DeviceIdentifier), Id));

                SetUsbHidInjectionProperties(settings, usbHidDevice, gnProtocol, gnpAddress);
                settings.SetStaticProductInformation(AudioName, skuId, FirmwareVersion);
            }			
        }

        /// <summary>
        /// Invoked when a softphone is opened and ready for handling settings
        /// </summary>
        public void ApplySettings()
        {
            // After applying, the softphone in focus is copied back from the settings, which
            // raises its own notification if it changed, and then Settings is reported as changed.
            settings.ApplySettings();

            SoftphoneInFocus = settings.SoftphoneInFocus;
            NotifyPropertyChanged("Settings");
        }

        public void Dispose()
        {
            logger.Write("EVOLVE 30 II : Dispose()");
            // Holding the lock means Dispose cannot run in the middle of a locked device call;
            // afterwards the nulled fields make those calls return early.
            lock (devicePluginLock)
            {
				if (workQueue != null)
                {
                    workQueue.Stop();
                }

                if (gnProtocol != null)
                {
                    // The protocol is closed before the HID device it runs over.
                    gnProtocol.Dispose();
                    gnProtocol = null;
                }

                if (usbHidDevice != null)
                {
                    usbHidDevice.Dispose();
                    usbHidDevice = null;
                }
            }
        }

        /// <summary>
        /// Invoked when the application is closing down
        /// </summary>
        /// <returns>True if any settings have changed but not been applied, otherwise false.</returns>
        public bool HasUnsavedChanges()
        {
            return settings.HasUnsavedChanges();
        }

        public void Invoke(Guid id)
        {
            settings.Invoke(id);
            NotifyPropertyChanged("Settings");
        }

        public void ResetDevicePassword()
        {
            lock (devicePluginLock)
            {
                try
                {
                    // Returns quietly when no device is open, which covers the offline and update
                    // modes as well as a disposed device.
                    if (usbHidDevice == null)
                    {
                        logger.Write("EVOLVE 30 II: ResetDevicePassword - Device disposed");
                        return;
                    }
                    GnpConfigLoginPassword.Clear(gnProtocol, gnpAddress);
                }
                catch (Exception exception)
                {
                    // Failures are only logged, so the caller never sees an exception from this
                    // call.
                    logger.Write("EVOLVE 30 II: ResetDevicePassword exception:" + exception.Message);
                }
            }
        }

        /// <summary>
        /// Called to reset all settings to default values
        /// </summary>
        public void ResetSettingsToDefaultValues()
        {
            settings.ResetSettingsToDefaultValues();
        }

        /// <summary>
        /// Called when the users changes a setting value
        /// </summary>
        /// <param name="id">UUID identifying the changed setting</param>
        /// <param name="newValue">The new value</param>
        public void SetSetting(Guid id, IBaseSettingValue newValue)
        {
            // newValue must not be null, because ToString is called on it for the log line before
            // the setting is passed on.
            logger.Write(string.Format("EVOLVE 30 II: Setting: {0} changed to {1}", id, newValue.ToString()));

            settings.SetSetting(id, newValue);
            NotifyPropertyChanged("Settings");
        }

        /// <summary>
        /// Called by the parent application to refresh all settings into the UI
        /// </summary>
        public void UpdateSettingsFromDevice()
        {
            settings.UpdateSettingsFromDevice();

            // SoftphoneInFocus is refreshed from the settings in the same way as in ApplySettings.
            SoftphoneInFocus = settings.SoftphoneInFocus;
            NotifyPropertyChanged("Settings");
        }

        #endregion

        #region INotifyPropertyChanged Members
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Handlers run synchronously on whichever thread calls this.
        /// </summary>
        internal void NotifyPropertyChanged(String propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Keeps the last realSerialNumberLength characters. Returns empty for null, empty or
        /// shorter input, and for a result made of one repeated character. Example with 12:
        /// XY0123456789AB gives 0123456789AB, while twelve zeros give empty.
        /// </summary>
        private static string GetRealSerialNumber(string serialNumber, int realSerialNumberLength)
        {
            var result = string.Empty;
            if (string.IsNullOrEmpty(serialNumber) == false)
            {
                if (serialNumber.Length >= realSerialNumberLength)
                {
                    int offset = serialNumber.Length - realSerialNumberLength;
                    var serialNumberAsString = serialNumber.Substring(offset, realSerialNumberLength);

                    int count = serialNumberAsString.Distinct().Count();
                    if (count != 1)
                    {
                        result = serialNumberAsString;
                    }
                }
            }
            return result;
        }

        

        /// <summary>
        /// Sends one request to the headset and turns the reply into display lines. Returns null
        /// when no device is open; otherwise the list always ends with an empty line.
        /// </summary>
        private List<String> GetPanicLogData()
        {
            lock (devicePluginLock)
            {
                if (usbHidDevice == null)
                {
                    logger.Write("EVOVLE 30 II: GetPanicLogData - Device disposed");
                    return null;
                }

                var panicLogData = new List<string>();
                try
                {
                    const byte GNP_PORT = 16;

                     GnpPacket requestPacket = new GnpPacket
                    {
                        DestinationAddress = gnpAddress,
                        Type = GnpPacket.PacketType.Request,
                        Command = 19,
                        Data = new[] { GNP_PORT }, // Send get panic logs event.
                    };

                    var responsePacket = gnProtocol.SendGnProtocolPacketAndWaitForResponse(requestPacket);

                    // The first reply byte is skipped.
                    var panicLogDataBytes = responsePacket.Data.Skip(1).ToArray();

                    // Bytes 0 to 3 of that buffer hold the total count, in the machine's byte
                    // order.
                    int panicLogDataCount = BitConverter.ToInt32(panicLogDataBytes, 0);

                    if (panicLogDataCount == 0)
                    {
                        panicLogData.Add("No headset error codes");
                    }
                    else
                    {
                        panicLogData.Add("");
                        panicLogData.Add("Headset error codes:");
                        panicLogData.Add("--------------------");
                        // Exactly five codes are printed, from bytes 4 to 23, whatever the count.
                        // A shorter buffer throws, and the catch keeps the lines already added.
                        // Example: count 7 with a third code of 0x1A2B gives a blank line, two
                        // header lines, 3:0x00001A2B among five code lines, then Total error
                        // codes: 7.
                        for (int i = 1; i <= 5; i++)
                        {
                            int data = BitConverter.ToInt32(panicLogDataBytes, i * 4);
                            panicLogData.Add(string.Format("{0}:0x{1:X08}", i, data));
                        }

                        panicLogData.Add(string.Format("Total error codes: {0}", panicLogDataCount));
                    }
                }
                catch (Exception exception)
                {
                    // Any failure is logged, and the partial list is still returned with its
                    // closing empty line.
                    Logger.Write("EVOLVE 30 II: GetPanicLogData exception: " + exception);
                }

                panicLogData.Add("");
                return panicLogData;
            }
        }

        /// <summary>
        /// Raises the event only when something has subscribed, and always returns true whether or
        /// not anyone handled it.
        /// </summary>
        internal bool ReportExceptionFromWorkerThread(Exception exception, bool critical)
        {
            if (ExceptionFromWorkerThread != null)
            {
                ExceptionFromWorkerThread(this, exception, critical);
            }

            return true;
        }

        /// <summary>
        /// Takes the product ID from whichever identifier type Id holds. An offline identifier with
        /// neither ProductId nor SubType falls through to the USB type tests, and unless it also
        /// matches one of them, ends in the exception.
        /// </summary>
        private int GetProductId()
        {
            // In case of ID setup as an OfflineDeviceIdentifier
            var offlineDeviceId = Id as OfflineDeviceIdentifier;
            if (offlineDeviceId != null)
            {
                // First see if ProductId is set
                if (offlineDeviceId.ProductId.HasValue)
                {
                    return offlineDeviceId.ProductId.Value;
                }
                else if (offlineDeviceId.ProductId.HasValue == false)
                {
                    // Should never happen as FactoryFactory shouldn't allow creation of object without proper information
                    // However if it occurs, then use the SubType
                    if (offlineDeviceId.SubType.HasValue)
                    {
                        return offlineDeviceId.SubType.Value;
                    }
                }
            }
            var usbHidDeviceId = Id as UsbHidDeviceIdentifierEx.UsbHidDeviceIdentifierEx;
            if (usbHidDeviceId != null)
            {
                return usbHidDeviceId.ProductId;
            }

            var usbDeviceId = Id as UsbDeviceIdentifier;
            if (usbDeviceId != null)
            {
                return usbDeviceId.ProductId;
            }
            throw new Exception("Incorrect Id type");
        }

        /// <summary>
        /// Does nothing for targets that do not implement IUsbHidInjection, so such settings
        /// objects are left unchanged.
        /// </summary>
        private static void SetUsbHidInjectionProperties(object target, IUsbHidDevice hidDevice, IGnProtocol gnProtocol, byte destinationAddress)
        {
            var injectionTarget = target as IUsbHidInjection;
            if (injectionTarget == null)
            {
                return;
            }

            injectionTarget.GnpDestinationAddress = destinationAddress;
            injectionTarget.GnProtocol = gnProtocol;
            injectionTarget.UsbHidDevice = hidDevice;
        }

        #endregion
    }
}
