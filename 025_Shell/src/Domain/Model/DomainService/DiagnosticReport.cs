/*
 * Builds a diagnostic zip archive at the path in the bag by gathering several text reports and
 * adding each as a separate entry through ZipPackaging. The sections are written in order:
 * application and configuration details with the loaded assemblies, one block per device plugin,
 * one line per softphone integration, every file in the application's data folder, operating
 * system information and installed software. Every write targets the same bag.FileName, so any
 * existing file is deleted first and each later call adds to the archive built so far.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Shell.Domain.DataTransferObjects;
using Shell.Domain.Model.Configuration;
using Shell.Domain.Model.DevicePluginMergeService;
using Shell.Domain.Model.SoftphoneIntegrationService;
using Shell.Foundation;
using DevicePluginInterface;
using Shell.Technical_Services;


namespace Shell.Domain.Model.DomainService
{
    /// <summary>
    /// DiagnosticReport
    /// </summary>
    /// <purpose> A container to create the diagnostic report which can be attached in a mail.</purpose>
    [ExcludeFromCodeCoverage]
    internal static class DiagnosticReport
    {
        public static void Create(RequestSaveDiagnosticReportMessageBag bag, IConfiguration configuration,
                IDevicePluginMergeService devicePluginMergeService, ISoftphoneIntegrationService softphoneIntegrationService)
        {
            // Delete file if it exists.
            if (File.Exists(bag.FileName))
            {
                // Every later call writes into this same file name, so removing an older file
                // first keeps its content out of this report.
                File.Delete(bag.FileName);
            }

            // Blank entries become empty lines once the list is joined with newlines, separating
            // the groups. The timestamp uses the round-trip "O" format with a fixed en-US culture,
            // so it reads the same on any machine. The working set is the process's physical
            // memory in bytes.
            var applicationInfo = new List<string>
            {
                string.Format("{0}", DateTime.Now.ToString("O", CultureInfo.CreateSpecificCulture("en-US"))),
                string.Empty,
                string.Format("{0} version {1}",
                            Assembly.GetExecutingAssembly().CodeBase,
                            Assembly.GetExecutingAssembly().GetName().Version),
                string.Empty,
                string.Format("Setting EnablePresence: {0}", configuration.EnablePresence),
                string.Format("Setting ShowDashboard: {0}", configuration.ShowDashboard),
                string.Format("Setting AutoCheckForUpdates: {0}", configuration.AutoCheckForUpdates),
                string.Empty,
                string.Format("Working Set: {0} bytes", System.Environment.WorkingSet),
                string.Empty,
                string.Format("Application Data Folder: {0}{1}",
                    System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), @"\Fenlario\Direct"),
                string.Empty
            };

            // Add the list of loaded assemblies to the applicationInfo list
            applicationInfo.AddRange(LoadedAssemblies.GetList());

            // Entries passed with @".\" are placed at the archive's root.
            ZipPackaging.AddTextFileToZip(bag.FileName, "RalmeVex.txt",
                    string.Join(System.Environment.NewLine, applicationInfo), @".\");

            // One block of lines per plugin, each ending with an empty line that separates it from
            // the next device.
            var devicesInfo = new List<string>();

            foreach (var devicePlugin in devicePluginMergeService.DevicePlugins)
            {
                devicesInfo.Add(devicePlugin.ProductName);

                // Zero means no product ID is known, and the check below then omits the line.
                var productId = 0;
                if (devicePlugin.Id is UsbHidDeviceIdentifier)
                {
                    // The HID case reads ProductId through the UsbDeviceIdentifier cast, just like
                    // the plain USB case.
                    productId = ((UsbDeviceIdentifier)devicePlugin.Id).ProductId;
                }
                else if (devicePlugin.Id is UsbDeviceIdentifier)
                {
                    productId = ((UsbDeviceIdentifier)devicePlugin.Id).ProductId;
                }
                else if (devicePlugin.Id is OfflineDeviceIdentifier)
                {
                    // A null ProductId leaves productId at 0, so offline devices without an ID get
                    // no product line.
                    if (((OfflineDeviceIdentifier)devicePlugin.Id).ProductId != null)
                    {
                        productId = ((OfflineDeviceIdentifier)devicePlugin.Id).ProductId.GetValueOrDefault(0);
                    }
                }

                if (productId != 0)
                {
                    // X04 gives at least four uppercase hex digits, e.g. 1234 becomes 0x04D2.
                    devicesInfo.Add(string.Format("USB Product ID: 0x{0:X04}", productId));
                }

                // The serial number is only read when the plugin reports support for it.
                if (devicePlugin.SupportsSerialNumber)
                {
                    devicesInfo.Add(string.Format("Serial number: {0}", devicePlugin.SerialNumber));
                }

                devicesInfo.Add(string.Format("Firmware version: {0}", devicePlugin.FirmwareVersion));
                devicesInfo.Add(string.Format("USB connected: {0}", (devicePlugin.IsUsbConnected ? "Yes" : "No")));
                devicesInfo.Add(string.Format("Bluetooth connected: {0}",
                        (devicePlugin.IsBluetoothConnected ? "Yes" : "No")));

                // The softphone support line appears only for USB-connected devices, not for
                // Bluetooth-only ones.
                if (devicePlugin.IsUsbConnected)
                {
                    devicesInfo.Add(string.Format("Supports softphone integration: {0}",
                            (devicePlugin.SupportsSoftphoneIntegration ? "Yes" : "No")));
                }

                // The cast is unchecked: a plugin that does not implement IDiagnosticsDataFeature
                // throws InvalidCastException here and stops the whole report. A null or empty
                // list adds no heading.
                var diagnosticsData = ((DiagnosticsDataFeatureInterface.IDiagnosticsDataFeature)devicePlugin).DiagnosticsData;
                if (diagnosticsData != null && diagnosticsData.Count > 0)
                {
                    devicesInfo.Add("Plugin diagnostics data:");
                    foreach (var diagnostics in diagnosticsData)
                    {
                        devicesInfo.Add(diagnostics);
                    }
                }

                // Add settings from plugin settings
                foreach (var settingsGroup in devicePlugin.Settings.SettingsGroups)
                {
                    // Each settings group is written as a bracketed header followed by its
                    // settings as "name = value" lines.
                    devicesInfo.Add(string.Format("[{0}]", settingsGroup.Name));
                    foreach (var setting in settingsGroup.Settings)
                    {
                        // These checks are independent ifs, not else-ifs; a setting whose value
                        // matches none of the five types produces no line at all.
                        if (setting.Value is DevicePluginInterface.Settings.BoolSettingValue)
                        {
                            devicesInfo.Add(string.Format("{0} = {1}", setting.Name,
                                    (((DevicePluginInterface.Settings.BoolSettingValue)setting.Value).Value)));
                        }

                        if (setting.Value is DevicePluginInterface.Settings.ListSettingValue)
                        {
                            devicesInfo.Add(string.Format("{0} = {1}", setting.Name,
                                    (((DevicePluginInterface.Settings.ListSettingValue)setting.Value).Value)));
                        }

                        // Static text settings expose Text rather than Value, and buttons expose
                        // ButtonText, so each type is read through its own property.
                        if (setting.Value is DevicePluginInterface.Settings.StaticTextSettingValue)
                        {
                            devicesInfo.Add(string.Format("{0} = {1}", setting.Name,
                                    (((DevicePluginInterface.Settings.StaticTextSettingValue)setting.Value).Text)));
                        }

                        if (setting.Value is DevicePluginInterface.Settings.TextSettingValue)
                        {
                            devicesInfo.Add(string.Format("{0} = {1}", setting.Name,
                                (((DevicePluginInterface.Settings.TextSettingValue)setting.Value).Value)));
                        }

                        if (setting.Value is DevicePluginInterface.Settings.ButtonSettingValue)
                        {
                            devicesInfo.Add(string.Format("{0} = {1}", setting.Name,
                                (((DevicePluginInterface.Settings.ButtonSettingValue)setting.Value).ButtonText)));
                        }
                    }
                }
                // Empty separator line closing this device's block.
                devicesInfo.Add(string.Empty);
            }
            // With no plugins the Devices.txt entry is still written, but empty.
            ZipPackaging.AddTextFileToZip(bag.FileName, "Devices.txt", string.Join(System.Environment.NewLine, devicesInfo), @".\");

            // Create list of softphone integration info
            var signalingAppInfo = softphoneIntegrationService.GetClonedIntegrationDataModels().Select(model =>
                                   string.Format("{0}, Id:{1}, {2}{3}, {4}{5}", model.SoftphoneName, model.Id,
                                                model.State.Connected ? "Ready" : "Not ready",
                                                !string.IsNullOrEmpty(model.State.Information) ? ", " + model.State.Information : string.Empty,
                                                "SupportsAudioInputDevice: " + (model.SupportsAudioInputDevice ? "True" : "False"),
                                                model.SupportsAudioInputDevice
                                                    ? (model.AudioInputDevice != null ? ", " + model.AudioInputDevice :
                                                                                                            ", No audio input reported") : string.Empty)).ToList();
            // Save zip files
            ZipPackaging.AddTextFileToZip(bag.FileName, "SoftphoneIntegrations.txt", string.Join(System.Environment.NewLine, signalingAppInfo), @".\");
            
            // Add all the files from appdata directory to Zip file
            string[] filesPathInAppData = Directory.GetFiles(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData) + @"\Fenlario\Direct\");
            
            // Directory.GetFiles without a search option returns only the folder's top-level
            // files, so subfolders are not included. If the folder is missing it throws
            // DirectoryNotFoundException and the remaining entries are not written. Each file goes
            // under an AppData folder inside the archive.
            foreach (string filePath in filesPathInAppData)
            {
                ZipPackaging.AddFileToZip(bag.FileName, filePath, @".\AppData\");
            }
            // OsInformation and InstalledSoftware each return lines that are joined into their own
            // root-level text entry, written last.
            var osInfo = string.Join(System.Environment.NewLine, OsInformation.GetList());
            ZipPackaging.AddTextFileToZip(bag.FileName, "OsInformation.txt", osInfo, @".\");

            var installedSoftware = string.Join(System.Environment.NewLine, InstalledSoftware.GetList());
            ZipPackaging.AddTextFileToZip(bag.FileName, "InstalledSoftware.txt", installedSoftware, @".\");
        }
    }
}
