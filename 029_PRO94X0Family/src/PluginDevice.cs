/*
 * Wraps one headset of this family behind the host's plug-in feature interfaces, reporting
 * identity, battery, docking and desk-phone link state and gathering error logs. A constructor
 * picks one of three set-ups: an offline record built from stored identity data, a bootloader
 * device in firmware-update mode with no live device, or a live HID device created by a factory
 * from an embedded parameter XML. On a live device, parameter changes arrive at
 * OnParameterValueChanged, which refreshes link, battery and docking state on a worker task and
 * raises PropertyChanged. Settings work is handed to a SettingsBase chosen by model and firmware
 * version, and deviceAccessLock serializes device access that can race with Dispose.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Linq;
using System.Reflection;
using System.Linq;
using System.Collections.Generic;
using System.ComponentModel;
using Microsoft.Practices.EnterpriseLibrary.Logging;
using DevicePluginInterface;
using DevicePluginInterface.Settings;
using BatteryStatusFeatureInterface;
using CommunicationLinkFeatureInterface;
using FirmwareUpdateFeatureInterface;
using DeviceApi;
using MelbeTra;
using CallManagerFeatureInterface;
using DockableHeadsetFeatureInterface;
using System.Threading;
using System.Threading.Tasks;
using DiagnosticsDataFeatureInterface;

namespace PRO94X0Family
{
    /// <summary>
    /// The readonly fields settings, isDolphinBasic and isDolphinAdvanced are fixed in a
    /// constructor for the object's lifetime, while link, busy and docking state change as device
    /// events arrive.
    /// </summary>
    internal class PluginDevice : 
        IDevicePlugin, 
        IBatteryStatusFeature,
        ICommunicationLinkFeature,
        IFirmwareUpdateFeature,
        ICallManagerFeature,
        IDockableHeadsetFeature,
        IDiagnosticsDataFeature,
        IDisposable,
        INotifyPropertyChanged
    {
        /// <summary>
        /// Created only on the live-device path, so it stays null for offline and bootloader
        /// instances; Dispose releases it and sets it back to null.
        /// </summary>
        private FenlarioHidDeviceFactory fenlarioHidDeviceFactory;

        private readonly SettingsBase settings;
        /// <summary>
        /// True for the bootloader id, the two listed part numbers and DolphinBasic; it selects the
        /// images, the product name and the settings class.
        /// </summary>
        private readonly bool isDolphinBasic;
        /// <summary>
        /// Set only in the live constructor from the DO_PID reading, and used only to pick the
        /// product name.
        /// </summary>
        private readonly bool isDolphinAdvanced;
        /// <summary>
        /// Last value reported by a LINE_BUSY event, false until the first such event; it feeds
        /// UpdateCanSetCommunicationLink.
        /// </summary>
        private bool isLineBusy;

        // Use deviceAccessLock to ensure thread safe access to device
        internal IDevice device;
        /// <summary>
        /// device is null for offline and bootloader instances and after Dispose; Dispose and
        /// UpdateBatteryStatus take this lock before touching it.
        /// </summary>
        internal object deviceAccessLock = new object();

        private const string PRO9450_THUMBNAIL = "pack://application:,,,/PRO94X0Family_Part;component/Resources/PRO9450_80x80.png";
        private const string PRO9450_IMAGE = "pack://application:,,,/PRO94X0Family_Part;component/Resources/PRO9450_380x380.png";
        private const string PRO9450_PRODUCT_NAME = "Contoso PRO 9450";

        private const string PRO9460_THUMBNAIL = "pack://application:,,,/PRO94X0Family_Part;component/Resources/PRO9460_80x80.png";
        private const string PRO9460_IMAGE = "pack://application:,,,/PRO94X0Family_Part;component/Resources/PRO9460_380x380.png";
        private const string PRO9460_PRODUCT_NAME = "Contoso PRO 9460";

        private const string PRO9470_THUMBNAIL = "pack://application:,,,/PRO94X0Family_Part;component/Resources/PRO9470_80x80.png";
        private const string PRO9470_IMAGE = "pack://application:,,,/PRO94X0Family_Part;component/Resources/PRO9470_380x380.png";
        private const string PRO9470_PRODUCT_NAME = "Contoso PRO 9470";

        private const string PRO94XX_PRODUCT_NAME = "Contoso PRO 94XX";

        // thread safe event
        private ChangedHandler<System.Exception, bool> exceptionFromWorkerThreadEvent;

        /// <summary>
        /// Serial numbers are cut to this many leading characters by GetRealSerialNumber.
        /// </summary>
        private const int SERIAL_NUMBER_LENGTH = 10;

        private bool showCommunicationLinkControl;
        private bool canSetCommunicationLink;
        /// <summary>
        /// Changed only when a LINE_STATUS event arrives; the CommunicationLink setter writes to
        /// the device and leaves this field as it is.
        /// </summary>
        private bool communicationLink;
        private bool isHeadsetDocked;

        // Thread safe event
        private PropertyChangedEventHandler propertyChangedEvent;

        /// <summary>
        /// Subscriptions are added and removed without a lock, using a compare-and-swap loop on the
        /// backing delegate field.
        /// </summary>
        public event ChangedHandler<System.Exception, bool> ExceptionFromWorkerThread
        {
            add
            {
                ChangedHandler<System.Exception, bool> initialValue, newValue;
                // If another thread replaced the field between the read and CompareExchange, the
                // loop retries with the fresh value, so a concurrent subscription is never lost.
                do
                {
                    initialValue = this.exceptionFromWorkerThreadEvent;
                    newValue = (ChangedHandler<System.Exception, bool>)Delegate.Combine(initialValue, value);
                }
                while (initialValue != System.Threading.Interlocked.CompareExchange(ref this.exceptionFromWorkerThreadEvent, newValue, initialValue));
            }
            remove
            {
                ChangedHandler<System.Exception, bool> initialValue, newValue;
                // Same retry loop as add, using Delegate.Remove; removing a handler that was never
                // added leaves the list unchanged.
                do
                {
                    initialValue = this.exceptionFromWorkerThreadEvent;
                    newValue = (ChangedHandler<System.Exception, bool>)Delegate.Remove(initialValue, value);
                }
                while (initialValue != System.Threading.Interlocked.CompareExchange(ref this.exceptionFromWorkerThreadEvent, newValue, initialValue));
            }
        }

        public DeviceIdentifier Id { get; private set; }
        public string ProductName { get; private set; }

        public bool HasAudioName { get; private set; }
        public string AudioName { get; private set; }

        /// <summary>
        /// The choice depends on isDolphinBasic alone: basic models get one packed resource and
        /// every other model gets the other.
        /// </summary>
        public Uri ThumbnailImageUri
        {
            get
            {
                return isDolphinBasic ? new Uri(PRO9450_THUMBNAIL) : new Uri(PRO9470_THUMBNAIL);
            }
        }

        public Uri FullSizeImageUri
        {
            get
            {
                return isDolphinBasic ? new Uri(PRO9450_IMAGE) : new Uri(PRO9470_IMAGE);
            }
        }

        public bool SupportsFirmwareVersion { get; private set; }
        public Version FirmwareVersion { get; private set; }

        public bool SupportsSerialNumber { get; private set;  }
        public string SerialNumber { get; private set; }

        /// <summary>
        /// False whenever no live device exists, which covers offline and bootloader instances and
        /// any instance after Dispose.
        /// </summary>
        public bool SupportsSoftphoneIntegration
        {
            get
            {
                // Dolphin Basic and Advanced are not supported.
                return device != null && device.ProductId != (int)DeviceProductIds.DolphinBasic 
                    && device.ProductId != (int)DeviceProductIds.DolphinAdvanced;
            }
        }

        /// <summary>
        /// Constant for this family: always reported as connected over USB and never over
        /// Bluetooth.
        /// </summary>
        public bool SupportsUsbConnection { get { return true; } }
        public bool IsUsbConnected { get { return true; } }

        public bool SupportsBluetoothConnection { get { return false; } }
        public bool IsBluetoothConnected { get { return false; } }

        public BatteryStatus BatteryStatus { get; private set; }

        public bool ShowCommunicationLinkControl
        {
            get
            {
                return showCommunicationLinkControl;
            }
            // Raises PropertyChanged on every assignment, even when the value is unchanged.
            internal set
            {
                showCommunicationLinkControl = value;
                NotifyPropertyChanged("ShowCommunicationLinkControl");
            }
        }

        public bool CanSetCommunicationLink
        {
            get
            {
                return canSetCommunicationLink;
            }
            private set
            {
                canSetCommunicationLink = value;
                NotifyPropertyChanged("CanSetCommunicationLink");
            }
        }

        public bool CommunicationLink
        {
            get
            {
                return communicationLink;
            }
            // Writes the pseudo off-hook LED parameter only when the device supports it. The
            // displayed value changes only when the device later reports LINE_STATUS. Any failure,
            // including a null device after Dispose or offline use, is caught and logged rather
            // than thrown.
            set
            {
                try
                {
                    if (device.IsParameterSupported((int)DoConstants.DO_CL_LED_PSEUDO_OFFHOOK))
                    {
                        device.SetParameter((int)DoConstants.DO_CL_LED_PSEUDO_OFFHOOK, value);
                    }
                }
                catch (Exception e)
                {
                    Logger.Write("PRO94X0: Set LED_PSEUDO_OFF_HOOK exception: " + e.Message);
                }
            }
        }

        public bool IsHeadsetDocked
        {
            get
            {
                return isHeadsetDocked;
            }

            private set 
            {
                isHeadsetDocked = value;
                NotifyPropertyChanged("IsHeadsetDocked");
            }
        }

        public bool IsBusy { get; private set; }

        public IDevicePluginSettings Settings 
        { 
           get
            {
                return settings;    
            }
        }

        /// <summary>
        /// Settings are refreshed first and the change notification follows, so listeners read the
        /// updated values.
        /// </summary>
        public void UpdateSettingsFromDevice() 
        {
            settings.UpdateSettingsFromDevice();
            NotifyPropertyChanged("Settings");
        }

        /// <summary>
        /// A null newValue throws at ToString inside the log call, before the setting is touched.
        /// </summary>
        public void SetSetting(Guid id, IBaseSettingValue newValue)
        {
            Logger.Write(string.Format("Setting: {0} changed to {1}", id, newValue.ToString()));

            settings.SetSetting(id, newValue);
            NotifyPropertyChanged("Settings");
        }

        public void ApplySettings() 
        {
            settings.ApplySettings();
        }

        public bool HasUnsavedChanges()
        {
            return settings.HasUnsavedChanges();
        }

        /// <summary>
        /// Runs a settings action by id and then notifies, since the action may change setting
        /// values.
        /// </summary>
        public void Invoke(Guid id)
        {
            settings.Invoke(id);
            NotifyPropertyChanged("Settings");
        }

        /// <summary>
        /// Write-only pass-through; the settings object owns the list.
        /// </summary>
        public List<int> ProtectedParameterIds
        {
            set
            {
                settings.ProtectedParameterIds = value;
            }
        }

        public bool SupportsResetSettingsToDefaultValues
        {
            get { return settings.SupportsResetSettingsToDefaultValues; }
        }

        public void ResetSettingsToDefaultValues()
        {
            settings.ResetSettingsToDefaultValues();
        }

        /// <summary>
        /// Does nothing when no live device exists; otherwise it writes a 16-byte array to the
        /// device password parameter.
        /// </summary>
        public void ResetDevicePassword()
        {
            if (device != null)
            {
                device.SetParameter((int)DoConstants.DOLPHIN_DEVICE_PASSWORD, new byte[16]);
            }
        }

        public List<SoftphoneInfo> AvailableSoftphones
        {
            set
            {
                settings.AvailableSoftphones = value;
            }
        }

        public Guid SoftphoneInFocus { get; internal set; }

        /// <summary>
        /// Gathers version and error-log lines through GetPanicLogData.
        /// </summary>
        public List<string> DiagnosticsData
        {
            get
            {
                if (!IsUsbConnected)
                {
                    return null; // nothing to collect
                }

                return GetPanicLogData();
            }
        }

        public bool SupportsFirmwareUpdateCheckUrl { get; private set; }
        public Uri FirmwareUpdateCheckUrl { get; private set; }
        public bool CanStartFirmwareUpdate { get; private set; }
        public bool IsInFirmwareUpdateMode { get; private set; }
        
        /// <summary>
        /// Same lock-free compare-and-swap subscription scheme as ExceptionFromWorkerThread.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged
        {
            add
            {
                PropertyChangedEventHandler initialValue, newValue;
                do
                {
                    initialValue = this.propertyChangedEvent;
                    newValue = (PropertyChangedEventHandler)Delegate.Combine(initialValue, value);
                }
                while (initialValue != System.Threading.Interlocked.CompareExchange(ref this.propertyChangedEvent, newValue, initialValue));
            }
            remove
            {
                PropertyChangedEventHandler initialValue, newValue;
                do
                {
                    initialValue = this.propertyChangedEvent;
                    newValue = (PropertyChangedEventHandler)Delegate.Remove(initialValue, value);
                }
                while (initialValue != System.Threading.Interlocked.CompareExchange(ref this.propertyChangedEvent, newValue, initialValue));
            }
        }

        /// <summary>
        /// Called from worker tasks started in OnParameterValueChanged as well as from the caller's
        /// thread, so handlers can run off the UI thread.
        /// </summary>
        internal void NotifyPropertyChanged(string propertyName)
        {
            if (propertyChangedEvent != null)
            {
                propertyChangedEvent(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// The device is released under deviceAccessLock, so an UpdateBatteryStatus call running on
        /// a worker task either finishes first or sees a null device and returns.
        /// </summary>
        public void Dispose()
        {
            Logger.Write("PRO 94X0: device dispose");

            lock (deviceAccessLock)
            {
                try
                {
                    if (device != null)
                    {
                        // Unsubscribing before disposing stops new change events from being queued
                        // against a device that is being torn down.
                        device.ParameterValueChanged -= OnParameterValueChanged;
                        device.Dispose();
                    }
                }
                catch (System.Exception)
                {
                }
                finally
                {
                    // Cleared in finally, so device is null afterwards even when its Dispose
                    // throws.
                    device = null;
                }
            }

            try
            {
                // Factory errors are swallowed as well, so Dispose does not throw from this part,
                // and a second call finds both references null.
                if (fenlarioHidDeviceFactory != null)
                {
                    fenlarioHidDeviceFactory.Dispose();
                }
            }
            catch (System.Exception)
            {
            }
            finally
            {
                fenlarioHidDeviceFactory = null;
            }
        }

        /// <summary>
        /// Returns the first realSerialNumberLength characters, or an empty string when the input
        /// is null, too short, or made of one repeated character. With a length of 10,
        /// "1234567890AB" gives "1234567890", while "AAAAAAAAAAxy" gives "" because its first ten
        /// characters are all the same.
        /// </summary>
        private static string GetRealSerialNumber(string serialNumber, int realSerialNumberLength)
        {
            string ret = string.Empty;
            if (!string.IsNullOrEmpty(serialNumber) && serialNumber.Length >= realSerialNumberLength)
            {
                string realString = serialNumber.Substring(0, realSerialNumberLength);
                if (realString.Distinct().Count() != 1)
                {
                    ret = realString;
                }
            }

            return ret;
        }

        /// <summary>
        /// Passes the exception and its critical flag to subscribers. With no subscribers the
        /// report is dropped, and the method returns true in every case.
        /// </summary>
        internal bool ReportExceptionFromWorkerThread(Exception exception, bool critical)
        {
            if (exceptionFromWorkerThreadEvent != null)
            {
                exceptionFromWorkerThreadEvent(this, exception, critical);
            }
            return true;
        }

        /// <summary>
        /// Builds a record for a headset that is not attached, using only stored identity: no
        /// device, factory or BatteryStatus is created, and settings are the offline kind.
        /// </summary>
        public PluginDevice(OfflineDeviceIdentifier id)
        {
            Id = id;

            Logger.Write("PRO 94X0: Creating offline device factory");
            ProductName = id.ProductName;
            SupportsSerialNumber = true;
            SerialNumber = id.SerialNumber;
            FirmwareVersion = id.FirmwareVersion;

            // Uses the same product-id list as the live constructor, so offline and live instances
            // of one headset show the same images.
            isDolphinBasic =
                id.ProductId == (int)DeviceProductIds.DolphinBootloader ||
                id.ProductId == (int)DeviceProductIds.DolphinAdvPartNum_3907 ||
                id.ProductId == (int)DeviceProductIds.DolphinAdvPartNum_3909A ||
                id.ProductId == (int)DeviceProductIds.DolphinBasic;

            SoftphoneInFocus = Guid.Empty;

            // A missing product id is passed on as 0.
            InitializeCheckForUpdateUrl(id.ProductId.GetValueOrDefault(0));

            settings = new SettingsOffline();
        }

        /// <summary>
        /// Loads the parameter definitions embedded in this assembly. The stream and reader are
        /// disposed once XDocument.Load has read the whole document into memory. A missing resource
        /// throws FileNotFoundException.
        /// </summary>
        private static XDocument DeviceParametersDoc()
        {
            const string deviceParameters = "PRO94X0Family.Resources.DeviceParameters.xml";

            XDocument doc;
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(deviceParameters))
            {
                if (stream == null)
                {
                    throw new FileNotFoundException("Cannot find DeviceParameters.xml in assembly");
                }
                    
                using (XmlReader reader = XmlReader.Create(stream))
                {
                        doc = XDocument.Load(reader);
                }
            }
            return doc;
        }

        /// <summary>
        /// Builds either an update-mode instance for a bootloader, or a live instance that opens
        /// the HID device, reads its identity and initial state, picks a settings class and
        /// subscribes to change events. injectedDeviceForUnitTests, when given, replaces the device
        /// the factory would create.
        /// </summary>
        public PluginDevice(UsbHidDeviceIdentifier id, IDevice injectedDeviceForUnitTests = null)
        {
            Id = id;
            SoftphoneInFocus = Guid.Empty;

            InitializeCheckForUpdateUrl(id.ProductId);

            CanStartFirmwareUpdate = true;

            string serialNumberString;

            // Either bootloader id means the headset is in firmware-update mode and cannot be
            // queried as a normal device.
            if (id.ProductId == (int)DeviceProductIds.DolphinBootloader ||
                    id.ProductId == (int)DeviceProductIds.DolphinAdvBootLoader)
            {
                Logger.Write("PRO 94X0: Creating device instance in update mode");

                IsInFirmwareUpdateMode = true;

                // In update mode the serial number comes from the identifier, because no device
                // object is opened.
                serialNumberString = GetRealSerialNumber(id.SerialNumber, SERIAL_NUMBER_LENGTH);
                if (!string.IsNullOrEmpty(serialNumberString))
                {
                    SupportsSerialNumber = true;
                    SerialNumber = serialNumberString;
                }

                // Only DolphinBootloader counts as basic here; DolphinAdvBootLoader gets the
                // generic family name because the exact model cannot be told apart.
                isDolphinBasic = (id.ProductId == (int)DeviceProductIds.DolphinBootloader);
                ProductName = isDolphinBasic ? PRO9450_PRODUCT_NAME : PRO94XX_PRODUCT_NAME;

                settings = new SettingsOffline();

                // Returning early leaves device, fenlarioHidDeviceFactory and BatteryStatus null;
                // SupportsSoftphoneIntegration and UpdateBatteryStatus handle the null device.
                return;
            }

            // Create device

            XDocument doc = DeviceParametersDoc();

            // Device settings are kept in a file under the roaming application-data folder, and
            // this path is passed to the factory.
            var folder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            folder = Path.Combine(folder, "Contoso\\Direct\\PRO94X0Family_DeviceSettings.xml");

            Logger.Write("PRO 94X0: Creating HID device factory");

            fenlarioHidDeviceFactory = new FenlarioHidDeviceFactory();

            fenlarioHidDeviceFactory.Initialize(doc, folder, false);

            // An injected device bypasses CreateInstance, but the factory is still created and
            // initialized, and Dispose still releases it.
            if (injectedDeviceForUnitTests == null)
            {
                Logger.Write(string.Format("PRO 94X0: Creating device instance for {0}", id.DevicePath));
                device = fenlarioHidDeviceFactory.CreateInstance(id.DevicePath);
            }
            else
            {
                device = injectedDeviceForUnitTests;
            }

            // Construction fails outright rather than leaving an instance without a device.
            if (device == null)
            {
                throw new Exception("CreateInstance could not create an instance");
            }

            SupportsFirmwareVersion = true;
            FirmwareVersion = device.FirmwareVersion;

            // Battery status.
            BatteryStatus = new BatteryStatusFeatureInterface.BatteryStatus();

            // Serial numbers that are too short or made of one repeated character leave
            // SupportsSerialNumber false and SerialNumber null.
            serialNumberString = GetRealSerialNumber(device.SerialNumber, SERIAL_NUMBER_LENGTH);
            if (!string.IsNullOrEmpty(serialNumberString))
            {
                SupportsSerialNumber = true;
                SerialNumber = serialNumberString;
            }

            // Get audio name
            try
            {
                // Only UnsupportedParameterException is swallowed; any other failure here escapes
                // the constructor.
                if (device.IsParameterSupported((int)DoConstants.EAR_1_AUDIO_NAME))
                {
                    AudioName = device.GetStringParameter((int)DoConstants.EAR_1_AUDIO_NAME);
                    HasAudioName = true;
                }
            }
            catch (UnsupportedParameterException)
            {
            }

            isDolphinBasic = (id.ProductId == (int)DeviceProductIds.DolphinBootloader ||
                              id.ProductId == (int)DeviceProductIds.DolphinAdvPartNum_3907 ||
                              id.ProductId == (int)DeviceProductIds.DolphinAdvPartNum_3909A ||
                              id.ProductId == (int)DeviceProductIds.DolphinBasic);


            try
            {
                // Only a two-byte value with exactly these bytes marks the advanced model. Any
                // other length, any other value or an exception leaves isDolphinAdvanced false.
                var productIdBytes = device.GetByteArrayParameter((int)DoConstants.DO_PID);
                if (productIdBytes.Length == 2 && productIdBytes[0] == 0 && productIdBytes[1] == 12)
                {
                    isDolphinAdvanced = true;
                }
            }
            catch (Exception)
            {
            }

            // isDolphinBasic takes precedence; a device that is neither basic nor advanced is
            // named as the middle model.
            if (isDolphinBasic)
            {
                ProductName = PRO9450_PRODUCT_NAME;
            }
            else if (isDolphinAdvanced)
            {
                ProductName = PRO9470_PRODUCT_NAME;
            }
            else
            {
                ProductName = PRO9460_PRODUCT_NAME;
            }
            
            // Firmware below 3.4.1, for example 3.4.0, gets SettingsUnsupportedFirmwareVersion,
            // while 3.4.1 or 3.5 gets a VP3 class chosen by isDolphinBasic. The VP3 classes
            // receive a PluginWrapper around this instance; the unsupported class receives the
            // instance itself.
            if (device.FirmwareVersion >= new Version("3.4.1"))
            {
                if (isDolphinBasic)
                {
                    settings = new SettingsBasicVP3(device, new PluginWrapper(this));
                }
                else
                {
                    settings = new SettingsPerformanceAdvancedVP3(device, new PluginWrapper(this));
                }
            }
            else
            {
                settings = new SettingsUnsupportedFirmwareVersion(device, this);
            }
            
            // Runs after device creation while isLineBusy is still false, so the starting value
            // depends only on pseudo off-hook support.
            UpdateCanSetCommunicationLink();

            // Both parameters must be supported; otherwise ShowCommunicationLinkControl stays
            // false and no notification is raised for it.
            if (device.IsParameterSupported((int)DoConstants.EAR_1_CHARGING_CRADLE_ENABLE) && device.IsParameterSupported((int)DoConstants.DO_CL_LED_PSEUDO_OFFHOOK))
            { 
                ShowCommunicationLinkControl = device.GetBooleanParameter((int)DoConstants.EAR_1_CHARGING_CRADLE_ENABLE);
            }

            try
            {
                // A failed read is logged and treated as not docked, so construction continues.
                IsHeadsetDocked = device.GetBooleanParameter((int)DoConstants.isHeadsetCharging);
            }
            catch (Exception e)
            {
                Logger.Write("PRO 94X0: IsHeadsetDocked exception: " + e.Message);
                IsHeadsetDocked = false;
            }


            // Fills the BatteryStatus object created above, so it must follow that assignment.
            // Subscribing to ParameterValueChanged comes after it, as the last step, so no change
            // event reaches OnParameterValueChanged before the state it reads exists.
            UpdateBatteryStatus();

            // Subscribe to events
            device.ParameterValueChanged += OnParameterValueChanged;
        }

        /// <summary>
        /// Returns at once and handles the change on a thread-pool task, so events can be processed
        /// out of order and concurrently with each other. Any failure is logged and reported as
        /// non-critical through ExceptionFromWorkerThread.
        /// </summary>
        private void OnParameterValueChanged(IFenlarioHidDevice sender, int parameterId, string parameterName, object value)
        {
            Task.Factory.StartNew(() =>
                {
                    try
                    {
                        Logger.Write(string.Format("PRO 94X0: OnParameterValueChanged - {0} = {1}", parameterName, (value != null ? value.ToString() : "<null>")));

                        switch (parameterId)
                        {
                            case (int)DoConstants.COMMUNICATION_LINK_STATE:
                                UpdateCanSetCommunicationLink();
                                break;
                            case (int)DoConstants.LINE_STATUS:
                                // The value is expected to be a boolean; anything else throws
                                // InvalidCastException, which the catch below logs and reports.
                                bool newValue = (bool) value;
                                // Link permission is re-evaluated only when the state changed, but
                                // CommunicationLink is notified on every LINE_STATUS event.
                                if (CommunicationLink != newValue)
                                {
                                    communicationLink = newValue;
                                    UpdateCanSetCommunicationLink();
                                }
                                NotifyPropertyChanged("CommunicationLink");
                                break;
                            case (int)DoConstants.LINE_BUSY:
                                // Busy state is stored before re-evaluating, because
                                // UpdateCanSetCommunicationLink reads isLineBusy.
                                isLineBusy = (bool)value;
                                UpdateCanSetCommunicationLink();
                                break;
                            case (int)DoConstants.BATTERY_STATUS:
                                UpdateBatteryStatus();
                                break;
                            // Cradle near and far events drive the docked flag directly, without
                            // reading the device again.
                            case (int)DoConstants.DO_EAR_1_CHARGING_CRADLE_EVENT_NEAR:
                                IsHeadsetDocked = true;
                                break;

                            case (int)DoConstants.DO_EAR_1_CHARGING_CRADLE_EVENT_FAR:
                                IsHeadsetDocked = false;
                                break;
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.Write("PRO 94X0: OnParameterValueChanged exception: " + e.Message);
                        ReportExceptionFromWorkerThread(e, false);
                    }
                });
        }

        /// <summary>
        /// A busy line blocks setting the link unless the link is already on, so an active link can
        /// still be switched off. Otherwise the result follows pseudo off-hook support. For
        /// example, busy with the link off gives false, busy with the link on and support gives
        /// true, and a null device gives false.
        /// </summary>
        private void UpdateCanSetCommunicationLink()
        {
            if (isLineBusy && !CommunicationLink)
            {
                CanSetCommunicationLink = false;
            }
            else if (device != null && device.IsParameterSupported((int)DoConstants.DO_CL_LED_PSEUDO_OFFHOOK))
            {
                CanSetCommunicationLink = true;
            }
            else
            {
                CanSetCommunicationLink = false;
            }
            Logger.Write(string.Format("PRO94X0: CanSetCommunicationLink {0}", CanSetCommunicationLink));
        }

        /// <summary>
        /// The three readings and the notification happen under deviceAccessLock, so Dispose cannot
        /// release the device halfway through. If a later read throws, earlier fields are already
        /// updated, no notification is raised, and the error is only logged.
        /// </summary>
        private void UpdateBatteryStatus()
        {
            try
            {
                lock (deviceAccessLock)
                {
                    if (device == null)
                    {
                        Logger.Write("PRO 94X0: UpdateBatteryStatus - Device disposed");
                        return; // Just ignore
                    }

                    BatteryStatus.PercentageLevel = device.GetIntegerParameter((int)DoConstants.BATTERY_LEVEL);
                    BatteryStatus.Charging = device.GetBooleanParameter((int)DoConstants.DO_EAR_1_CHARGING);
                    BatteryStatus.BatteryLow = device.GetBooleanParameter((int)DoConstants.DO_EAR_1_BATTERY_LOW);
                    Logger.Write(string.Format("PRO 94X0: UpdateBatteryStatus - Level: {0} Charging: {1} Low: {2}", BatteryStatus.PercentageLevel, BatteryStatus.Charging, BatteryStatus.BatteryLow));
                    NotifyPropertyChanged("BatteryStatus");
                }
            }
            catch (Exception e)
            {
                Logger.Write("PRO 94X0: UpdateBatteryStatus exception: " + e.Message);
            }
        }

        /// <summary>
        /// Maps each product id to one of two firmware-info addresses. Ids outside both groups
        /// leave SupportsFirmwareUpdateCheckUrl false and FirmwareUpdateCheckUrl null.
        /// </summary>
        private void InitializeCheckForUpdateUrl(int productId)
        {
            switch (productId)
            {
                case (int) DeviceProductIds.DolphinBootloader:
                case (int) DeviceProductIds.DolphinAdvPartNum_3907:
                case (int) DeviceProductIds.DolphinAdvPartNum_3909A:
                case (int) DeviceProductIds.DolphinBasic:
                    SupportsFirmwareUpdateCheckUrl = true;
                    FirmwareUpdateCheckUrl = new Uri("https://www.contoso.example/firmwareinfo_PRO9450.xml");
                    break;
                case (int) DeviceProductIds.DolphinAdvBootLoader:
                case (int) DeviceProductIds.DartbbAdvPartNum_3908:
                case (int) DeviceProductIds.DartbbAdvPartNum_3910:
                case (int) DeviceProductIds.DolphinAdvanced:
                    SupportsFirmwareUpdateCheckUrl = true;
                    FirmwareUpdateCheckUrl = new Uri("https://www.contoso.example/firmwareinfo_PRO9460_9470.xml");
                    break;
            }
        }

        /// <summary>
        /// Builds diagnostic text as a list of lines: headset version and serial number, optional
        /// processor, language and graphics versions, then base, headset and optional Bluetooth
        /// error logs. Each section has its own try so one failing read does not stop the others,
        /// but the unguarded IsParameterSupported calls need a live device.
        /// </summary>
        private List<string> GetPanicLogData()
        {
            List<string> logLines = new List<string>();

            try
            {
                // Firmware version in hex format
                logLines.Add(String.Format("Headset (GNP address 4) FW version: {0}", device.GetStringParameter((int)DoConstants.DO_DAP_VERSION_1_STRING)));

                // Headet serial number is given at GNP address 4
                logLines.Add(String.Format("Headset serial number: {0}", device.GetStringParameter((int)DoConstants.EAR_1_SERIAL_NUMBER_STRING, 4)));
            }
            catch (Exception ex)
            {
                Logger.Write("PRO94X0: GetPanicLogData exception: " + ex);


                logLines.Add("Headset (GNP address 4) not connected");
            }

            // Harmony version
            if (device.IsParameterSupported((int)DoConstants.DO_DAP_VERSION_3_STRING))
            {
                try
                {
                    logLines.Add(String.Format("Bluetooth processor (GNP address 2) FW version: {0}", device.GetStringParameter((int)DoConstants.DO_DAP_VERSION_3_STRING)));
                }
                catch (Exception ex)
                {
                    Logger.Write("PRO94X0: GetPanicLogData exception: " + ex);

                    logLines.Add("Bluetooth processor (GNP address 2) FW version not available");
                }
            }

            // Language pack and graphics versions
            if (device.IsParameterSupported((int)DoConstants.VERSION_LANGUAGE_STRING))
            {
                try
                {
                    logLines.Add(String.Format("Language pack version: {0}", device.GetStringParameter((int)DoConstants.VERSION_LANGUAGE_STRING)));
                    logLines.Add(String.Format("Graphics version: {0}", device.GetStringParameter((int)DoConstants.VERSION_GRAPHIC_STRING)));
                }
                catch (Exception ex)
                {
                    Logger.Write("PRO94X0: GetPanicLogData exception: " + ex);
                }
            }

            try
            {
                // A blank line separates each error-log section from the previous one.
                logLines.Add("");

                // The byte array holds a 32-bit entry count at offset 0 followed by five 32-bit
                // codes at offsets 4, 8, 12, 16 and 20, so it must be at least 24 bytes. A shorter
                // array throws inside BitConverter, which the catch logs after any lines already
                // added.
                var baseErrorCodesAsBytes = device.GetByteArrayParameter((int)DoConstants.DO_DECT_ERROR);

                var numberOfLoggedErrors = BitConverter.ToInt32(baseErrorCodesAsBytes, 0);

                if (numberOfLoggedErrors == 0)
                {
                    logLines.Add("No base error codes");
                }
                else
                {
                    logLines.Add("Base error codes:");
                    logLines.Add("-----------------");

                    // Exactly five slots are printed whatever the count; with a count of 7,
                    // entries 1 to 5 are listed and the total line shows 7.
                    for (int i = 1;i <= 5;++i)
                    {
                        var code = BitConverter.ToInt32(baseErrorCodesAsBytes, i*4);
                        // Codes print as eight uppercase hex digits, so 255 becomes 0x000000FF.
                        logLines.Add(string.Format("{0}: 0x{1:X08}", i, code));
                    }
                    logLines.Add("Total base error codes: " + numberOfLoggedErrors);
                }
            }
            catch (Exception ex)
            {
                Logger.Write("PRO94X0: GetPanicLogData exception: " + ex);
            }


            try
            {
                logLines.Add("");

                var headsetErrorCodesAsBytes = device.GetByteArrayParameter((int)DoConstants.EAR_1_FLASH_ERROR_LOG);

                var numberOfLoggedErrors = BitConverter.ToInt32(headsetErrorCodesAsBytes, 0);

                if (numberOfLoggedErrors == 0)
                {
                    logLines.Add("No headset error codes");
                }
                else
                {
                    logLines.Add("Headset error codes:");
                    logLines.Add("--------------------");

                    for (int i = 1;i <= 5;++i)
                    {
                        var code = BitConverter.ToInt32(headsetErrorCodesAsBytes, i*4);
                        logLines.Add(string.Format("{0}: 0x{1:X08}", i, code));
                    }
                    logLines.Add("Total headset error codes: " + numberOfLoggedErrors);
                }
            }
            catch (Exception)
            {
                logLines.Add("Unavailable (headset not docked)");
            }

            // The Bluetooth log is read only when supported and uses the same
            // count-plus-five-codes layout as the logs above.
            if (device.IsParameterSupported((int) DoConstants.DO_DECT_CSR_ERROR_LOG))
            {
                try
                {
                    logLines.Add("");

                    var bluetoothErrorCodesAsBytes =
                        device.GetByteArrayParameter((int) DoConstants.DO_DECT_CSR_ERROR_LOG);

                    var numberOfLoggedErrors = BitConverter.ToInt32(bluetoothErrorCodesAsBytes, 0);

                    if (numberOfLoggedErrors == 0)
                    {
                        logLines.Add("No Bluetooth error codes");
                    }
                    else
                    {
                        logLines.Add("Bluetooth error codes:");
                        logLines.Add("----------------------");

                        for (int i = 1; i <= 5; ++i)
                        {
                            var code = BitConverter.ToInt32(bluetoothErrorCodesAsBytes, i*4);
                            logLines.Add(string.Format("{0}: 0x{1:X08}", i, code));
                        }
                        logLines.Add("Total Bluetooth error codes: " + numberOfLoggedErrors);
                    }
                }
                catch (Exception)
                {
                    logLines.Add("Unavailable");
                }
            }
            // A trailing blank line ends the last section.
            logLines.Add("");

            return logLines;
        }
    }
}
