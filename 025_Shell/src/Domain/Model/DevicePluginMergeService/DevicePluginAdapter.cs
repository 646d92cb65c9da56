/*
 * Presents several plug-ins for one serial number as a single device. Each plug-in is stored under
 * a context type. Reads take the first context, in USB, wireless, offline order, that offers the
 * wanted member. Commands and setters use only USB or wireless. Events from every context except
 * the enabler are relayed with the adapter as sender. Changes from the live context are copied
 * into a cached device record that the configuration stores. One lock guards the context
 * dictionary and the cached record, and plug-in members are called outside it. AddContext and
 * RemoveContext drive both the connection events and the record's connection dates.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using BatteryStatusFeatureInterface;
using BluetoothDongleFeatureInterface;
using CallManagerFeatureInterface;
using CommunicationLinkFeatureInterface;
using ConnectedHeadsetFeatureInterface;
using CustomNameFeatureInterface;
using DevicePluginInterface;
using DevicePluginInterface.Settings;
using DiagnosticsDataFeatureInterface;
using DockableHeadsetFeatureInterface;
using FirmwareUpdateFeatureInterface;
using Shell.Domain.Model.Configuration;
using Shell.Domain.Model.Configuration.DataTransferObjecs;
using Shell.Domain.Types;

namespace Shell.Domain.Model.DevicePluginMergeService
{
    /// <summary>
    /// One device as the Shell shows it, merged from the plug-ins that see it: from the cache (offline),
    /// over USB, wirelessly behind a dongle, and the dongle itself (the enabler). Reads go to the best
    /// context (USB, then wireless, then offline), commands to the best live one (USB, then wireless).
    /// The device is kept as a cached device in the configuration.
    /// </summary>
    public class DevicePluginAdapter : IDevicePluginAdapter
    {
        /// <summary>
        /// Says which connection a plug-in stands for. The enum's numeric values play no part in
        /// priority; BestOrder and LiveOrder set it.
        /// </summary>
        public enum ContextType
        {
            OfflineContext,
            UsbContext,
            WirelessContext,
            WirelessEnablerContext
        }

        /// <summary>
        /// Read priority. WirelessEnablerContext is in neither order, so the dongle's plug-in never
        /// answers for this device and is reached only through Enabler.
        /// </summary>
        static readonly ContextType[] BestOrder = { ContextType.UsbContext, ContextType.WirelessContext, ContextType.OfflineContext };
        /// <summary>
        /// Command priority. The offline context is left out, so writes and actions go only to a
        /// connected device and do nothing when only the cache is present.
        /// </summary>
        static readonly ContextType[] LiveOrder = { ContextType.UsbContext, ContextType.WirelessContext };

        /// <summary>
        /// Guards contexts, cachedDevice and the record writes made through configuration. Plug-in
        /// members are read outside it.
        /// </summary>
        readonly object syncRoot = new object();
        /// <summary>
        /// Holds at most one plug-in per context type; adding a second for the same type replaces
        /// the first.
        /// </summary>
        readonly Dictionary<ContextType, IDevicePlugin> contexts = new Dictionary<ContextType, IDevicePlugin>();
        readonly string serialNumber;
        readonly string productName;
        readonly IConfiguration configuration;

        /// <summary>
        /// Null until a record exists. It is found by serial number at construction, created on the
        /// first connected update and cleared by DeleteCachedInstance.
        /// </summary>
        CachedDeviceDto cachedDevice;
        /// <summary>
        /// These hold the last values set through ProtectedParameterIds and AvailableSoftphones, so
        /// that contexts added later get them too. Both are null until first set.
        /// </summary>
        List<int> protectedParameterIds;
        List<SoftphoneInfo> availableSoftphones;

        public event PropertyChangedEventHandler PropertyChanged;
        public event ChangedHandler<Exception, bool> ExceptionFromWorkerThread;

        public DevicePluginAdapter( string serialNumber, string productName, IConfiguration configuration )
        {
            this.serialNumber = serialNumber;
            this.productName = productName;
            this.configuration = configuration;

            // Takes the first record with this serial number. When there is none it stays null,
            // and UpdateCachedDevice creates a record on the next connection.
            cachedDevice = configuration.GetAllCachedDeviceDtos().FirstOrDefault( d => d.SerialNumber == serialNumber );
        }

        #region Contexts

        public void AddContext( IDevicePlugin devicePlugin, ContextType contextType )
        {
            IDevicePlugin replaced;
            lock ( syncRoot )
            {
                // Remembers the plug-in being replaced so its handlers can be removed after the
                // lock is released.
                contexts.TryGetValue( contextType, out replaced );
                contexts[contextType] = devicePlugin;
            }

            // The enabler is the dongle's own USB plug-in: its adapter relays its events and gets its own values.
            if ( contextType != ContextType.WirelessEnablerContext )
            {
                if ( replaced != null )
                {
                    // Removes the old plug-in's handlers, or its events would still reach this
                    // adapter. If the same plug-in is added again, its handlers are removed and
                    // then re-added, leaving one subscription rather than two.
                    Unsubscribe( replaced );
                }

                devicePlugin.PropertyChanged += OnContextPropertyChanged;
                devicePlugin.ExceptionFromWorkerThread += OnContextExceptionFromWorkerThread;

                // Hands the newcomer the values set before it arrived. While they are null, the
                // plug-in keeps its own.
                if ( protectedParameterIds != null )
                {
                    devicePlugin.ProtectedParameterIds = protectedParameterIds;
                }

                if ( availableSoftphones != null )
                {
                    devicePlugin.AvailableSoftphones = availableSoftphones;
                }
            }

            if ( contextType == ContextType.UsbContext || contextType == ContextType.WirelessContext )
            {
                // A USB or wireless arrival counts as a connection: the record is created if
                // missing, refreshed, and its LastDateConnected stamped.
                UpdateCachedDevice( true );
            }

            // Tells the UI which connection flag changed. The offline context has no such name, so
            // it raises nothing.
            RaisePropertyChanged( ConnectionPropertyName( contextType ) );
        }

        public void RemoveContext( ContextType contextType )
        {
            IDevicePlugin removed;
            lock ( syncRoot )
            {
                if ( !contexts.TryGetValue( contextType, out removed ) )
                {
                    // Removing a type that is not present does nothing and raises no event.
                    return;
                }

                contexts.Remove( contextType );

                // Only a USB removal stamps the record's disconnect date, and the record is
                // persisted while the lock is still held.
                if ( contextType == ContextType.UsbContext && cachedDevice != null )
                {
                    cachedDevice.LastDateUsbDisconnected = DateTime.Now;
                    configuration.UpdateCachedDevice( cachedDevice );
                }
            }

            if ( contextType != ContextType.WirelessEnablerContext )
            {
                // The enabler's handlers were never attached, so only the other contexts are
                // unsubscribed.
                Unsubscribe( removed );
            }

            RaisePropertyChanged( ConnectionPropertyName( contextType ) );
        }

        public IDevicePlugin GetContext( ContextType contextType )
        {
            lock ( syncRoot )
            {
                IDevicePlugin context;
                contexts.TryGetValue( contextType, out context );
                return context;
            }
        }

        public bool ContainsContext( ContextType contextType )
        {
            lock ( syncRoot )
            {
                return contexts.ContainsKey( contextType );
            }
        }

        public bool HasContext( ContextType contextType )
        {
            // Gives the same answer as ContainsContext.
            return ContainsContext( contextType );
        }

        /// <summary>
        /// The context used for reads, which may be the offline one.
        /// </summary>
        IDevicePlugin Best => Feature<IDevicePlugin>();

        /// <summary>
        /// The context used for commands and writes. It is null when the device is only cached.
        /// </summary>
        IDevicePlugin Live => LiveFeature<IDevicePlugin>();

        /// <summary>The first of the USB, wireless and offline contexts that implements T.</summary>
        T Feature<T>() where T : class
        {
            return FirstContext<T>( BestOrder );
        }

        /// <summary>The first of the USB and wireless contexts that implements T.</summary>
        T LiveFeature<T>() where T : class
        {
            return FirstContext<T>( LiveOrder );
        }

        /// <summary>
        /// Walks the order and returns the first present context that implements T. Example: with
        /// USB and wireless present and only the wireless plug-in implementing
        /// IBatteryStatusFeature, Feature&lt;IBatteryStatusFeature&gt; returns the wireless plug-in
        /// while Best is still USB. The lock covers only the lookup; the returned plug-in is used
        /// after the lock is released.
        /// </summary>
        T FirstContext<T>( ContextType[] order ) where T : class
        {
            lock ( syncRoot )
            {
                foreach ( ContextType contextType in order )
                {
                    IDevicePlugin context;
                    if ( contexts.TryGetValue( contextType, out context ) && context is T )
                    {
                        return context as T;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Returns a copy holding every context except the enabler, so callers can loop over it
        /// outside the lock while contexts are added or removed.
        /// </summary>
        List<IDevicePlugin> OwnContexts()
        {
            lock ( syncRoot )
            {
                return contexts.Where( c => c.Key != ContextType.WirelessEnablerContext ).Select( c => c.Value ).ToList();
            }
        }

        /// <summary>
        /// The names match the adapter's own IsUsbConnected, IsBluetoothConnected and Enabler
        /// properties, so the UI re-reads them. The offline context gets null.
        /// </summary>
        static string ConnectionPropertyName( ContextType contextType )
        {
            switch ( contextType )
            {
                case ContextType.UsbContext:
                    return "IsUsbConnected";
                case ContextType.WirelessContext:
                    return "IsBluetoothConnected";
                case ContextType.WirelessEnablerContext:
                    return "Enabler";
                default:
                    return null;
            }
        }

        void Unsubscribe( IDevicePlugin devicePlugin )
        {
            devicePlugin.PropertyChanged -= OnContextPropertyChanged;
            devicePlugin.ExceptionFromWorkerThread -= OnContextExceptionFromWorkerThread;
        }

        void OnContextPropertyChanged( object sender, PropertyChangedEventArgs e )
        {
            // The sender is compared with the context Live picks now. With USB and wireless both
            // present, only USB events update the cached record; wireless events are still relayed
            // but not stored.
            if ( sender == Live )
            {
                UpdateCachedDevice( false );
            }

            // Every event is re-raised under the same property name with the adapter as sender.
            RaisePropertyChanged( e.PropertyName );
        }

        void OnContextExceptionFromWorkerThread( IDevicePlugin sender, Exception exception, bool critical )
        {
            // Passes the plug-in's error on with the adapter as sender and the same critical flag.
            ExceptionFromWorkerThread?.Invoke( this, exception, critical );
        }

        void RaisePropertyChanged( string propertyName )
        {
            // Null names, which ConnectionPropertyName gives for the offline context, are dropped.
            if ( propertyName != null )
            {
                PropertyChanged?.Invoke( this, new PropertyChangedEventArgs( propertyName ) );
            }
        }

        #endregion

        #region Cached device

        /// <summary>
        /// Takes what the live contexts tell about the device into the cached record. A record is added
        /// only when a live context is connected; otherwise it is written only when something changed.
        /// </summary>
        void UpdateCachedDevice( bool connected )
        {
            IDevicePlugin live = Live;
            // Without a USB or wireless context there is nothing live to copy, so the record is
            // left as it is.
            if ( live == null )
            {
                return;
            }

            // Ask the plug-ins outside the lock.
            string firmwareVersion = live.FirmwareVersion?.ToString();
            bool supportsFirmwareVersion = live.SupportsFirmwareVersion;
            string customName = ( live as ICustomNameFeature )?.CustomName;
            string audioName = live.HasAudioName ? live.AudioName : null;
            // The identifiers are taken from their own contexts rather than from Live. A device on
            // both connections therefore fills in both the USB ids and the child types.
            var usbId = GetContext( ContextType.UsbContext )?.Id as UsbDeviceIdentifier;
            var childId = GetContext( ContextType.WirelessContext )?.Id as ChildDeviceIdentifier;

            lock ( syncRoot )
            {
                CachedDeviceDto dto = cachedDevice;
                bool isNew = dto == null;
                if ( isNew )
                {
                    // A device first seen through a plain property change gets no record. Only a
                    // USB or wireless AddContext, which passes true, creates one.
                    if ( !connected )
                    {
                        return;
                    }

                    // A new record starts with both dates set to now and an empty pairing list.
                    dto = new CachedDeviceDto
                    {
                        SerialNumber = serialNumber,
                        ProductName = productName,
                        DateCreated = DateTime.Now,
                        LastDateUsbDisconnected = DateTime.Now,
                        PairingList = new List<CachedDeviceDto>()
                    };
                }

                // Takes a snapshot before copying, to tell afterwards whether any persisted value
                // changed.
                object[] before = PersistedValues( dto );

                // A null or empty value from the device never wipes a cached one; for example, a
                // live CustomName of "" keeps the stored name. SupportsFirmwareVersion is the
                // exception and is always overwritten.
                dto.FirmwareVersion = firmwareVersion ?? dto.FirmwareVersion;
                dto.SupportsFirmwareVersion = supportsFirmwareVersion;
                dto.CustomName = string.IsNullOrEmpty( customName ) ? dto.CustomName : customName;
                dto.AudioName = string.IsNullOrEmpty( audioName ) ? dto.AudioName : audioName;
                if ( usbId != null )
                {
                    dto.VendorId = usbId.VendorId;
                    dto.ProductId = usbId.ProductId;
                }
                if ( childId != null )
                {
                    dto.MajorType = childId.ChildDeviceMajorType ?? dto.MajorType;
                    dto.SubType = childId.ChildDeviceSubType ?? dto.SubType;
                }

                // A property change that altered none of the persisted values writes nothing.
                // Connected updates always go on, since they also stamp LastDateConnected.
                if ( !connected && before.SequenceEqual( PersistedValues( dto ) ) )
                {
                    return;
                }

                if ( connected )
                {
                    dto.LastDateConnected = DateTime.Now;
                }

                // A new record is added to the configuration and only then kept here. Later
                // changes go through UpdateCachedDevice.
                if ( isNew )
                {
                    configuration.AddCachedDevice( dto );
                    cachedDevice = dto;
                }
                else
                {
                    configuration.UpdateCachedDevice( dto );
                }
            }
        }

        /// <summary>
        /// Lists the persisted fields, which are compared element by element using each value's own
        /// equality. A field the cache stores must be listed here, or a change to it alone is not
        /// saved by a property change.
        /// </summary>
        static object[] PersistedValues( CachedDeviceDto dto )
        {
            return new object[] { dto.FirmwareVersion, dto.SupportsFirmwareVersion, dto.CustomName, dto.AudioName, dto.VendorId, dto.ProductId, dto.MajorType, dto.SubType };
        }

        /// <summary>
        /// Cached versions are stored as strings. For example, "2.1.0" gives 2.1.0, while null or
        /// unparseable text such as "abc" gives null.
        /// </summary>
        static Version ParseVersion( string version )
        {
            Version result;
            return Version.TryParse( version, out result ) ? result : null;
        }

        public void DeleteCachedInstance()
        {
            // After this the adapter has no record, so a later connection creates a fresh one with
            // new dates.
            lock ( syncRoot )
            {
                if ( cachedDevice != null )
                {
                    configuration.DeleteCachedDevice( cachedDevice );
                    cachedDevice = null;
                }
            }
        }

        public bool IsUpdateAvailable
        {
            get { return cachedDevice?.IsUpdateAvailable ?? false; }
            set
            {
                lock ( syncRoot )
                {
                    // With no record or an unchanged value, nothing is written and no event is
                    // raised.
                    if ( cachedDevice == null || cachedDevice.IsUpdateAvailable == value )
                    {
                        return;
                    }

                    cachedDevice.IsUpdateAvailable = value;
                    configuration.UpdateCachedDevice( cachedDevice );
                }

                // Raised outside the lock, and only when the value actually changed.
                RaisePropertyChanged( "IsUpdateAvailable" );
            }
        }

        public Version LatestFirmwareVersion
        {
            get { return ParseVersion( cachedDevice?.LatestFirmwareVersion ); }
            set
            {
                lock ( syncRoot )
                {
                    string version = value?.ToString();
                    // Versions are compared as strings, so a cached "1.0" and a new 1.0.0 count as
                    // different and are written. Unlike IsUpdateAvailable, no property event is
                    // raised.
                    if ( cachedDevice == null || cachedDevice.LatestFirmwareVersion == version )
                    {
                        return;
                    }

                    cachedDevice.LatestFirmwareVersion = version;
                    configuration.UpdateCachedDevice( cachedDevice );
                }
            }
        }

        /// <summary>Whether the dongle this device is connected through has an update, as its cached record tells.</summary>
        public bool IsEnablerUpdateAvailable
        {
            get
            {
                // Looks up the dongle's own record by its serial number among all cached records.
                // It is false when no dongle context is present.
                IDevicePlugin enabler = Enabler;
                return enabler != null
                    && configuration.GetAllCachedDeviceDtos().Any( d => d.SerialNumber == enabler.SerialNumber && d.IsUpdateAvailable );
            }
        }

        /// <summary>
        /// Without a record these give default(DateTime), which is DateTime.MinValue.
        /// </summary>
        public DateTime DateCreated => cachedDevice?.DateCreated ?? default( DateTime );

        public DateTime LastDateConnected => cachedDevice?.LastDateConnected ?? default( DateTime );

        /// <summary>
        /// Gives null, not an empty list, when there is no record. Each cached pairing becomes a
        /// PairedDevice carrying its last connection date.
        /// </summary>
        public IList<PairedDevice> PairingList => cachedDevice?.PairingList
            .Select( p => new PairedDevice { ProductName = p.ProductName, SerialNumber = p.SerialNumber, LastTimeConnected = p.LastDateConnected } )
            .ToList();

        #endregion

        #region IDevicePlugin

        /// <summary>
        /// Taken from the best context, so it changes when, for example, USB is unplugged and
        /// wireless takes over. It is null when there are no contexts.
        /// </summary>
        public DeviceIdentifier Id => Best?.Id;

        public string ProductName => productName;

        public bool HasAudioName
        {
            get
            {
                IDevicePlugin live = Live;
                // A live context decides. Offline, the name counts only if the cache holds a
                // non-empty one.
                return live != null ? live.HasAudioName : !string.IsNullOrEmpty( cachedDevice?.AudioName );
            }
        }

        public string AudioName
        {
            get
            {
                IDevicePlugin live = Live;
                // Uses the cached record rather than the offline context when nothing is live.
                return live != null ? live.AudioName : cachedDevice?.AudioName;
            }
        }

        public Uri ThumbnailImageUri => Best?.ThumbnailImageUri;

        public Uri FullSizeImageUri => Best?.FullSizeImageUri;

        /// <summary>
        /// A context's value wins; with no context, the cached flag is used, and false when there
        /// is no record.
        /// </summary>
        public bool SupportsFirmwareVersion => Best?.SupportsFirmwareVersion ?? cachedDevice?.SupportsFirmwareVersion ?? false;

        /// <summary>
        /// Falls back to parsing the cached version string when no context is present.
        /// </summary>
        public Version FirmwareVersion => Best?.FirmwareVersion ?? ParseVersion( cachedDevice?.FirmwareVersion );

        public bool SupportsSerialNumber => Best?.SupportsSerialNumber ?? false;

        public string SerialNumber => serialNumber;

        public bool SupportsSoftphoneIntegration => Best?.SupportsSoftphoneIntegration ?? false;

        public bool SupportsUsbConnection => Best?.SupportsUsbConnection ?? false;

        /// <summary>
        /// True as long as a USB context is registered, whatever its plug-in reports.
        /// </summary>
        public bool IsUsbConnected => ContainsContext( ContextType.UsbContext );

        public bool SupportsBluetoothConnection => Best?.SupportsBluetoothConnection ?? false;

        public bool IsBluetoothConnected => ContainsContext( ContextType.WirelessContext );

        public bool IsBusy => Best?.IsBusy ?? false;

        public Guid SoftphoneInFocus => Best?.SoftphoneInFocus ?? Guid.Empty;

        public bool SupportsResetSettingsToDefaultValues => Best?.SupportsResetSettingsToDefaultValues ?? false;

        public List<int> ProtectedParameterIds
        {
            set
            {
                // Stored for contexts added later, then passed to each present context except the
                // enabler. There is no getter.
                protectedParameterIds = value;
                foreach ( IDevicePlugin context in OwnContexts() )
                {
                    context.ProtectedParameterIds = value;
                }
            }
        }

        public List<SoftphoneInfo> AvailableSoftphones
        {
            set
            {
                availableSoftphones = value;
                foreach ( IDevicePlugin context in OwnContexts() )
                {
                    context.AvailableSoftphones = value;
                }
            }
        }

        public IDevicePluginSettings Settings
        {
            get
            {
                IDevicePluginSettings settings = Best?.Settings;
                if ( settings == null )
                {
                    // With no context offering settings, both flags are false and the group list
                    // is an empty read-only one. Each read builds a fresh wrapper.
                    return new DevicePluginAdapterSettings( false, false, new ReadOnlyCollection<SettingsGroup>( new List<SettingsGroup>() ) );
                }

                return new DevicePluginAdapterSettings( settings.SupportsSettingsForCurrentFirmwareVersion, settings.HasSettings, settings.SettingsGroups );
            }
        }

        public void UpdateSettingsFromDevice()
        {
            // Commands go to the live context only; when just the cache is present they do
            // nothing.
            Live?.UpdateSettingsFromDevice();
        }

        public void SetSetting( Guid id, IBaseSettingValue newValue )
        {
            Live?.SetSetting( id, newValue );
        }

        public void ApplySettings()
        {
            Live?.ApplySettings();
        }

        public bool HasUnsavedChanges()
        {
            // Offline, the device reports no unsaved changes.
            return Live?.HasUnsavedChanges() ?? false;
        }

        public void Invoke( Guid id )
        {
            Live?.Invoke( id );
        }

        public void ResetSettingsToDefaultValues()
        {
            Live?.ResetSettingsToDefaultValues();
        }

        public void ResetDevicePassword()
        {
            Live?.ResetDevicePassword();
        }

        #endregion

        #region Features

        /// <summary>
        /// The dongle's own plug-in, kept apart from the contexts that answer for this device.
        /// </summary>
        public IDevicePlugin Enabler => GetContext( ContextType.WirelessEnablerContext );

        /// <summary>
        /// Feature checks may be answered by the offline context, so a cached device can report a
        /// feature it cannot use until it is connected.
        /// </summary>
        public bool SupportsCallManager => Feature<ICallManagerFeature>() != null;

        public bool SupportsBatteryStatus => Feature<IBatteryStatusFeature>() != null;

        public BatteryStatusFeatureInterface.BatteryStatus BatteryStatus => Feature<IBatteryStatusFeature>()?.BatteryStatus;

        public bool SupportsFirmwareUpdate => Feature<IFirmwareUpdateFeature>() != null;

        public bool SupportsFirmwareUpdateCheckUrl => Feature<IFirmwareUpdateFeature>()?.SupportsFirmwareUpdateCheckUrl ?? false;

        public Uri FirmwareUpdateCheckUrl => Feature<IFirmwareUpdateFeature>()?.FirmwareUpdateCheckUrl;

        public bool CanStartFirmwareUpdate => Feature<IFirmwareUpdateFeature>()?.CanStartFirmwareUpdate ?? false;

        public bool IsInFirmwareUpdateMode => Feature<IFirmwareUpdateFeature>()?.IsInFirmwareUpdateMode ?? false;

        public bool SupportsDockedHeadset => Feature<IDockableHeadsetFeature>() != null;

        public bool IsHeadsetDocked => Feature<IDockableHeadsetFeature>()?.IsHeadsetDocked ?? false;

        public bool SupportsConnectedHeadset => Feature<IConnectedHeadsetFeature>() != null;

        public bool IsHeadsetConnected => Feature<IConnectedHeadsetFeature>()?.IsHeadsetConnected ?? false;

        public bool SupportsCommunicationLink => Feature<ICommunicationLinkFeature>() != null;

        public bool ShowCommunicationLinkControl => Feature<ICommunicationLinkFeature>()?.ShowCommunicationLinkControl ?? false;

        public bool CanSetCommunicationLink => Feature<ICommunicationLinkFeature>()?.CanSetCommunicationLink ?? false;

        public bool CommunicationLink
        {
            get { return Feature<ICommunicationLinkFeature>()?.CommunicationLink ?? false; }
            set
            {
                // Read from the best context but written only to a live one, so offline the value
                // shows but setting it is ignored.
                ICommunicationLinkFeature feature = LiveFeature<ICommunicationLinkFeature>();
                if ( feature != null )
                {
                    feature.CommunicationLink = value;
                }
            }
        }

        public bool HasCustomName => Feature<ICustomNameFeature>() != null;

        public string CustomName
        {
            get
            {
                // Unlike most reads, this skips the offline context. It uses the cached record's
                // name when the live one is null or empty.
                string customName = LiveFeature<ICustomNameFeature>()?.CustomName;
                return string.IsNullOrEmpty( customName ) ? cachedDevice?.CustomName : customName;
            }
        }

        public List<string> DiagnosticsData => Feature<IDiagnosticsDataFeature>()?.DiagnosticsData;

        public bool SupportsChildDevices => Feature<IBluetoothDongleFeature>()?.SupportsChildDevices ?? false;

        public bool IsChildConnected => Feature<IBluetoothDongleFeature>()?.IsChildConnected ?? false;

        public bool SupportsAutoPairing => Feature<IBluetoothDongleFeature>()?.SupportsAutoPairing ?? false;

        public bool CanSetAutoPairing => Feature<IBluetoothDongleFeature>()?.CanSetAutoPairing ?? false;

        public bool AutoPairing
        {
            get { return Feature<IBluetoothDongleFeature>()?.AutoPairing ?? false; }
            set
            {
                // As with CommunicationLink, only a live context takes the new value.
                IBluetoothDongleFeature feature = LiveFeature<IBluetoothDongleFeature>();
                if ( feature != null )
                {
                    feature.AutoPairing = value;
                }
            }
        }

        public bool SupportsEnterPairingMode => Feature<IBluetoothDongleFeature>()?.SupportsEnterPairingMode ?? false;

        public bool CanEnterPairingMode => Feature<IBluetoothDongleFeature>()?.CanEnterPairingMode ?? false;

        public void EnterPairingMode()
        {
            // Does nothing when no live context implements the dongle feature.
            LiveFeature<IBluetoothDongleFeature>()?.EnterPairingMode();
        }

        public bool SupportsClearPairingList => Feature<IBluetoothDongleFeature>()?.SupportsClearPairingList ?? false;

        public bool CanClearPairingList => Feature<IBluetoothDongleFeature>()?.CanClearPairingList ?? false;

        public void ClearPairingList()
        {
            LiveFeature<IBluetoothDongleFeature>()?.ClearPairingList();
        }

        public bool SupportsBluetoothConnect => Feature<IBluetoothDongleFeature>()?.SupportsBluetoothConnect ?? false;

        public bool CanBluetoothConnect => Feature<IBluetoothDongleFeature>()?.CanBluetoothConnect ?? false;

        public void BluetoothConnect()
        {
            LiveFeature<IBluetoothDongleFeature>()?.BluetoothConnect();
        }

        public bool SupportsBluetoothDisconnect => Feature<IBluetoothDongleFeature>()?.SupportsBluetoothDisconnect ?? false;

        public bool CanBluetoothDisconnect => Feature<IBluetoothDongleFeature>()?.CanBluetoothDisconnect ?? false;

        public void BluetoothDisconnect()
        {
            LiveFeature<IBluetoothDongleFeature>()?.BluetoothDisconnect();
        }

        #endregion

        /// <summary>Unsubscribes from the contexts; the plug-ins themselves are disposed by the DevicePluginService.</summary>
        public void Dispose()
        {
            // Contexts stay registered; only the handlers that AddContext attached are removed,
            // and the enabler had none.
            foreach ( IDevicePlugin context in OwnContexts() )
            {
                Unsubscribe( context );
            }
        }
    }
}
