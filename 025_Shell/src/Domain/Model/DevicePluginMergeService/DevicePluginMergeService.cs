/*
 * Merges the device plugins reported separately for offline records, USB and wireless links into
 * one DevicePluginAdapter per serial number, so one device shows up once with several contexts
 * attached. Initialize queues work that first replays the plugins the plugin service already
 * knows, then subscribes AddPlugin and RemovePlugin to its added and removed events. AddPlugin
 * resolves a serial number, finds or creates the adapter, attaches the plugin as a context and
 * links a dongle's USB context to its paired child as a wireless enabler. RemovePlugin detaches
 * contexts and deletes an adapter only when its offline context goes. Both methods change the
 * shared DevicePlugins list and raise the service's events.
 */
using DevicePluginInterface;
using DevicePluginInterface.Settings;
using Microsoft.Practices.EnterpriseLibrary.Logging;
using Shell.Domain.Model.Configuration;
using Shell.Domain.Model.DevicePluginService;
using Shell.Domain.Model.ErrorReportingService;
using Shell.Domain.Synchronization;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Shell.Domain.Model.DevicePluginMergeService
{
    /// <summary>
    /// Holds settings values given to the constructor; the private setters keep them fixed after
    /// construction.
    /// </summary>
    internal class DevicePluginAdapterSettings : IDevicePluginSettings
    {
        public DevicePluginAdapterSettings(bool supportsSettingsForCurrentFirmwareVersion, bool hasSettings, ReadOnlyCollection<SettingsGroup> settingsGroups)
        {
            SupportsSettingsForCurrentFirmwareVersion = supportsSettingsForCurrentFirmwareVersion;
            HasSettings = hasSettings;
            SettingsGroups = settingsGroups;
        }

        #region Implementation of IDevicePluginSettings

        public bool SupportsSettingsForCurrentFirmwareVersion { get; private set; }
        public bool HasSettings { get; private set; }
        public ReadOnlyCollection<SettingsGroup> SettingsGroups { get; private set; }

        #endregion
    }

    public class DevicePluginMergeService : IDevicePluginMergeService
    {
        /// <summary>
        /// Source of the offline, USB and wireless plugin lists and of the added and removed events
        /// this service merges.
        /// </summary>
        readonly IDevicePluginService pluginService;
        IErrorReportingService errorReportingService;
        IConfiguration configuration;
        /// <summary>
        /// Queue that runs the start-up work built in Initialize.
        /// </summary>
        readonly IWorkQueue workQueue;

        #region IDevicePluginMergeService Implementation

        /// <summary>
        /// Merged adapters, one per resolved serial number; entries are expected to be
        /// DevicePluginAdapter instances, since RemovePlugin uses Cast, which throws on any other
        /// type, and DumpAdapterContextInfo dereferences the as-cast result.
        /// </summary>
        public IList<IDevicePluginAdapter> DevicePlugins { get; private set; }

        #endregion

        #region IDevicePluginMergeService Events

        /// <summary>
        /// Raised only for a newly created adapter that has no offline context, and raised before
        /// that adapter is added to DevicePlugins.
        /// </summary>
        public event DevicePluginHandler VirginDevicePluginAdded;
        public event DevicePluginHandler DevicePluginAdded;
        public event DevicePluginHandler DevicePluginRemoved;
        public event DevicePluginHandler DevicePluginUpdated;

        #endregion

        public DevicePluginMergeService( IWorkQueue workQueue, IDevicePluginService pluginService, IErrorReportingService errorReportingService, IConfiguration configuration )
        {
            this.workQueue = workQueue;
            this.pluginService = pluginService;
            this.errorReportingService = errorReportingService;
            DevicePlugins = new List<IDevicePluginAdapter>();
            this.configuration = configuration;
               
        }

        /// <summary>
        /// Start-up is done as one work item; replaying the known plugins before subscribing means
        /// the lists present at that moment are merged first, and any exception is passed to the
        /// error reporting service instead of leaving the queue.
        /// </summary>
        public void Initialize()
        {
            Action refreshAction = delegate
                {
                    try
                    {
                        // gather up any information we already have when we're starting
                        IEnumerable<IDevicePlugin> knownHardDevicePlugins = pluginService.OfflineDevicePlugins;
                        // Offline records go first, so their adapters carry the serial number from
                        // the OfflineDeviceIdentifier and later USB or wireless contexts for the
                        // same serial merge into them.
                        foreach ( var plugin in knownHardDevicePlugins )
                        {
                            AddPlugin( plugin );
                        }

                        IEnumerable<IDevicePlugin> knownUsbDevicePlugins = pluginService.UsbDevicePlugins;
                        foreach ( var plugin in knownUsbDevicePlugins )
                        {
                            AddPlugin( plugin );
                        }

                        IEnumerable<IDevicePlugin> knownwirelessDevicePlugins = pluginService.WirelessDevicePlugins;
                        foreach ( var plugin in knownwirelessDevicePlugins )
                        {
                            AddPlugin( plugin );
                        }

                        // register to get notified when devices are added/removed

                        //Usb

                        pluginService.UsbDevicePluginAdded += AddPlugin;
                        // Each channel's added and removed events feed the same two methods; the
                        // plugin's identifier type picks the context kind.
                        pluginService.UsbDevicePluginRemoved += RemovePlugin;

                        //Wireless

                        pluginService.WirelessDevicePluginAdded += AddPlugin;
                        pluginService.WirelessDevicePluginRemoved += RemovePlugin;

                        //Hard

                        pluginService.OfflineDevicePluginAdded += AddPlugin;
                        pluginService.OfflineDevicePluginRemoved += RemovePlugin;
                    }
                    catch ( Exception ex )
                    {
                        errorReportingService.ReportError( ex, "Exception in DevicePluginMergeService.Initialize()", true );
                    }
                };
            workQueue.AddWork( refreshAction );
        }

        /// <summary>
        /// Resolves the serial number, finds or creates the matching adapter, attaches the plugin
        /// under the context kind given by its identifier type, then raises Added (new adapter) or
        /// Updated (existing adapter).
        /// </summary>
        void AddPlugin( IDevicePlugin devicePlugin )
        {
            DumpAdapterContextInfo( "Entering DevicePluginMergeService.AddPlugin" );
            bool newPlugin = false;

            // do we already know the device?
            string serialNumber;

            // For offline plugins the serial number comes from the identifier, not from the
            // plugin's SerialNumber property.
            if ( (devicePlugin.Id is OfflineDeviceIdentifier) )
            {
                serialNumber = (devicePlugin.Id as OfflineDeviceIdentifier).SerialNumber;
            }
            else if ( devicePlugin.SupportsSerialNumber )
            {
                IEnumerable<DevicePluginAdapter> devicesWithSameSerialNumber = DevicePlugins.Where( d => d.SerialNumber == devicePlugin.SerialNumber )
                    .Select( d => d as DevicePluginAdapter );

                // If an adapter with this serial already holds the same kind of live context (USB
                // for a USB plugin, wireless for a child plugin), this is a second device
                // reporting the same serial, so it gets a generated serial and its own adapter;
                // for example, two USB devices both reporting "X" end up as "X" and
                // "Product_1_AutoGenerated".
                if ( devicesWithSameSerialNumber.Any( d => (d.ContainsContext( DevicePluginAdapter.ContextType.UsbContext ) && (devicePlugin.Id is UsbDeviceIdentifier))
                                                     || (d.ContainsContext( DevicePluginAdapter.ContextType.WirelessContext ) && (devicePlugin.Id is ChildDeviceIdentifier) ) ) )
                {
                    serialNumber = GetFreeDeviceSerialNumber( devicePlugin.ProductName );
                }
                else
                {
                    serialNumber = devicePlugin.SerialNumber;
                }
            }
            else
            {
                // Plugins that report no serial number always get a generated or reused one.
                serialNumber = GetFreeDeviceSerialNumber( devicePlugin.ProductName );
            }

            // A reused generated serial from GetFreeDeviceSerialNumber makes this lookup return
            // the disconnected adapter, so the plugin merges into it.
            DevicePluginAdapter foundDevicePlugin = DevicePlugins.FirstOrDefault( d => d.SerialNumber == serialNumber ) as DevicePluginAdapter;

            if ( foundDevicePlugin == null )
            {
                // device does not exist -> create it
                foundDevicePlugin = new DevicePluginAdapter( serialNumber, devicePlugin.ProductName, configuration );
                newPlugin = true;
            }

            // An identifier of any other type throws below; an adapter created for it is never
            // added, because the newPlugin branch is not reached.
            if ( devicePlugin.Id is UsbDeviceIdentifier )
            {
                Logger.Write( string.Format( "Add USB context for {0}", devicePlugin.ProductName ) );
                foundDevicePlugin.AddContext( devicePlugin, DevicePluginAdapter.ContextType.UsbContext );

                // This branch covers a dongle arriving after its paired child: the child's
                // wireless adapter receives the dongle's USB context as its enabler context.
                if ( devicePlugin is BluetoothDongleFeatureInterface.IBluetoothDongleFeature && (devicePlugin as BluetoothDongleFeatureInterface.IBluetoothDongleFeature).SupportsChildDevices ) //if it's a dongle with paired devices set up the enabler context
                {
                    var wirelessContexts = DevicePlugins.OfType<DevicePluginAdapter>()
                        .Where( plugin => plugin.ContainsContext( DevicePluginAdapter.ContextType.WirelessContext ) )
                        .Select( plugin => new { plugin = plugin, id = (plugin.GetContext( DevicePluginAdapter.ContextType.WirelessContext ).Id as ChildDeviceIdentifier) } );

                    // The child is matched by its identifier's parent serial number equal to the
                    // dongle's serial; only the first match gets the enabler.
                    var wirelessPlugin = wirelessContexts.Where( b => b.id.ParentDeviceSerialNumber == devicePlugin.SerialNumber )
                        .Select( b => b.plugin ).FirstOrDefault();

                    if ( wirelessPlugin != null )
                    {
                        Logger.Write( string.Format( "Add wireless enabler context for {0}", wirelessPlugin.ProductName ) );

                        wirelessPlugin.AddContext(
                            foundDevicePlugin.GetContext( DevicePluginAdapter.ContextType.UsbContext ),
                            DevicePluginAdapter.ContextType.WirelessEnablerContext );
                    }
                    else
                    {
                        Logger.Write( string.Format( "Unable to add wireless enabler context. No child device plugin found for dongle." ) );
                    }
                } //end - it's a dongle with paired devices 
            }
            else if ( devicePlugin.Id is ChildDeviceIdentifier )
            {
                Logger.Write( string.Format( "Add wireless context for {0}", devicePlugin.ProductName ) );
                foundDevicePlugin.AddContext( devicePlugin, DevicePluginAdapter.ContextType.WirelessContext );

                var wirelessIdentifier = devicePlugin.Id as ChildDeviceIdentifier;
                // This covers the opposite order, a child arriving after its dongle: the parent
                // adapter is found by serial number and its USB context, if any, becomes this
                // adapter's enabler.
                var wirelessEnablerParent = DevicePlugins.FirstOrDefault( d => d.SerialNumber == wirelessIdentifier.ParentDeviceSerialNumber ) as DevicePluginAdapter;
                if ( wirelessEnablerParent != null )
                {
                    Logger.Write( string.Format( "Add wireless enabler context for {0}", devicePlugin.ProductName ) );
                    var parentIDevicePlugin = wirelessEnablerParent.GetContext( DevicePluginAdapter.ContextType.UsbContext );

                    if ( parentIDevicePlugin != null )
                        foundDevicePlugin.AddContext( parentIDevicePlugin, DevicePluginAdapter.ContextType.WirelessEnablerContext );
                    else
                    {
                        Logger.Write( string.Format( "Add wireless enabler context failed for {0}. No parent device USB context detected.", devicePlugin.ProductName ) );
                    }
                }
                else
                {
                    Logger.Write( string.Format( "Add wireless enabler context failed for {0}. No parent device plugin detected.", devicePlugin.ProductName ) );
                }

            }
            else if ( devicePlugin.Id is OfflineDeviceIdentifier )
            {
                Logger.Write( string.Format( "Add offline context for {0}", devicePlugin.ProductName ) );
                foundDevicePlugin.AddContext( devicePlugin, DevicePluginAdapter.ContextType.OfflineContext );
            }
            else
            {
                throw new Exception( string.Format( "No valid DeviceIdentifier for device plugin {0}", devicePlugin.ProductName ) );
            }

            // A new adapter raises VirginDevicePluginAdded (when it has no offline context) and
            // then DevicePluginAdded after joining the list; an existing adapter raises only
            // DevicePluginUpdated.
            if ( newPlugin )
            {
                // An offline context means the device was already known from its offline record,
                // so it is not reported as virgin.
                if ( !foundDevicePlugin.ContainsContext( DevicePluginAdapter.ContextType.OfflineContext ) )
                    if ( VirginDevicePluginAdded != null )
                    {
                        VirginDevicePluginAdded( foundDevicePlugin );
                    }

                DevicePlugins.Add( foundDevicePlugin );
                if ( DevicePluginAdded != null )
                {
                    DevicePluginAdded( foundDevicePlugin );
                }
            }
            else
            {
                if ( DevicePluginUpdated != null )
                {
                    DevicePluginUpdated( foundDevicePlugin );
                }
            }

            DumpAdapterContextInfo( "Leaving DevicePluginMergeService.AddPlugin" );
        }

        /// <summary>
        /// Finds the adapter whose context of the matching kind is the same plugin reference and
        /// detaches that context; USB and wireless removals keep the adapter, while offline removal
        /// deletes it from the list.
        /// </summary>
        void RemovePlugin( IDevicePlugin devicePlugin )
        {
            DevicePluginAdapter foundDevicePlugin;

            DumpAdapterContextInfo( "Entering DevicePluginMergeService.RemovePlugin" );

            if ( devicePlugin.Id is UsbDeviceIdentifier )
            {
                // The == comparison on these interface references matches the exact plugin
                // instance that was attached in AddPlugin.
                foundDevicePlugin = DevicePlugins.Cast<DevicePluginAdapter>().FirstOrDefault( d => d.GetContext( DevicePluginAdapter.ContextType.UsbContext ) == devicePlugin );

                // When a dongle goes, every adapter whose enabler context has the dongle's serial
                // number loses that enabler.
                if ( (devicePlugin is BluetoothDongleFeatureInterface.IBluetoothDongleFeature) && (devicePlugin as BluetoothDongleFeatureInterface.IBluetoothDongleFeature).SupportsChildDevices )
                {
                    foreach ( DevicePluginAdapter plugin in DevicePlugins )
                    {
                        var device = plugin.GetContext( DevicePluginAdapter.ContextType.WirelessEnablerContext );
                        if ( device != null && device.SerialNumber == devicePlugin.SerialNumber )
                        {
                            // remove the wireless enabler since the usb dongle is removed
                            plugin.RemoveContext( DevicePluginAdapter.ContextType.WirelessEnablerContext );
                        }
                    }
                }

                // The check comes after the enabler loop, so enablers are stripped even when no
                // adapter holds this USB context and the exception is then thrown.
                if ( foundDevicePlugin == null )
                    throw new Exception( "Unable to find an adapter with UsbContext" );

                // The adapter stays in DevicePlugins with its remaining contexts, so listeners get
                // Updated rather than Removed.
                foundDevicePlugin.RemoveContext( DevicePluginAdapter.ContextType.UsbContext );

                if ( DevicePluginUpdated != null )
                    DevicePluginUpdated( foundDevicePlugin );
            }
            else if ( devicePlugin.Id is ChildDeviceIdentifier )
            {
                foundDevicePlugin = DevicePlugins.Cast<DevicePluginAdapter>().FirstOrDefault( d => d.GetContext( DevicePluginAdapter.ContextType.WirelessContext ) == devicePlugin );

                Logger.Write( string.Format( "Remove wireless enabler context for {0} (if any)", devicePlugin.ProductName ) );

                if ( foundDevicePlugin == null )
                    throw new Exception( "Unable to find an adapter with WirelessContext" );

                // The child's enabler context is removed with its wireless context, so a
                // disconnected child keeps no reference to its dongle's USB plugin.
                if ( foundDevicePlugin.HasContext( DevicePluginAdapter.ContextType.WirelessEnablerContext ) )
                    foundDevicePlugin.RemoveContext( DevicePluginAdapter.ContextType.WirelessEnablerContext );

                Logger.Write( string.Format( "Remove wireless context for {0}", devicePlugin.ProductName ) );
                foundDevicePlugin.RemoveContext( DevicePluginAdapter.ContextType.WirelessContext );

                if ( DevicePluginUpdated != null )
                    DevicePluginUpdated( foundDevicePlugin );
            }
            else if ( devicePlugin.Id is OfflineDeviceIdentifier )
            {
                foundDevicePlugin = DevicePlugins.Cast<DevicePluginAdapter>().FirstOrDefault( d => d.GetContext( DevicePluginAdapter.ContextType.OfflineContext ) == devicePlugin );

                Logger.Write( string.Format( "Remove offline context for {0}", devicePlugin.ProductName ) );

                if ( foundDevicePlugin == null )
                    throw new Exception( "Unable to find an adapter with OfflineContext" );

                foundDevicePlugin.RemoveContext( DevicePluginAdapter.ContextType.OfflineContext );

                Logger.Write( string.Format( "Remove device plugin adapter for {0}", devicePlugin.ProductName ) );
                // The whole adapter leaves the list here, together with any USB or wireless
                // contexts still attached to it.
                DevicePlugins.Remove( foundDevicePlugin );

                if ( DevicePluginRemoved != null )
                    DevicePluginRemoved( foundDevicePlugin );
            }
            else
            {
                throw new Exception( string.Format( "No valid DeviceIdentifier for device plugin {0}", devicePlugin.ProductName ) );
            }

            DumpAdapterContextInfo( "Leaving DevicePluginMergeService.RemovePlugin" );
        }

        /// <summary>
        /// Prefers an existing generated-style serial whose adapter is neither USB nor Bluetooth
        /// connected; otherwise numbers a new one from the count of matches. Example: for "Mouse"
        /// with "Mouse_1_AutoGenerated" still connected, the count is 1 and the result is
        /// "Mouse_2_AutoGenerated"; if that adapter were disconnected, "Mouse_1_AutoGenerated"
        /// would be returned and reused.
        /// </summary>
        string GetFreeDeviceSerialNumber( string productName )
        {
            Logger.Write( string.Format( "Auto generating serial number for {0}.", productName ) );

            // Matching is by the product name plus "_" prefix, so any serial starting that way
            // counts, whether generated or reported.
            var deviceListMatchingProductName = DevicePlugins.Where( d => d.SerialNumber.StartsWith( string.Format( "{0}{1}", productName, "_" ) ) )
                .Select( d => d as DevicePluginAdapter ).ToList();

            // try to reuse a disconnected devices
            string serialNumber = deviceListMatchingProductName.Where( d => (!d.IsBluetoothConnected && !d.IsUsbConnected) ).Select( d => d.SerialNumber ).FirstOrDefault();

            // otherwise create a new serial number
            return serialNumber ?? string.Format( "{0}_{1}_AutoGenerated", productName, deviceListMatchingProductName.Count() + 1 );
        }

        /// <summary>
        /// Logs each adapter's name, serial number and which of the four context kinds it holds;
        /// with an empty list nothing is logged, and the description line is repeated once per
        /// adapter.
        /// </summary>
        void DumpAdapterContextInfo( string description )
        {
            foreach ( var item in DevicePlugins )
            {
                DevicePluginAdapter adapter = item as DevicePluginAdapter;

                Logger.Write( string.Format( "DumpAdapterContextInfo: {0}", description ) );
                Logger.Write( string.Format( "DevicePluginAdapter {0} - {1}", adapter.ProductName, adapter.SerialNumber ) );

                Logger.Write( string.Format( "Offline {0}, Usb {1}, Wireless {2}, WirelessEnabler {3}",
                     adapter.GetContext( DevicePluginAdapter.ContextType.OfflineContext ) == null ? "[ ]" : "[X]",
                     adapter.GetContext( DevicePluginAdapter.ContextType.UsbContext ) == null ? "[ ]" : "[X]",
                     adapter.GetContext( DevicePluginAdapter.ContextType.WirelessContext ) == null ? "[ ]" : "[X]",
                     adapter.GetContext( DevicePluginAdapter.ContextType.WirelessEnablerContext ) == null ? "[ ]" : "[X]"
                                ) );
            }
        }
    }
}
