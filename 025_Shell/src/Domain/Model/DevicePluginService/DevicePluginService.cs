/*
 * Keeps three lists of device plugins (offline, USB HID and wireless child devices) in step with
 * three scanners: a plugin is created when a scanner reports a device and removed when the device
 * goes away. Scanner event handlers don't change state themselves. They post work items to the
 * shared work queue, and every list change and Added/Removed event happens inside such a work
 * item. Initialize must run before any scanner event is handled, because it subscribes the
 * handlers and then adds plugins for devices the scanners already know about. Each add or remove
 * logs a tracked count, and exceptions inside a work item go to the error reporting service
 * instead of being rethrown.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using DevicePluginInterface;
using Shell.Domain.Model.Configuration;
using Shell.Domain.Model.DevicePluginService.Fabrication;
using Shell.Domain.Model.DevicePluginService.Helpers;
using Shell.Domain.Model.ErrorReportingService;
using Shell.Domain.Model.MEFParts;
using Shell.Domain.Model.OfflineDeviceScanner;
using Microsoft.Practices.EnterpriseLibrary.Logging;
using Shell.Domain.Synchronization;
using UsbDeviceInfo;
using UsbDeviceScannerInterface;
using ChildDeviceScannerInterface;

namespace Shell.Domain.Model.DevicePluginService
{
    /// <summary>
    /// Owns the plugin instances in its lists: it creates them through the fabrication factories
    /// and disposes them on removal.
    /// </summary>
    public class DevicePluginService : IDevicePluginService
    {
        /// <summary>
        /// A wireless child device is accepted only when its parent's product id equals one of
        /// these two values. Any other parent is ignored on both connect and disconnect.
        /// </summary>
        internal const int LINK_360_MS_PID = 0xA345;
        internal const int LINK_360_UC_PID = 0xA346;

        readonly IUsbDeviceScanner usbDeviceScanner;
        readonly IOfflineDeviceScanner offlineDeviceScanner;
        readonly IChildDeviceScanner wirelessDeviceScanner;
        readonly IConfiguration configuration;
        readonly IErrorReportingService errorReportingService;
        readonly IMEFParts mefParts;
        readonly IWorkQueue workQueue;

        /// <summary>
        /// These return the live lists, not copies, so what a caller enumerates changes as queued
        /// work items add or remove plugins.
        /// </summary>
        public IEnumerable<IDevicePlugin> OfflineDevicePlugins { get { return offlineDevicePlugins; } }
        public IEnumerable<IDevicePlugin> UsbDevicePlugins { get { return usbDevicePlugins; } }
        public IEnumerable<IDevicePlugin> WirelessDevicePlugins { get { return wirelessDevicePlugins; } }

        List<IDevicePlugin> offlineDevicePlugins;
        List<IDevicePlugin> usbDevicePlugins;
        List<IDevicePlugin> wirelessDevicePlugins;

        /// <summary>
        /// Raised synchronously from the work item. On add this happens after the plugin is in its
        /// list. On remove it happens after the plugin has left its list but before it is disposed.
        /// </summary>
        public event DevicePluginHandler UsbDevicePluginAdded;
        public event DevicePluginHandler UsbDevicePluginRemoved;
        public event DevicePluginHandler OfflineDevicePluginAdded;
        public event DevicePluginHandler OfflineDevicePluginRemoved;
        public event DevicePluginHandler WirelessDevicePluginAdded;
        public event DevicePluginHandler WirelessDevicePluginRemoved;


        /// <summary>
        /// Only stores dependencies and creates empty lists. No scanner is subscribed and no plugin
        /// exists until Initialize's work item has run.
        /// </summary>
        public DevicePluginService(IMEFParts mefParts, IWorkQueue workQueue, IUsbDeviceScanner usbDeviceScanner, IOfflineDeviceScanner offlineDeviceScanner, IChildDeviceScanner wirelessDeviceScanner, IConfiguration configuration, IErrorReportingService errorReportingService)
        {
            this.mefParts = mefParts;
            this.workQueue = workQueue;
            this.offlineDeviceScanner = offlineDeviceScanner;
            this.usbDeviceScanner = usbDeviceScanner;
            this.wirelessDeviceScanner = wirelessDeviceScanner;
            this.configuration = configuration;
            this.errorReportingService = errorReportingService;

            // Init plugin container
            offlineDevicePlugins = new List<IDevicePlugin>();
            usbDevicePlugins = new List<IDevicePlugin>();
            wirelessDevicePlugins = new List<IDevicePlugin>();
        }

        public void Initialize()
        {
            Logger.Write("Starting DevicePluginService");

            // Handlers are subscribed before the current device lists are read, so a device
            // reported in between can reach the add path twice. USB and wireless adds skip a
            // device whose path already has a plugin; offline adds have no such check.
            Action workItem = () =>
            {
                offlineDeviceScanner.DeviceAdded += OnOfflineDeviceAdded;
                offlineDeviceScanner.DeviceRemoved += OnOfflineDeviceRemoved;

                usbDeviceScanner.FenlarioUsbHidDeviceAdded += OnFenlarioHidUsbDeviceAdded;
                usbDeviceScanner.FenlarioUsbHidDeviceRemoved += OnFenlarioHidUsbDeviceRemoved;

                wirelessDeviceScanner.ChildDeviceConnected += OnChildDeviceConnected;
                wirelessDeviceScanner.ChildDeviceDisconnected += OnChildDeviceDisconnected;

                // Known devices are added by calling the inner methods directly, not the On*
                // handlers, because this code already runs as a work item.
                ReadOnlyCollection<OfflineDeviceInfo> offlineDevices = offlineDeviceScanner.OfflineDevices;
                foreach (var deviceInfo in offlineDevices)
                {
                    OfflineDeviceAdded(deviceInfo);
                }
                ReadOnlyCollection<UsbHidDeviceInfo> attachedFenlarioHidDevices = usbDeviceScanner.AttachedFenlarioHidDevices;
                foreach (var deviceInfo in attachedFenlarioHidDevices)
                {
                    FenlarioHidUsbDeviceAdded(deviceInfo);
                }

                ReadOnlyCollection<ChildDeviceInfo> attachedFenlarioChildDevices = wirelessDeviceScanner.ConnectedChildDevices;
                foreach (var deviceInfo in attachedFenlarioChildDevices)
                {
                    ChildDeviceConnected(deviceInfo);
                }
            };

            workQueue.AddWork(workItem);
        }

        /// <summary>
        /// Runs on the caller's thread, not through the work queue. It reapplies the preferred
        /// softphone to each USB plugin currently in the list.
        /// </summary>
        public void SoftphoneIntegrationAddedOrUpdated()
        {
            foreach (var usbDevicePlugin in usbDevicePlugins)
            {
                SoftphoneIntegrationHelper.UpdatePreferredSoftphoneForDevice(usbDevicePlugin, mefParts);
            }
        }

        /// <summary>
        /// Posts the add to the work queue. The closure captures deviceInfo, so the add runs later
        /// with the same object.
        /// </summary>
        void OnFenlarioHidUsbDeviceAdded(UsbHidDeviceInfo deviceInfo)
        {
            Action workItem = () =>
            {
                FenlarioHidUsbDeviceAdded(deviceInfo);
            };
            workQueue.AddWork(workItem);
        }

        void FenlarioHidUsbDeviceAdded(UsbHidDeviceInfo deviceInfo)
        {
            try
            {
                // Takes each USB plugin's Id, keeps only UsbHidDeviceIdentifier ids, and reports a
                // match when deviceInfo contains that id's device path. A plugin whose Id is
                // another identifier type never counts as a duplicate.
                var pluginAlreadyExists = usbDevicePlugins.Select<IDevicePlugin, DeviceIdentifier>(usbDevicePlugin => usbDevicePlugin.Id)
                                                          .OfType<UsbHidDeviceIdentifier>()
                                                          .Any(usbHidDeviceinfo => deviceInfo.ContainsDevicePath(usbHidDeviceinfo.DevicePath));

                if (pluginAlreadyExists)
                {
                    Logger.Write(string.Format("USB device plugin for a {0} with the same USB device path already exists. Skip this plugin.", deviceInfo.Name));
                    return;
                }

                // A null from the factory is logged and nothing is added, so no event is raised
                // and no count is logged.
                var devicePlugin = UsbHidDevicePluginFabrication.Create(mefParts, deviceInfo); // create a new plugin
                if (devicePlugin == null)
                {
                    Logger.Write(string.Format("Could not create device plugin for a {0}. Factory returned null.", deviceInfo.Name));
                    return;
                }
                // A plugin that reports firmware update mode is not added to the list and no Added
                // event is raised for it.
                if (devicePlugin is FirmwareUpdateFeatureInterface.IFirmwareUpdateFeature &&
                    (devicePlugin as FirmwareUpdateFeatureInterface.IFirmwareUpdateFeature).IsInFirmwareUpdateMode)
                {
                    Logger.Write(string.Format("Device ({0} - {1}) detected in firmware update mode.", devicePlugin.ProductName, devicePlugin.SerialNumber));
                    return;
                }
                // The softphone preference and the Xpress protected ids below are set before the
                // plugin is published, so Added handlers already see them.
                SoftphoneIntegrationHelper.UpdatePreferredSoftphoneForDevice(devicePlugin, mefParts);

                Logger.Write(string.Format("Add FenlarioHidDevice Plugin for a {0}", deviceInfo.Name));
                if (configuration.XpressDeployed) { SetXpressProtectedSetting(devicePlugin); }

                usbDevicePlugins.Add(devicePlugin);
                // The Added event fires only after the list contains the plugin, so a handler that
                // reads UsbDevicePlugins finds it there.
                if (UsbDevicePluginAdded != null) { UsbDevicePluginAdded(devicePlugin); }
                TrackAttachedDeviceCount();
            }
            catch (Exception ex)
            {
                // The exception is reported and swallowed, so one failing device does not stop the
                // work queue or later work items.
                errorReportingService.ReportError(ex, "Exception in DevicePluginService.OnFenlarioHidUsbDeviceAdded", false);
            }
        }

        void OnFenlarioHidUsbDeviceRemoved(UsbHidDeviceInfo deviceInfo)
        {
            Action workItem = () =>
            {
                FenlarioHidUsbDeviceRemoved(deviceInfo);
            };
            workQueue.AddWork(workItem);
        }

        void FenlarioHidUsbDeviceRemoved(UsbHidDeviceInfo deviceInfo)
        {
            try
            {
                // Removing from the list inside the foreach works only because the break follows
                // right after. The loop stops at the first plugin whose path matches, so each call
                // removes at most one plugin.
                foreach (var plugin in usbDevicePlugins)
                {
                    var usbHidDevicePluginId = plugin.Id as UsbHidDeviceIdentifier;
                    if (usbHidDevicePluginId != null && deviceInfo.ContainsDevicePath(usbHidDevicePluginId.DevicePath))
                    {
                        Logger.Write(string.Format("Dispose FenlarioHidDevice Plugin for a {0} started", deviceInfo.Name));

                        usbDevicePlugins.Remove(plugin);
                        if (UsbDevicePluginRemoved != null) { UsbDevicePluginRemoved(plugin); }

                        var tempPlugin = plugin; // using a tempPlugin, because a foreach cannot be used in another thread
                        // Disposal runs on a separate task, and this work item does not wait for
                        // it. The plugin has therefore already left the list and the Removed event
                        // has fired when Dispose runs about three seconds later.
                        var task = Task.Factory.StartNew(() =>
                        {
                            var tempPluginName = tempPlugin.ProductName; // save name before disposing
                            Logger.Write(string.Format("Dispose-thread for disposing {0} called", tempPluginName));
                            System.Threading.Thread.Sleep(3000); // wait for the PC to send a LED report command before dispose the plugin
                            tempPlugin.Dispose();
                            Logger.Write(string.Format("Dispose-thread for disposing {0} done", tempPluginName));
                        });
                        // Runs only if the disposal task faults. It logs the first inner exception
                        // of the task's AggregateException, so disposal errors never reach the
                        // error reporting service.
                        task.ContinueWith((o) =>
                        {
                            if (o.Exception != null)
                            {
                                Logger.Write(string.Format("Dispose-thread exception: {0}", o.Exception.InnerException)); // Print exception
                            }
                        }, TaskContinuationOptions.OnlyOnFaulted);

                        Logger.Write(string.Format("Dispose FenlarioHidDevice Plugin for a {0} done", deviceInfo.Name));
                        break;
                    }
                }

                // Logged whether or not a plugin matched. The value is the list count after any
                // removal.
                TrackAttachedDeviceCount();
            }
            catch (Exception ex)
            {
                errorReportingService.ReportError(ex, "Exception in DevicePluginService.OnFenlarioHidUsbDeviceRemoved", false);
            }
        }

        void OnChildDeviceConnected(ChildDeviceInfo deviceInfo)
        {
            Action workItem = () =>
            {
                ChildDeviceConnected(deviceInfo);
            };
            workQueue.AddWork(workItem);
        }

        void ChildDeviceConnected(ChildDeviceInfo deviceInfo)
        {
            try
            {
                // Child devices under any other parent product id are dropped silently, with no
                // log entry.
                if (deviceInfo.ParentDeviceProductId != LINK_360_UC_PID && deviceInfo.ParentDeviceProductId != LINK_360_MS_PID)
                {
                    return;
                }

                // At most one wireless plugin exists per parent USB device path. Ids are compared
                // with ==, and only ChildDeviceIdentifier ids take part.
                var pluginAlreadyExists = wirelessDevicePlugins.Select<IDevicePlugin, DeviceIdentifier>(wirelessDevicePlugin => wirelessDevicePlugin.Id)
                                                               .OfType<ChildDeviceIdentifier>()
                                                               .Any(childDeviceInfo => childDeviceInfo.ParentDeviceUsbDevicePath == deviceInfo.ParentDeviceUsbDevicePath);
                if (pluginAlreadyExists)
                {
                    Logger.Write(string.Format("Wireless device plugin for a {0} with the same parent USB device path already exists. Skip this plugin.", deviceInfo.ChildDeviceName));
                    return;
                }

                // This check applies only when the child supports the protocol and both type
                // values are present. The argument 1 to GetValueOrDefault is never used, because
                // HasValue was already checked. For example, major 0 and sub 3 passes, while major
                // 0 and sub 0 throws. The throw is caught below and reported, and no plugin is
                // created.
                if (deviceInfo.ChildDeviceSupportsGnProtocol == true)
                {
                    if (deviceInfo.ChildDeviceMajorType.HasValue == true && deviceInfo.ChildDeviceSubType.HasValue == true )
                    {
                        if ((deviceInfo.ChildDeviceMajorType.GetValueOrDefault(1) == 0) && (deviceInfo.ChildDeviceSubType.GetValueOrDefault(1) == 0))
                        {
                            throw new Exception(string.Format("ChildDeviceConnected: Both ChildDeviceMajorType and ChildDeviceSubType are zero for {0}", deviceInfo.ChildDeviceName));
                        }
                    }
                }

                var devicePlugin = WirelessDevicePluginFabrication.Create(mefParts, deviceInfo); // create a new plugin

                Logger.Write(string.Format("Add Wireless Device Plugin for a {0}", deviceInfo.ChildDeviceName));

                // As with USB plugins, protected ids are set before the plugin enters the list and
                // before the Added event fires.
                if (configuration.XpressDeployed) { SetXpressProtectedSetting(devicePlugin); }
                wirelessDevicePlugins.Add(devicePlugin);
                if (WirelessDevicePluginAdded != null) { WirelessDevicePluginAdded(devicePlugin); }
                TrackAttachedWirelessDeviceCount();
            }
            catch (Exception ex)
            {
                errorReportingService.ReportError(ex, "Exception in DevicePluginService.OnChildDeviceConnected", false);
            }
        }

        void OnChildDeviceDisconnected(ChildDeviceInfo deviceInfo)
        {
            // Unlike connect, which filters inside the work item, disconnect filters the product
            // id before queueing. Disconnects from other parents therefore never reach the work
            // queue.
            if (deviceInfo.ParentDeviceProductId != LINK_360_UC_PID && deviceInfo.ParentDeviceProductId != LINK_360_MS_PID)
            {
                return;
            }

            Action workItem = () =>
            {
                ChildDeviceDisconnected(deviceInfo);
            };
            workQueue.AddWork(workItem);
        }

        void ChildDeviceDisconnected(ChildDeviceInfo deviceInfo)
        {
            try
            {
                // Matches on the parent USB device path, the same key used for the duplicate check
                // on connect. Removal comes before Dispose, and Dispose runs synchronously inside
                // this work item, right after the Removed event.
                foreach (var plugin in wirelessDevicePlugins)
                {
                    var childDevicePluginId = plugin.Id as ChildDeviceIdentifier;
                    if (childDevicePluginId != null && childDevicePluginId.ParentDeviceUsbDevicePath == deviceInfo.ParentDeviceUsbDevicePath)
                    {
                        Logger.Write(string.Format("Dispose Wireless Device Plugin for a {0}", deviceInfo.ChildDeviceName));

                        wirelessDevicePlugins.Remove(plugin);
                        if (WirelessDevicePluginRemoved != null) { WirelessDevicePluginRemoved(plugin); }

                        plugin.Dispose();
                        break;
                    }
                }

                TrackAttachedWirelessDeviceCount();
            }
            catch (Exception ex)
            {
                errorReportingService.ReportError(ex, "Exception in DevicePluginService.OnChildDeviceDisconnected", false);
            }
        }

        void OnOfflineDeviceAdded(OfflineDeviceInfo deviceInfo)
        {
            Action workItem = () =>
            {
                OfflineDeviceAdded(deviceInfo);
            };
            workQueue.AddWork(workItem);
        }

        /// <summary>
        /// There is no duplicate check here, so each add report for an offline device puts another
        /// plugin in the list.
        /// </summary>
        void OfflineDeviceAdded(OfflineDeviceInfo deviceInfo)
        {
            try
            {
                var devicePlugin = OfflineDevicePluginFabrication.Create(mefParts, deviceInfo); // create a new plugin

                Logger.Write(string.Format("Add OfflineDevice Plugin for a {0}", deviceInfo.ProductName));

                offlineDevicePlugins.Add(devicePlugin);
                if (OfflineDevicePluginAdded != null) { OfflineDevicePluginAdded(devicePlugin); }
                TrackOfflineDeviceCount();
            }
            catch (Exception ex)
            {
                errorReportingService.ReportError(ex, "Exception in DevicePluginService.OnOfflineDeviceAdded", false);
            }
        }

        void OnOfflineDeviceRemoved(OfflineDeviceInfo deviceInfo)
        {
            Action workItem = () =>
            {
                OfflineDeviceRemoved(deviceInfo);
            };
            workQueue.AddWork(workItem);
        }

        /// <summary>
        /// Offline plugins are matched by serial number, not by device path. Only the first match
        /// is removed and disposed.
        /// </summary>
        void OfflineDeviceRemoved(OfflineDeviceInfo deviceInfo)
        {
            try
            {
                foreach (var plugin in offlineDevicePlugins)
                {
                    var offlineDevicePluginId = plugin.Id as OfflineDeviceIdentifier;
                    if (offlineDevicePluginId != null && offlineDevicePluginId.SerialNumber == deviceInfo.SerialNumber)
                    {
                        Logger.Write(string.Format("Dispose OfflineDevice Plugin for a {0}", deviceInfo.ProductName));

                        offlineDevicePlugins.Remove(plugin);
                        if (OfflineDevicePluginRemoved != null) { OfflineDevicePluginRemoved(plugin); }

                        plugin.Dispose();
                        break;
                    }
                }
                TrackOfflineDeviceCount();
            }
            catch (Exception ex)
            {
                errorReportingService.ReportError(ex, "Exception in DevicePluginService.OnOfflineDeviceRemoved", false);
            }
        }

        /// <summary>
        /// Replaces the plugin's ProtectedParameterIds with whatever the Xpress helper returns for
        /// this plugin. It is called only when the configuration reports Xpress as deployed.
        /// </summary>
        static void SetXpressProtectedSetting(IDevicePlugin devicePlugin)
        {
            var protectedIds = XpressConfigurationReaderHelper.GetProtectedIds(devicePlugin);
            devicePlugin.ProtectedParameterIds = protectedIds;
        }

        /// <summary>
        /// Writes the count under the "RI" category only when it is nonzero. Removing the last
        /// offline device leaves a count of 0, so no line is logged for that removal.
        /// </summary>
        void TrackOfflineDeviceCount()
        {
            int offlineDevices = offlineDevicePlugins.Count;
            if (offlineDevices != 0)
            {
                Logger.Write(string.Format("[TrackValue:Offline Devices.Count,{0}]", offlineDevices), "RI");
            }
        }
        
        /// <summary>
        /// Same rule for USB plugins: after the only attached device is removed, the count is 0 and
        /// nothing is written.
        /// </summary>
        void TrackAttachedDeviceCount()
        {
            int usbDevices = usbDevicePlugins.Count;
            if (usbDevices != 0)
            {
                Logger.Write(string.Format("[TrackValue:Attached USB Devices.Count,{0}]", usbDevices), "RI");
            }
        }

        /// <summary>
        /// Same rule for wireless plugins. This also runs after a disconnect that matched no
        /// plugin.
        /// </summary>
        void TrackAttachedWirelessDeviceCount()
        {
            int wirelessDevices = wirelessDevicePlugins.Count;
            if (wirelessDevices != 0)
            {
                Logger.Write(string.Format("[TrackValue:Attached Wireless Devices.Count,{0}]", wirelessDevices), "RI");
            }       
        }
    }
}
