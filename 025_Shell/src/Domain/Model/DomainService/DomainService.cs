/*
 * Handles request messages that arrive through the mediator and reacts to events from the plugin
 * merge, softphone integration, configuration and update-check services, answering with outgoing
 * message bags. Request handlers find their target by comparing the bag's Id with each merged
 * plugin's hash code. Most of them wrap their work in a closure for the work queue, and failures
 * become error bags sent back through the mediator plus a call to the error reporting service.
 * Device changes lead to CreateDomainModelAndNotifyColleagues, which builds a device data model
 * and publishes a deep copy. The list of plugin ids whose settings are being read is shared, under
 * a lock, between the settings-read job and that builder, which sends such plugins' settings
 * disabled.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using System.ComponentModel;
using System.Reflection;
using DevicePluginInterface;
using CommunicationLinkFeatureInterface;
using DockableHeadsetFeatureInterface;
using BluetoothDongleFeatureInterface;
using BatteryStatusFeatureInterface;
using ConnectedHeadsetFeatureInterface;
using DeviceSettingTypes.FilePickerSettingValue;
using Shell.Domain.DataTransferObjects;
using Shell.Domain.Model.DevicePluginMergeService;
using Shell.Domain.Model.DevicePluginService;
using Shell.Domain.Model.Configuration;
using Shell.Domain.Model.SoftphoneIntegrationService;
using Shell.Domain.Model.Environment;
using Shell.Domain.Model.ErrorReportingService;
using Shell.Domain.Model.CheckForUpdateService;
using Shell.Domain.Synchronization;
using Shell.Domain.Types;
using Shell.Domain.Types.DeviceSettings;
using Shell.Domain.Model.Configuration.DataTransferObjecs;
using Microsoft.Practices.EnterpriseLibrary.Logging;
using Shell.Technical_Services;
using Shell.Technical_Services.Messaging;

namespace Shell.Domain.Model.DomainService
{
    /// <summary>
    /// Registered with the mediator for its whole lifetime. Most handlers queue a closure, so
    /// fields and bag values are read when the job runs rather than when the message arrives; a few
    /// answer directly on the calling thread or start a thread-pool task.
    /// </summary>
    public class DomainService : IDomainService
    {
        #region Members

        /// <summary>
        /// Receives the closures built by most handlers and by
        /// UpdateAllDomainModelsAndNotifyColleages; RequestExitApplication stops it just before
        /// asking the environment to exit.
        /// </summary>
        private readonly IWorkQueue workQueue;
        /// <summary>
        /// Hash codes of plugins whose settings RequestSettingRead is reading from the device. It
        /// is guarded by locking the list itself, and CreateDomainModelAndNotifyColleagues checks
        /// it to send those plugins' settings disabled. Contains is tested before Add, so an id is
        /// stored at most once.
        /// </summary>
        private readonly List<int> loadingSettingsPluginIds = new List<int>();

        /// <summary>
        /// Used to publish every outgoing bag and to register and unregister this instance as a
        /// message sink.
        /// </summary>
        private IMediatorFacade mediatorFacade;
        private readonly ISoftphoneIntegrationService softphoneIntegrationService;
        private readonly IDevicePluginMergeService devicePluginMergeService;
        private readonly IDevicePluginService devicePluginService;
        private readonly ICheckForUpdateService checkForUpdateService;
        private readonly IConfiguration configuration;
        private readonly IEnvironment environment;
        private readonly IErrorReportingService errorReportingService;
        /// <summary>
        /// Set by the first RequestDirectUpdateInfoMessageBag that gets past the
        /// AutoCheckForUpdates test; the installed-version comparison in that handler runs only for
        /// that one request.
        /// </summary>
        private bool initialDirectUpdateInfoRequestReceived;
        /// <summary>
        /// Lets RequestExitApplication start its shutdown sequence only once; later exit requests
        /// return at once.
        /// </summary>
        private bool shutdownInProgress;
        #endregion

        #region Public

        /// <summary>
        /// Stores the services, subscribes to their events and registers with the mediator last, so
        /// the event handlers are attached by the time the message sinks become reachable.
        /// </summary>
        public DomainService(IWorkQueue workQueue
                                , IMediatorFacade mediatorFacade
                                , IDevicePluginMergeService devicePluginMergeService
                                , ISoftphoneIntegrationService softphoneIntegrationService
                                , IDevicePluginService devicePluginService
                                , ICheckForUpdateService checkForUpdateService
                                , IConfiguration configuration
                                , IEnvironment environment
                                , IErrorReportingService errorReportingService)
        {
            this.workQueue = workQueue;
            this.mediatorFacade = mediatorFacade;
            this.devicePluginMergeService = devicePluginMergeService;
            this.softphoneIntegrationService = softphoneIntegrationService;
            this.devicePluginService = devicePluginService;
            this.checkForUpdateService = checkForUpdateService;
            this.configuration = configuration;
            this.environment = environment;
            this.errorReportingService = errorReportingService;

            // A virgin addition triggers a fresh update check. The other three merge events keep
            // the published device data models in step with the merged plugin set.
            this.devicePluginMergeService.VirginDevicePluginAdded += VirginMergedDevicePluginAdded;
            this.devicePluginMergeService.DevicePluginAdded += MergedDevicePluginAdded;
            this.devicePluginMergeService.DevicePluginUpdated += DevicePluginUpdated;
            this.devicePluginMergeService.DevicePluginRemoved += MergedDevicePluginRemoved;

            // A softphone integration change republishes every plugin's model, because each model
            // is built with cloned integration data models.
            this.softphoneIntegrationService.SoftphoneIntegrationChanged += SoftphoneIntegrationChanged;

            // Configuration changes are forwarded as an UpdateConfigurationMessageBag, preceded by
            // update info when an update is known.
            this.configuration.ConfigurationChanged += OnConfigurationChanged;

            // Application completion has an empty handler. Firmware completion publishes the
            // combined product update infos. Timer expiry starts a new background check.
            this.checkForUpdateService.CheckForApplicationUpdatesComplete += OnCheckForApplicationUpdatesComplete;
            this.checkForUpdateService.CheckForDeviceFirmwareUpdatesComplete += OnCheckForDeviceFirmwareUpdatesComplete;
            this.checkForUpdateService.CheckForUpdatesTimerExpired += OnCheckForUpdatesTimerExpired;

            // Makes the methods marked MediatorMessageSink reachable under the message names given
            // in their attributes.
            this.mediatorFacade.Register(this);
        }

        ~DomainService()
        {
            // Detaches this instance from the mediator when it is collected.
            this.mediatorFacade.Unregister(this);
        }

        #endregion

        #region Handle Messages from Employees

        /// <summary>
        /// Loads bag.FileName into the plugin whose hash code equals bag.Id, as a queued job. If no
        /// plugin matches, the loop body never runs and nothing is reported; if several match, the
        /// break means only the first in DevicePlugins order is used. Any exception becomes a
        /// critical end-user error tagged with bag.Id.
        /// </summary>
        [MediatorMessageSink("RequestLoadSettingsConfigurationMessageBag")]
        private void RequestLoadSettingsConfiguration(RequestLoadSettingsConfigurationMessageBag bag)
        {
            Action job = () => {
                try
                {
                    foreach (IDevicePluginAdapter devicePlugin in devicePluginMergeService.DevicePlugins.Where(devicePlugin => bag.Id == devicePlugin.GetHashCode()))
                    {
                        DeviceSettingsConfiguration.Load(bag.FileName, devicePlugin);
                        break;
                    }
                }
                catch (Exception e)
                {
                    // Id carries the device's hash-code id so the receiver can tie the error to
                    // that device. The caught exception travels with the bag.
                    ReportEndUserErrorMessageBag endUserErrorMessageBag = new ReportEndUserErrorMessageBag()
                    {
                        Id = bag.Id,
                        Error = new ErrorItem()
                        {
                            Critical = true,
                            DateTime = DateTime.Now,
                            Title = "No compatible settings in file",
                            Description = "The file does not contain any settings for this device.",
                            Exception = e
                        }
                    };
                    mediatorFacade.NotifyColleagues("ReportEndUserErrorMessageBag", endUserErrorMessageBag);
                    // The end-user bag is sent first; the exception then goes to the error
                    // reporting service under this handler's name.
                    errorReportingService.ReportError(e, "RequestLoadSettingsConfiguration");
                }
            };

            workQueue.AddWork(job);
        }


        /// <summary>
        /// Same lookup and queueing as the load handler, but writes the matching plugin's current
        /// settings to bag.FileName. A failing write, such as a locked file, is reported as a
        /// critical end-user error.
        /// </summary>
        [MediatorMessageSink("RequestSaveSettingsConfigurationMessageBag")]
        private void RequestSaveSettingsConfiguration(RequestSaveSettingsConfigurationMessageBag bag)
        {
            Action job = () => {
                try
                {
                    foreach (IDevicePluginAdapter devicePlugin in devicePluginMergeService.DevicePlugins.Where(devicePlugin => bag.Id == devicePlugin.GetHashCode()))
                    {
                        DeviceSettingsConfiguration.Save(bag.FileName, devicePlugin);
                        break;
                    }
                }
                catch (Exception e)
                {
                    ReportEndUserErrorMessageBag endUserErrorMessageBag = new ReportEndUserErrorMessageBag()
                    {
                        Id = bag.Id,
                        Error = new ErrorItem()
                        {
                            Critical = true,
                            DateTime = DateTime.Now,
                            Title = "Unable to save configuration file",
                            Description = "It was not possible to save the device settings configuration file." +
                                          " Please make sure the file is not being used by other software.",
                            Exception = e
                        }
                    };
                    mediatorFacade.NotifyColleagues("ReportEndUserErrorMessageBag", endUserErrorMessageBag);
                    errorReportingService.ReportError(e, "RequestSaveSettingsConfiguration");
                }
            };

            workQueue.AddWork(job);
        }


        /// <summary>
        /// Replies with application update info, but only while AutoCheckForUpdates is on.
        /// Otherwise the request is dropped with no reply, and the first-request flag stays unset
        /// for a later request.
        /// </summary>
        [MediatorMessageSink("RequestDirectUpdateInfoMessageBag")]
        private void RequestDirectUpdateInfoMessageBag(RequestDirectUpdateInfoMessageBag bag)
        {
            if (!this.configuration.AutoCheckForUpdates)
            {
                return;
            }

            // Only on the first request is a stored "update available" entry compared with the
            // running assembly's version, so that a manual upgrade clears the entry.
            if (this.initialDirectUpdateInfoRequestReceived == false)
            {
                this.initialDirectUpdateInfoRequestReceived = true;

                if (this.configuration.DirectUpdateInfo.IsUpdateAvailable == true &&
                    this.configuration.DirectUpdateInfo.LatestVersion != null)
                {
                    // Check if the application has manually been updated from a previous version.
                    // If so, save update info that this application is now up to date.

                    Version version = Assembly.GetExecutingAssembly().GetName().Version;
                    if (version.CompareTo(this.configuration.DirectUpdateInfo.LatestVersion) >= 0)
                    {
                        // Notify application that application is up to date:
                        UpdateDirectUpdateInfoMessageBag directUpdateInfoMessageBag = new UpdateDirectUpdateInfoMessageBag()
                        {
                            ProductInfo = new ProductUpdateInfo()
                            {
                                IsUpdateAvailable = false,
                                    ProductName = this.configuration.ProductName,
                                    CanUpdate = true
                            }
                        };
                        // Receivers are told that no update is available before the stored info is
                        // overwritten.
                        this.mediatorFacade.NotifyColleagues(
                            "UpdateDirectUpdateInfoMessageBag",
                            directUpdateInfoMessageBag);

                        // Update configured Direct update info:
                        DirectUpdateInfoDto directUpdateInfoDto = new DirectUpdateInfoDto()
                        {
                            IsUpdateAvailable = false,
                                LatestVersion = this.configuration.DirectUpdateInfo.LatestVersion,
                                DownloadUrl = this.configuration.DirectUpdateInfo.DownloadUrl,
                                ReleaseNoteUrl = this.configuration.DirectUpdateInfo.ReleaseNoteUrl,
                                LastCheckUtc = this.configuration.DirectUpdateInfo.LastCheckUtc
                        };

                        this.configuration.SaveDirectUpdateInfo(directUpdateInfoDto);
                        // Returning here skips the general reply, so only the not-available bag is
                        // sent for this request.
                        return;
                    }
                }
            }

            // Reached on every later request, and on the first one when no stored update was found
            // to be installed; the reply is built from the stored configuration.
            UpdateDirectUpdateInfoMessageBag bagDirectUpdateInfo = new UpdateDirectUpdateInfoMessageBag()
            {
                // The version of the Direct checked with remote may not be the currently local Direct version
                ProductInfo = UpdateInfoBuilder.BuildApplicationProductInfo(this.configuration)
            };

            this.mediatorFacade.NotifyColleagues("UpdateDirectUpdateInfoMessageBag", bagDirectUpdateInfo);
        }

        /// <summary>
        /// User-requested update check. When no network interface is up it replies at once with an
        /// error bag. Otherwise it starts both checks on a thread-pool task with true as their
        /// first argument.
        /// </summary>
        [MediatorMessageSink("RequestCheckForUpdatesMessageBag")]
        private void RequestCheckForUpdatesMessageBag(RequestCheckForUpdatesMessageBag bag)
        {
            // GetIsNetworkAvailable only reports whether some network interface is up; it does not
            // test whether any host can be reached.
            if (!NetworkInterface.GetIsNetworkAvailable())
            {
                Logger.Write("RequestCheckForUpdatesMessageBag handler: No network connection is available");

                ReportCheckForUpdatesErrorMessageBag reportCheckForUpdatesErrorMessageBag = new ReportCheckForUpdatesErrorMessageBag()
                {
                    Error = new ErrorItem()
                    {
                        Critical = true,
                        DateTime = DateTime.Now,
                        Title = "Unable to check for updates",
                        Description = "A network connection is currently not available.",
                        Exception = null
                    }
                };

                this.mediatorFacade.NotifyColleagues("ReportCheckForUpdatesErrorMessageBag", reportCheckForUpdatesErrorMessageBag);

                return;
            }

            // The application check finishes before the firmware check starts, because both run in
            // order inside one task. This handler ignores what the calls return and relies on the
            // completion events subscribed in the constructor.
            Task.Factory.StartNew(() =>
            {
                this.checkForUpdateService.CheckForApplicationUpdates(true, this.devicePluginService);

                this.checkForUpdateService.CheckForDeviceFirmwareUpdates(
                    true,
                    this.devicePluginService,
                    this.devicePluginMergeService);
            });
        }

        /// <summary>
        /// Opens the stored DownloadUrl in the browser as a queued job. A null DownloadUrl throws
        /// in ToString, and that, like a failed browser launch, is reported as a critical error bag
        /// with no device Id.
        /// </summary>
        [MediatorMessageSink("RequestStartDirectUpdateProcedureMessageBag")]
        private void RequestStartDirectUpdateProcedureMessageBag(RequestStartDirectUpdateProcedureMessageBag bag)
        {
            Action job = () =>
            {
                try
                {
                    DirectUpdateInfoDto directUpdateInfoDto = this.configuration.DirectUpdateInfo;
                    this.environment.OpenBrowser(directUpdateInfoDto.DownloadUrl.ToString());
                }
                catch (Exception e)
                {
                    ReportStartDirectUpdateProcedureErrorMessageBag errorMessageBag = new ReportStartDirectUpdateProcedureErrorMessageBag()
                    {
                        Error = new ErrorItem()
                        {
                            Critical = true,
                            DateTime = DateTime.Now,
                            Title = "Unable to launch default web browser",
                            Description = "It was not possible to launch the default web browser.",
                            Exception = e
                        }
                    };
                    mediatorFacade.NotifyColleagues("ReportStartDirectUpdateProcedureErrorMessageBag", errorMessageBag);
                    // The extra true argument is passed to ReportError here, as in the other
                    // browser and settings-change handlers; the load and save handlers omit it.
                    errorReportingService.ReportError(e, "RequestStartDirectUpdateProcedureMessageBag", true);
                }
            };

            workQueue.AddWork(job);
        }


        /// <summary>
        /// Same as the download handler, but opens ReleaseNoteUrl, and reports failures under its
        /// own error bag name.
        /// </summary>
        [MediatorMessageSink("RequestShowDirectReleaseNoteMessageBag")]
        private void RequestShowDirectReleaseNoteMessageBag(RequestShowDirectReleaseNoteMessageBag bag)
        {
            Action job = () =>
            {
                try
                {
                    DirectUpdateInfoDto directUpdateInfoDto = this.configuration.DirectUpdateInfo;
                    this.environment.OpenBrowser(directUpdateInfoDto.ReleaseNoteUrl.ToString());
                }
                catch (Exception e)
                {
                    ReportShowDirectReleaseNoteErrorMessageBag errorMessageBag = new ReportShowDirectReleaseNoteErrorMessageBag()
                    {
                        Error = new ErrorItem()
                        {
                            Critical = true,
                            DateTime = DateTime.Now,
                            Title = "Unable to launch default web browser",
                            Description = "It was not possible to launch the default web browser.",
                            Exception = e
                        }
                    };
                    mediatorFacade.NotifyColleagues("ReportShowDirectReleaseNoteErrorMessageBag", errorMessageBag);
                    errorReportingService.ReportError(e, "RequestShowDirectReleaseNoteMessageBag", true);
                }
            };

            workQueue.AddWork(job);
        }


        /// <summary>
        /// Builds the diagnostic report from the bag, the configuration, the merged plugins and the
        /// softphone integrations as a queued job. A failure sends
        /// ReportDiagnosticReportErrorMessageBag, which, unlike the end-user error bags, carries no
        /// device Id.
        /// </summary>
        [MediatorMessageSink("RequestSaveDiagnosticReportMessageBag")]
        private void RequestSaveDiagnosticReport(RequestSaveDiagnosticReportMessageBag bag)
        {
            Action job = () =>
            {
                try
                {
                    Logger.Write("Create diagnostic report");
                    DiagnosticReport.Create(bag, this.configuration, this.devicePluginMergeService, this.softphoneIntegrationService);
                }
                catch (Exception e)
                {
                    ReportDiagnosticReportErrorMessageBag errorMessageBag = new ReportDiagnosticReportErrorMessageBag()
                    {
                        Error = new ErrorItem()
                        {
                            Critical = true,
                            DateTime = DateTime.Now,
                            Title = "Unable to save diagnostic report",
                            Description = "It was not possible to save the diagnostic report. " +
                                          "Please make sure the file is not being used by other software.",
                            Exception = e
                        }
                    };
                    mediatorFacade.NotifyColleagues("ReportDiagnosticReportErrorMessageBag", errorMessageBag);
                    errorReportingService.ReportError(e, "RequestSaveDiagnosticReport");
                }
            };

            workQueue.AddWork(job);
        }

        /// <summary>
        /// Puts the matching plugin into pairing mode as a queued job. No success message is sent
        /// here; any result reaches receivers through the plugin's property events.
        /// </summary>
        [MediatorMessageSink("RequestEnterPairingModeMessageBag")]
        private void RequestEnterPairingMode(RequestEnterPairingModeMessageBag bag)
        {
            Action job = () => {
                try
                {
                    foreach (IDevicePluginAdapter devicePlugin in devicePluginMergeService.DevicePlugins.Where(devicePlugin => bag.Id == devicePlugin.GetHashCode()))
                    {
		                devicePlugin.EnterPairingMode();
                        break;
                    }
                }
                catch (Exception e)
                {
                    ReportEndUserErrorMessageBag endUserErrorMessageBag = new ReportEndUserErrorMessageBag()
                    {
                        Id = bag.Id,
                        Error = new ErrorItem()
                        {
                            Critical = true,
                            DateTime = DateTime.Now,
                            Title = "Unable to search for Bluetooth devices",
                            Description = "It was not possible to initiate search for Bluetooth devices. " +
                                          "Please reconnect the Fenlario Bluetooth adapter to the USB port on your PC.",
                            Exception = e
                        }
                    };
                    mediatorFacade.NotifyColleagues("ReportEndUserErrorMessageBag", endUserErrorMessageBag);
                    errorReportingService.ReportError(e, "RequestEnterPairingMode");
                }
            };

            workQueue.AddWork(job);
        }

        /// <summary>
        /// Clears the matching plugin's pairing list, then calls DevicePluginUpdated directly
        /// inside this same job. The republished model and a fresh settings read therefore follow
        /// the cleared list.
        /// </summary>
        [MediatorMessageSink("RequestClearParingListMessageBag")]
        private void RequestClearParingList(RequestClearParingListMessageBag bag)
        {
            Action job = () => {
                try
                {
                    foreach (IDevicePluginAdapter devicePlugin in devicePluginMergeService.DevicePlugins.Where(devicePlugin => bag.Id == devicePlugin.GetHashCode()))
                    {
			            devicePlugin.ClearPairingList();
			            DevicePluginUpdated(devicePlugin);
                        break;
                    }
                }
                catch (Exception e)
                {
                    ReportEndUserErrorMessageBag endUserErrorMessageBag = new ReportEndUserErrorMessageBag()
                    {
                        Id = bag.Id,
                        Error = new ErrorItem()
                        {
                            Critical = true,
                            DateTime = DateTime.Now,
                            Title = "Unable to reset Bluetooth adapter",
                            Description = "It was not possible to reset the Bluetooth adapter. " +
                                          "Please reconnect the Fenlario Bluetooth adapter to the USB port on the PC.",
                            Exception = e
                        }
                    };
                    mediatorFacade.NotifyColleagues("ReportEndUserErrorMessageBag", endUserErrorMessageBag);
                    errorReportingService.ReportError(e, "RequestClearParingList");
                }
            };

            workQueue.AddWork(job);
        }

        /// <summary>
        /// Asks the matching plugin to connect over Bluetooth. Failures produce an end-user error
        /// tagged with bag.Id.
        /// </summary>
        [MediatorMessageSink("RequestBluetoothConnectMessageBag")]
        private void RequestBluetoothConnect(RequestBluetoothConnectMessageBag bag)
        {
            Action job = () => {
                try
                {
                    foreach (IDevicePluginAdapter devicePlugin in devicePluginMergeService.DevicePlugins.Where(devicePlugin => bag.Id == devicePlugin.GetHashCode()))
                    {
			            devicePlugin.BluetoothConnect();
                        break;
                    }
                }
                catch (Exception e)
                {
                    ReportEndUserErrorMessageBag endUserErrorMessageBag = new ReportEndUserErrorMessageBag()
                    {
                        Id = bag.Id,
                        Error = new ErrorItem()
                        {
                            Critical = true,
                            DateTime = DateTime.Now,
                            Title = "Unable to reconnect Bluetooth device",
                            Description = "A problem occurred while reconnecting the Bluetooth device." +
                                          " Please reconnect the Fenlario Bluetooth adapter to the USB port on your PC.",
                            Exception = e
                        }
                    };
                    mediatorFacade.NotifyColleagues("ReportEndUserErrorMessageBag", endUserErrorMessageBag);
                    errorReportingService.ReportError(e, "RequestBluetoothConnect");
                }
            };

            workQueue.AddWork(job);
        }

        /// <summary>
        /// Asks the matching plugin to disconnect over Bluetooth. Error handling is the same as for
        /// connect, with its own wording.
        /// </summary>
        [MediatorMessageSink("RequestBluetoothDisconnectMessageBag")]
        private void RequestBluetoothDisconnect(RequestBluetoothDisconnectMessageBag bag)
        {
            Action job = () => {
                try
                {
                    foreach (IDevicePluginAdapter devicePlugin in devicePluginMergeService.DevicePlugins.Where(devicePlugin => bag.Id == devicePlugin.GetHashCode()))
                    {
			            devicePlugin.BluetoothDisconnect();
                        break;
                    }
                }
                catch (Exception e)
                {
                    ReportEndUserErrorMessageBag endUserErrorMessageBag = new ReportEndUserErrorMessageBag()
                    {
                        Id = bag.Id,
                        Error = new ErrorItem()
                        {
                            Critical = true,
                            DateTime = DateTime.Now,
                            Title = "Unable to disconnect Bluetooth device",
                            Description = "A problem occurred while disconnecting the Bluetooth device." +
                                          " Please reconnect the Fenlario Bluetooth adapter to the USB port on your PC.",
                            Exception = e
                        }
                    };
                    mediatorFacade.NotifyColleagues("ReportEndUserErrorMessageBag", endUserErrorMessageBag);
                    errorReportingService.ReportError(e, "RequestBluetoothDisconnect");
                }
            };

            workQueue.AddWork(job);
        }

        /// <summary>
        /// Reads the matching plugin's settings from the device. It publishes the model before and
        /// after the read, and marks the plugin as loading in between, so receivers first get the
        /// settings disabled and then the freshly read ones.
        /// </summary>
        [MediatorMessageSink("RequestSettingReadMessageBag")]
        private void RequestSettingRead(RequestSettingReadMessageBag bag)
        {
            Action job = () => {
                try
                {
                    foreach (IDevicePluginAdapter devicePlugin in devicePluginMergeService.DevicePlugins.Where(devicePlugin => bag.Id == devicePlugin.GetHashCode()))
                    {
                        // Marking the id before the first publish makes
                        // CreateDomainModelAndNotifyColleagues send the model with every setting
                        // disabled while the read runs.
                        lock (loadingSettingsPluginIds)
                        {
                            if (!loadingSettingsPluginIds.Contains(devicePlugin.GetHashCode()))
                            {
                                loadingSettingsPluginIds.Add(devicePlugin.GetHashCode());
                            }                            
                        }

                        try
                        {
                            // CreateDomainModelAndNotifyColleagues catches its own exceptions, so
                            // a failed build here does not stop the device read that follows.
                            CreateDomainModelAndNotifyColleagues(devicePlugin, this.softphoneIntegrationService);

			                devicePlugin.UpdateSettingsFromDevice();
                        }
                        finally
                        {
                            // Done in finally, so the id is removed even when
                            // UpdateSettingsFromDevice throws; later models of this plugin then
                            // carry enabled settings again.
                            lock (loadingSettingsPluginIds)
                            {
                                if (loadingSettingsPluginIds.Contains(devicePlugin.GetHashCode()))
                                {
                                    loadingSettingsPluginIds.Remove(devicePlugin.GetHashCode());
                                }                            
                            }
                        }

                        // Runs after the id is removed, so this model leaves Enabled as built. It
                        // is skipped when the read throws, because the exception leaves the loop
                        // for the catch below.
                        CreateDomainModelAndNotifyColleagues(devicePlugin, this.softphoneIntegrationService);
                        break;
                    }
                }
                catch (Exception e)
                {
                    // ReportEndUserError lets the sender suppress the user-facing message; the
                    // error reporting service is called either way.
                    if (bag.ReportEndUserError)
                    {
                        ReportEndUserErrorMessageBag endUserErrorMessageBag = new ReportEndUserErrorMessageBag()
                        {
                            Id = bag.Id,
                            Error = new ErrorItem()
                            {
                                Critical = true,
                                DateTime = DateTime.Now,
                                Title = "Unable to detect device settings",
                                Description = "It was not possible to detect the device settings. " +
                                              "Please make sure that your Fenlario device is connected, and not in use.",
                                Exception = e
                            }
                        };
                        mediatorFacade.NotifyColleagues("ReportEndUserErrorMessageBag", endUserErrorMessageBag);
                    }
                    errorReportingService.ReportError(e, "RequestSettingRead");
                }
            };

            workQueue.AddWork(job);
        }


        /// <summary>
        /// Runs the action setting bag.SettingId on the matching plugin as a queued job; failures
        /// produce an end-user error tagged with bag.Id.
        /// </summary>
        [MediatorMessageSink("RequestSettingInvokeMessageBag")]
        private void RequestSettingInvoke(RequestSettingInvokeMessageBag bag)
        {
            Action job = () => {
                try
                {
                    foreach (IDevicePluginAdapter devicePlugin in devicePluginMergeService.DevicePlugins.Where(devicePlugin => bag.Id == devicePlugin.GetHashCode()))
                    {
			            devicePlugin.Invoke(bag.SettingId);
                        break;
                    }
                }
                catch (Exception e)
                {
                    ReportEndUserErrorMessageBag endUserErrorMessageBag = new ReportEndUserErrorMessageBag()
                    {
                        Id = bag.Id,
                        Error = new ErrorItem()
                        {
                            Critical = true,
                            DateTime = DateTime.Now,
                            Title = "Unable to process command",
                            Description = "It was not possible to process the requested command. " +
                                          "Please make sure that your Fenlario device is connected, and not in use.",
                            Exception = e
                        }
                    };
                    mediatorFacade.NotifyColleagues("ReportEndUserErrorMessageBag", endUserErrorMessageBag);
                    errorReportingService.ReportError(e, "RequestSettingInvoke");
                }
            };

            workQueue.AddWork(job);
        }

        /// <summary>
        /// Applies pending changes on the matching plugin. When HasUnsavedChanges is false it
        /// throws deliberately, so that case also reaches the catch and the user gets the same
        /// "Unable to apply changes" error.
        /// </summary>
        [MediatorMessageSink("RequestSettingWriteMessageBag")]
        private void RequestSettingWrite(RequestSettingWriteMessageBag bag)
        {
            Action job = () => {
                try
                {
                    foreach (IDevicePluginAdapter devicePlugin in devicePluginMergeService.DevicePlugins.Where(devicePlugin => bag.Id == devicePlugin.GetHashCode()))
                    {
                        if (devicePlugin.HasUnsavedChanges())
                        {
                            devicePlugin.ApplySettings();
                        }
                        else
                        {
                            throw new Exception("No settings to apply");
                        }
                        break;
                    }
                }
                catch (Exception e)
                {
                    ReportEndUserErrorMessageBag endUserErrorMessageBag = new ReportEndUserErrorMessageBag()
                    {
                        Id = bag.Id,
                        Error = new ErrorItem()
                        {
                            Critical = true,
                            DateTime = DateTime.Now,
                            Title = "Unable to apply changes",
                            Description = "It was not possible to apply changes to the device settings. " +
                                          "Please make sure that your Fenlario device is connected, and not in use.",
                            Exception = e
                        }
                    };
                    mediatorFacade.NotifyColleagues("ReportEndUserErrorMessageBag", endUserErrorMessageBag);
                    errorReportingService.ReportError(e, "RequestSettingWrite");
                }
            };

            workQueue.AddWork(job);
        }

        /// <summary>
        /// Resets the matching plugin's settings to their defaults; failures produce an end-user
        /// error tagged with bag.Id.
        /// </summary>
        [MediatorMessageSink("RequestSettingsResetMessageBag")]
        private void RequestSettingsReset(RequestSettingsResetMessageBag bag)
        {
            Action job = () => {
                try
                {
                    foreach (IDevicePluginAdapter devicePlugin in devicePluginMergeService.DevicePlugins.Where(devicePlugin => bag.Id == devicePlugin.GetHashCode()))
                    {
			            devicePlugin.ResetSettingsToDefaultValues();
                        break;
                    }
                }
                catch (Exception e)
                {
                    ReportEndUserErrorMessageBag endUserErrorMessageBag = new ReportEndUserErrorMessageBag()
                    {
                        Id = bag.Id,
                        Error = new ErrorItem()
                        {
                            Critical = true,
                            DateTime = DateTime.Now,
                            Title = "Unable to restore default settings",
                            Description = "It was not possible to restore the default device settings. " +
                                          "Please make sure that your Fenlario device is connected, and not in use.",
                            Exception = e
                        }
                    };
                    mediatorFacade.NotifyColleagues("ReportEndUserErrorMessageBag", endUserErrorMessageBag);
                    errorReportingService.ReportError(e, "RequestSettingsReset");
                }
            };

            workQueue.AddWork(job);
        }

        /// <summary>
        /// Converts the shell-side setting in bag.Value into the matching plugin setting value and
        /// passes it with bag.SettingId. All four type tests are run, and a value that matches none
        /// of them is dropped without any report. Failures go only to the error reporting service
        /// as critical, with no end-user message.
        /// </summary>
        [MediatorMessageSink("RequestSettingChangeMessageBag")]
        private void RequestSettingChange(RequestSettingChangeMessageBag bag)
        {
            Action job = () => {
                try
                {
                    foreach (IDevicePluginAdapter devicePlugin in devicePluginMergeService.DevicePlugins.Where(devicePlugin => bag.Id == devicePlugin.GetHashCode()))
                    {
                        // The picker's file name, defaults, filter, dialog text and existence
                        // check are copied field by field into a FilePickerSettingValue.
                        FilePickerSetting filePickerSetting = bag.Value as FilePickerSetting;
                        if (filePickerSetting != null)
                        {
                            FilePickerSettingValue filePickerSettingValue = new FilePickerSettingValue()
                                {
                                    FileName = filePickerSetting.FileName,
                                    DefaultFileName = filePickerSetting.DefaultFileName,
                                    DefaultExt = filePickerSetting.DefaultExt,
                                    Filter = filePickerSetting.Filter,
                                    FilterIndex = filePickerSetting.FilterIndex,
                                    CheckFileExists = filePickerSetting.CheckFileExists,
                                    InitialDirectory = filePickerSetting.InitialDirectory,
                                    DialogTitle = filePickerSetting.DialogTitle,
                                    ButtonText =  filePickerSetting.ButtonText
                                };
                            devicePlugin.SetSetting(
                                bag.SettingId,
                                filePickerSettingValue);
                        }

                        Shell.Domain.Types.DeviceSettings.ListSetting listSetting = bag.Value as Shell.Domain.Types.DeviceSettings.ListSetting;
                        if (listSetting != null)
                        {
                            // The plugin value receives both the list of options and the chosen
                            // value.
                            DevicePluginInterface.Settings.IBaseSettingValue settingValue =
                                new DevicePluginInterface.Settings.ListSettingValue(
                                    listSetting.Values,
                                    listSetting.Value);
                            devicePlugin.SetSetting(bag.SettingId, settingValue);
                        }

                        Shell.Domain.Types.DeviceSettings.TextSetting textSetting = bag.Value as Shell.Domain.Types.DeviceSettings.TextSetting;
                        if (textSetting != null)
                        {
                            // Length limits and the regex pattern with its error message are
                            // passed along with the text.
                            DevicePluginInterface.Settings.IBaseSettingValue settingValue =
                                new DevicePluginInterface.Settings.TextSettingValue(
                                    textSetting.Value,
                                    textSetting.MinLength,
                                    textSetting.MaxLength,
                                    textSetting.RegexPattern,
                                    textSetting.RegexPatternErrorMessage);
                            devicePlugin.SetSetting(bag.SettingId, settingValue);
                        }

                        Shell.Domain.Types.DeviceSettings.BoolSetting boolSetting = bag.Value as Shell.Domain.Types.DeviceSettings.BoolSetting;
                        if (boolSetting != null)
                        {
                            // Only the boolean value is carried over.
                            DevicePluginInterface.Settings.IBaseSettingValue settingValue =
                                new DevicePluginInterface.Settings.BoolSettingValue(boolSetting.Value);
                            devicePlugin.SetSetting(bag.SettingId, settingValue);
                        }
                        
                        break;
                    }
                }
                catch (Exception e)
                {
                    errorReportingService.ReportError(e, "RequestSettingChange", true);
                }
            };

            workQueue.AddWork(job);
        }


        /// <summary>
        /// Republishes every plugin's model; UpdateAllDomainModelsAndNotifyColleages does the
        /// queueing.
        /// </summary>
        [MediatorMessageSink("RequestDeviceDataModelUpdateMessageBag")]
        private void SendUpdateToApplicationLayer(RequestDeviceDataModelUpdateMessageBag bag)
        {
            UpdateAllDomainModelsAndNotifyColleages();
        }

        /// <summary>
        /// Toggles CommunicationLink. The bag carries no target value, so two requests in a row
        /// restore the original state. Failures go only to the error reporting service.
        /// </summary>
        [MediatorMessageSink("RequestSetCommunicationlinkMessageBag")]
        private void RequestSetCommunicationlink(RequestSetCommunicationlinkMessageBag bag)
        {
            Action job = () => {
                try
                {
                    foreach (IDevicePluginAdapter devicePlugin in devicePluginMergeService.DevicePlugins.Where(devicePlugin => bag.Id == devicePlugin.GetHashCode()))
                    {
			            devicePlugin.CommunicationLink = !devicePlugin.CommunicationLink;
                        break;
                    }
                }
                catch (Exception e)
                {
                    errorReportingService.ReportError(e, "RequestSetCommunicationlink", true);
                }
            };

            workQueue.AddWork(job);
        }

        /// <summary>
        /// Toggles AutoPairing in the same way, but failures also produce an end-user error tagged
        /// with bag.Id.
        /// </summary>
        [MediatorMessageSink("RequestSetAutoPairingMessageBag")]
        private void RequestSetAutoPairing(RequestSetAutoPairingMessageBag bag)
        {
            Action job = () => {
                try
                {
                    foreach (IDevicePluginAdapter devicePlugin in devicePluginMergeService.DevicePlugins.Where(devicePlugin => bag.Id == devicePlugin.GetHashCode()))
                    {
			            devicePlugin.AutoPairing = !devicePlugin.AutoPairing;
                        break;
                    }
                }
                catch (Exception e)
                {
                    ReportEndUserErrorMessageBag endUserErrorMessageBag = new ReportEndUserErrorMessageBag()
                    {
                        Id = bag.Id,
                        Error = new ErrorItem()
                        {
                            Critical = true,
                            DateTime = DateTime.Now,
                            Title = "Unable to switch auto-pairing on/off",
                            Description = "It was not possible to switch the auto-pairing setting on/off. " +
                                          "Please reconnect the Fenlario Bluetooth adapter to the USB port on your PC.",
                            Exception = e
                        }
                    };
                    mediatorFacade.NotifyColleagues("ReportEndUserErrorMessageBag", endUserErrorMessageBag);
                    errorReportingService.ReportError(e, "RequestSetAutoPairing");
                }
            };

            workQueue.AddWork(job);
        }

        /// <summary>
        /// Deletes the matching plugin's cached instance as a queued job. This handler sends no
        /// DeleteDeviceDataModelMessageBag itself; in this class that bag is sent only from
        /// MergedDevicePluginRemoved.
        /// </summary>
        [MediatorMessageSink("RequestDeviceDataModelDeleteMessageBag")]
        private void RequestDelete(RequestDeviceDataModelDeleteMessageBag bag)
        {
            Action job = () => {
                try
                {
                    foreach (IDevicePluginAdapter devicePlugin in devicePluginMergeService.DevicePlugins.Where(devicePlugin => bag.Id == devicePlugin.GetHashCode()))
                    {
                        devicePlugin.DeleteCachedInstance();
                        
                        break;
                    }
                }
                catch (Exception e)
                {
                    ReportEndUserErrorMessageBag endUserErrorMessageBag = new ReportEndUserErrorMessageBag()
                    {
                        Id = bag.Id,
                        Error = new ErrorItem()
                        {
                            Critical = true,
                            DateTime = DateTime.Now,
                            Title = "An unexpected error occurred while removing device",
                            Description = "It was not possible to remove the device. Please restart RalmeVex.",
                            Exception = e
                        }
                    };
                    mediatorFacade.NotifyColleagues("ReportEndUserErrorMessageBag", endUserErrorMessageBag);
                    errorReportingService.ReportError(e, "RequestDelete");
                }
            };

            workQueue.AddWork(job);
        }

        /// <summary>
        /// Deletes every plugin that is connected by neither USB nor Bluetooth, with no break.
        /// Example: of three plugins, one on USB, one on Bluetooth and one on neither, only the
        /// third is deleted. An exception stops the loop at that plugin, and deletions already made
        /// stay done.
        /// </summary>
        [MediatorMessageSink("RequestRemoveAllOfflineDevicesMessageBag")]
        private void RequestRemoveAllOfflineDevicesMessageBag(RequestRemoveAllOfflineDevicesMessageBag bag)
        {
            Action job = () =>
            {
                try
                {
                    foreach (var devicePlugin in this.devicePluginMergeService.DevicePlugins.Where(devicePlugin => !devicePlugin.IsUsbConnected && !devicePlugin.IsBluetoothConnected))
                    {
                        devicePlugin.DeleteCachedInstance();
                    }
                }
                catch (Exception e)
                {
                    // Id is left unset because the error does not belong to one device.
                    var endUserErrorMessageBag = new ReportEndUserErrorMessageBag
                    {
                        Error = new ErrorItem
                        {
                            Critical = true,
                            DateTime = DateTime.Now,
                            Title = "An unexpected error occurred while removing devices",
                            Description = "It was not possible to remove all the devices. Please restart RalmeVex.",
                            Exception = e
                        }
                    };
                    
                    mediatorFacade.NotifyColleagues("ReportEndUserErrorMessageBag", endUserErrorMessageBag);
                    errorReportingService.ReportError(e, "RequestRemoveAllOfflineDevicesMessageBag");
                }
            };

            this.workQueue.AddWork(job);
        }

        /// <summary>
        /// Runs on the calling thread with no try, so an exception from OpenLogFile propagates to
        /// the code that delivered the message.
        /// </summary>
        [MediatorMessageSink("RequestOpenLogFileMessageBag")]
        private void RequestOpenLog(RequestOpenLogFileMessageBag bag)
        {
            this.environment.OpenLogFile();
        }

        /// <summary>
        /// Stops the softphone integrations on a thread-pool task and waits up to 15 seconds for
        /// them. A continuation then stops the work queue and exits the application. A timeout or
        /// an exception during the wait ends the process through FastFail instead.
        /// </summary>
        [MediatorMessageSink("RequestExitApplicationMessageBag")]
        private void RequestExitApplication(RequestExitApplicationMessageBag bag)
        {
            if (this.shutdownInProgress)
            {
                return;
            }

            // Set on the calling thread before any work starts, so exit requests arriving after
            // this point return at the check above.
            this.shutdownInProgress = true;

            // The stop runs on a separate task so that the Wait below can be bounded by a timeout.
            var requestExitTask = Task.Factory.StartNew(() =>
            {
                Logger.Write("Entering DomainService.RequestExitApplication");

                Logger.Write("DomainService.RequestExitApplication: Stopping softphone integrations...");
                this.softphoneIntegrationService.Stop();
                Logger.Write("DomainService.RequestExitApplication: Softphone integrations stopped");
            });

            // OnlyOnFaulted limits this continuation to a stop that ended with an exception; it
            // logs the first inner exception.
            requestExitTask.ContinueWith(o =>
            {
                if (o.Exception != null)
                {
                    Logger.Write(string.Format("Got an exception during DomainService.RequestExitApplication: {0}", o.Exception.InnerException));
                }
            }, TaskContinuationOptions.OnlyOnFaulted);

            // Has no continuation options, so it runs whether the stop task succeeded or threw. It
            // is posted to the synchronization context current at this call, so stopping the work
            // queue and exiting happen there.
            requestExitTask.ContinueWith(o =>
            {
                this.workQueue.Stop();

                Logger.Write("DomainService.RequestExitApplication: Calling environment.ExitApplication()");
                this.environment.ExitApplication();
            }, TaskScheduler.FromCurrentSynchronizationContext());

            // 15000 ms gives the softphone integrations 15 seconds to stop.
            var exitApplicationTimeoutMilliseconds = 15000;
            try
            {
                // Wait returns false on timeout; the timeout is logged and reported, and the
                // process is then ended with FastFail. If the stop task threw, Wait throws
                // AggregateException instead, which the catch below handles the same way.
                if (!requestExitTask.Wait(exitApplicationTimeoutMilliseconds))
                {
                    Logger.Write(string.Format("DomainService.RequestExitApplication timeout ({0}ms)", exitApplicationTimeoutMilliseconds));
                    this.errorReportingService.ReportError(new Exception("Timeout during shutdown"), "RequestExitApplication", true);
                    this.environment.FastFail("RalmeVex: The Direct state is damaged beyond repair (Timeout during shutdown)");
                }
            }
            catch(AggregateException ex)
            {
                Logger.Write(string.Format("DomainService.RequestExitApplication exception during Wait: {0})", ex.Message));
                this.errorReportingService.ReportError(new Exception("Exception during Wait"), "RequestExitApplication", true);
                this.environment.FastFail("RalmeVex: The Direct state is damaged beyond repair (Exception during Wait)");
            }
        }

        /// <summary>
        /// Answers directly on the calling thread with the configured product name and version.
        /// </summary>
        [MediatorMessageSink("RequestProductNameMessageBag")]
        private void RequestProductName(RequestProductNameMessageBag bag)
        {
            UpdateProductNameMessageBag updateProductNameMessageBag = new UpdateProductNameMessageBag()
                {
                    Productname = this.configuration.ProductName,
                    Version = this.configuration.ProductVersion
                };

            this.mediatorFacade.NotifyColleagues("UpdateProductNameMessageBag", updateProductNameMessageBag);
        }

        /// <summary>
        /// Reloads the general settings before replying, so the bag reflects the stored values. A
        /// load failure sends a read-error bag with no device Id.
        /// </summary>
        [MediatorMessageSink("RequestConfigurationMessageBag")]
        private void RequestConfiguration(RequestConfigurationMessageBag bag)
        {
            Action job = () => {
                try
                {
                    configuration.LoadGeneralSettings();

                    UpdateConfigurationMessageBag updateConfigurationMessageBag = new UpdateConfigurationMessageBag()
                        {
                            ShowDashboard = this.configuration.ShowDashboard,
                            AutoCheckForUpdates = this.configuration.AutoCheckForUpdates,
                            EnablePresence = this.configuration.EnablePresence,
                            IntroShownForVersion = this.configuration.IntroShownForVersion,
                            XpressDeployed = this.configuration.XpressDeployed
                        };

                    this.mediatorFacade.NotifyColleagues("UpdateConfigurationMessageBag", updateConfigurationMessageBag);
                }
                catch (Exception e)
                {
                    ReportGeneralSettingsReadErrorMessageBag endUserErrorMessageBag = new ReportGeneralSettingsReadErrorMessageBag()
                    {
                        Error = new ErrorItem()
                        {
                            Critical = true,
                            DateTime = DateTime.Now,
                            Title = "Unable to load general settings",
                            Description = "It was not possible to load the general settings. Please restart RalmeVex.",
                            Exception = e
                        }
                    };
                    mediatorFacade.NotifyColleagues("ReportGeneralSettingsReadErrorMessageBag", endUserErrorMessageBag);
                    errorReportingService.ReportError(e, "RequestConfigurationMessageBag");
                }
            };

            workQueue.AddWork(job);
        }

        /// <summary>
        /// Saves the general settings from the bag as a queued job. It hides the dashboard when the
        /// setting was switched off, and republishes the device models when AutoCheckForUpdates
        /// changed.
        /// </summary>
        [MediatorMessageSink("RequestConfigurationSaveMessageBag")]
        private void RequestConfigurationSave(RequestConfigurationSaveMessageBag bag)
        {
            Action job = () => {
                try
                {
                    // Compared before SaveGeneralSettings so that it sees the old value. Only a
                    // change in AutoCheckForUpdates republishes the device models, which are built
                    // with that flag.
                    bool notifyDevicePlugins = !(configuration.AutoCheckForUpdates == bag.AutoCheckForUpdates);

                    // Also read before saving. Example: stored ShowDashboard true and bag false
                    // gives true; stored false and bag false gives false, so no hide message is
                    // sent when the setting was already off.
                    bool hideDashboard = this.configuration.ShowDashboard && !bag.ShowDashboard;

                    // Only four fields are written; XpressDeployed stays as configured.
                    GeneralSettingsDto generalSettingsDto = new GeneralSettingsDto()
                        {
                            ShowDashboard = bag.ShowDashboard,
                            AutoCheckForUpdates = bag.AutoCheckForUpdates,
                            EnablePresence = bag.EnablePresence,
                            IntroShownForVersion = bag.IntroShownForVersion
                        };

                    this.configuration.SaveGeneralSettings(generalSettingsDto);

                    // The user has requested to hide the dashboard (and the dashboard is being shown) so hide the dashboard:
                    if (hideDashboard && this.configuration.Visible)
                    {
                        ShowDashboardMessageBag showDashboardMessageBag = new ShowDashboardMessageBag() {ShowDashboard = false};
                        this.mediatorFacade.NotifyColleagues("ShowDashboardMessageBag", showDashboardMessageBag);
                    }

                    // The republish is queued as a separate job rather than run inside this one.
                    if (notifyDevicePlugins)
                    {
                        // Notify device plugins that configuration has changed:
                        this.UpdateAllDomainModelsAndNotifyColleages();
                    }
                }
                catch (Exception e)
                {
                    ReportGeneralSettingsWriteErrorMessageBag endUserErrorMessageBag = new ReportGeneralSettingsWriteErrorMessageBag()
                    {
                        Error = new ErrorItem()
                        {
                            Critical = true,
                            DateTime = DateTime.Now,
                            Title = "Unable to save general settings",
                            Description = "It was not possible to save the general settings. Please restart RalmeVex.",
                            Exception = e
                        }
                    };
                    mediatorFacade.NotifyColleagues("ReportGeneralSettingsWriteErrorMessageBag", endUserErrorMessageBag);
                    errorReportingService.ReportError(e, "RequestConfigurationSave");
                }
            };

            workQueue.AddWork(job);
        }

        /// <summary>
        /// Picks the action by an exact, case-sensitive match on bag.App; any other name does
        /// nothing.
        /// </summary>
        [MediatorMessageSink("RequestLaunchAppMessageBag")]
        private void RequestLaunch(RequestLaunchAppMessageBag bag)
        {
            Action job = () => {
                try
                {
                    if (bag.App == "Call Manager")
                    {
                        // -1 means no product id. It stays -1 when no plugin matches bag.Id, or
                        // when the matching plugin's Id is not a UsbHidDeviceIdentifier, and Call
                        // Manager is then not opened.
                        int productId = -1;
                        foreach (IDevicePluginAdapter devicePlugin in devicePluginMergeService.DevicePlugins.Where(devicePlugin => bag.Id == devicePlugin.GetHashCode()))
                        {
                            UsbHidDeviceIdentifier identifier = devicePlugin.Id as UsbHidDeviceIdentifier;
                            if (identifier == null)
                            {
                                break;
                            }
                            productId = identifier.ProductId;
                            break;
                        }
                        if (productId != -1)
                        {
                            this.environment.OpenCallManager(productId);
                        }
                    }
                    else if (bag.App == "Firmware Updater")
                    {
                        this.environment.OpenFirmwareUpdater();
                    }
                    else if (bag.App == "Windows Sound Control Panel")
                    {
                        this.environment.OpenSoundControlPanel();
                    }
                }
                catch (Exception e)
                {
                    errorReportingService.ReportError(e, "RequestLaunchApp", true);
                }
            };

            workQueue.AddWork(job);
        }

        /// <summary>
        /// Resets the matching plugin's device password as a queued job; failures go only to the
        /// error reporting service.
        /// </summary>
        [MediatorMessageSink("RequestResetPasswordMessageBag")]
        private void RequestDevicePasswordReset(RequestResetPasswordMessageBag bag)
        {
            Action job = () =>
            {
                try
                {
                    foreach (var devicePlugin in this.devicePluginMergeService.DevicePlugins.Where(devicePlugin => bag.Id == devicePlugin.GetHashCode()))
                    {
                        devicePlugin.ResetDevicePassword();
                        break;
                    }
                }
                catch (Exception e)
                {
                    errorReportingService.ReportError(e, "RequestDevicePasswordReset", true);
                }
            };

            workQueue.AddWork(job);
        }
        
        /// <summary>
        /// Runs directly on the calling thread rather than queued; a failure to open bag.Url is
        /// reported, not rethrown.
        /// </summary>
        [MediatorMessageSink("RequestOpenUrlMessageBag")]
        private void RequestOpenUrl(RequestOpenUrlMessageBag bag)
        {
            try
            {
                this.environment.OpenBrowser(bag.Url);
            }
            catch (Exception e)
            {
                this.errorReportingService.ReportError(e, "RequestOpenUrl", true);
            }
        }
        
        #endregion

        #region Private

        /// <summary>
        /// Queues one job that rebuilds and publishes the model of every merged plugin in
        /// DevicePlugins order. CreateDomainModelAndNotifyColleagues catches its own exceptions, so
        /// one plugin's failed build does not stop the others.
        /// </summary>
        private void UpdateAllDomainModelsAndNotifyColleages()
        {
            Action job = () => {
                try
                {
                    foreach (IDevicePluginAdapter devicePlugin in devicePluginMergeService.DevicePlugins)
                    {
                        CreateDomainModelAndNotifyColleagues(devicePlugin, this.softphoneIntegrationService);
                    }
                }
                catch (Exception e)
                {
                    errorReportingService.ReportError(e, "UpdateAllDomainModelsAndNotifyColleages", true);
                }
            };

            workQueue.AddWork(job);
        }

        /// <summary>
        /// Builds a DeviceDataModel from the plugin, cloned softphone integration models, the
        /// plugin's enabler data and three configuration flags. It sends a deep copy and reports
        /// any exception as critical without rethrowing, so callers always continue.
        /// </summary>
        private void CreateDomainModelAndNotifyColleagues(IDevicePluginAdapter devicePlugin, ISoftphoneIntegrationService softphoneIntegrationService)
        {
            try
            {
                DeviceDataModel deviceDataModel = DeviceDataModelBuilder.Build(devicePlugin,
                                                                               softphoneIntegrationService.GetClonedIntegrationDataModels(),
                                                                               devicePlugin.Enabler,
                                                                               devicePlugin.IsEnablerUpdateAvailable,
                                                                               this.configuration.XpressDeployed,
                                                                               this.configuration.EnableResetDevicePassword,
                                                                               this.configuration.AutoCheckForUpdates);

                // The bag holds a deep clone, so the settings disabled below change only the copy
                // that is sent.
                CreateOrUpdateDeviceDataModelMessageBag createDeviceDataModelMessageBag = new CreateOrUpdateDeviceDataModelMessageBag()
                {
                    DeviceDataModel = ObjectHelper.DeepClone(deviceDataModel)
                };

                bool isLoadingDeviceSettings = false;
                // Read under the same lock that RequestSettingRead uses to add and remove ids.
                lock (loadingSettingsPluginIds)
                {
                    isLoadingDeviceSettings = loadingSettingsPluginIds.Contains(devicePlugin.GetHashCode());
                }

                if (isLoadingDeviceSettings)
                {
                    // While a read for this plugin is running, every setting in every group of the
                    // sent copy is disabled.
                    foreach (var settings in createDeviceDataModelMessageBag.DeviceDataModel.SettingsGroup.SelectMany(group => group.Settings))
                    {
                        settings.Enabled = false;
                    }
                }

                Logger.Write(string.Format("CreateDomainModelAndNotifyColleagues: Updating id: {0}", createDeviceDataModelMessageBag.DeviceDataModel.Id));

                mediatorFacade.NotifyColleagues("CreateOrUpdateDeviceDataModelMessageBag", createDeviceDataModelMessageBag);
            }
            catch (Exception e)
            {
                errorReportingService.ReportError(e, "CreateDomainModelAndNotifyColleagues", true);
            }
        }

        /// <summary>
        /// Publishes the application's product update info built from the stored configuration; it
        /// is used by OnConfigurationChanged and after firmware checks.
        /// </summary>
        private void SendDirectUpdateNotifications()
        {
            UpdateDirectUpdateInfoMessageBag bagDirectUpdateInfo = new UpdateDirectUpdateInfoMessageBag()
                {
                    ProductInfo = UpdateInfoBuilder.BuildApplicationProductInfo(this.configuration)
                };
            this.mediatorFacade.NotifyColleagues("UpdateDirectUpdateInfoMessageBag", bagDirectUpdateInfo);
        }

        private void SoftphoneIntegrationChanged()
        {
            UpdateAllDomainModelsAndNotifyColleages();
        }

        /// <summary>
        /// Forwards exceptions raised by a plugin's worker thread, keeping the plugin's own
        /// critical flag.
        /// </summary>
        private void OnExceptionFromWorkerThread(IDevicePlugin sender, Exception exception, bool critical)
        {
            errorReportingService.ReportError(exception, "ExceptionFromWorkerThread", critical);
        }

        /// <summary>
        /// Queued so the thread raising the property event only enqueues work. The job republishes
        /// the sender's model, then acts on two property names. Senders that are not
        /// IDevicePluginAdapter are ignored.
        /// </summary>
        private void OnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            Action job = () => {
                try
                {
                    IDevicePluginAdapter devicePlugin = sender as IDevicePluginAdapter;
                    if (devicePlugin != null)
                    {
                        Logger.Write(string.Format("OnPropertyChanged ({0}) called from Id {1}", e.PropertyName, sender.GetHashCode()));

                        CreateDomainModelAndNotifyColleagues(devicePlugin, softphoneIntegrationService);

                        switch (e.PropertyName)
                        {
                            case "SoftphoneInFocus":
                                // Passes the plugin's current SoftphoneInFocus value on to the
                                // softphone integration service.
                                this.softphoneIntegrationService.SoftphoneInFocus(devicePlugin.SoftphoneInFocus);
                                break;
                            // Example: BatteryLow true at 5% with the dashboard visible sends a
                            // show request. At 0%, with a null BatteryStatus, or while not
                            // visible, nothing is sent.
                            case "BatteryStatus":
                                // Check if the battery is low and open the dashboard:
                                if (devicePlugin.BatteryStatus != null && devicePlugin.BatteryStatus.BatteryLow && devicePlugin.BatteryStatus.PercentageLevel > 0 && this.configuration.Visible)
                                {
                                    this.mediatorFacade.NotifyColleagues(
                                        "ShowDashboardMessageBag",
                                        new ShowDashboardMessageBag() {ShowDashboard = true});
                                }
                                break;
                        }
                    }
                }
                catch (Exception exception)
                {
                    errorReportingService.ReportError(exception, "OnPropertyChanged", true);
                }
            };

            workQueue.AddWork(job);
        }

        /// <summary>
        /// Runs both update checks on a thread-pool task, with false as their first argument, in
        /// the same way as the timer handler.
        /// </summary>
        private void VirginMergedDevicePluginAdded(IDevicePluginAdapter devicePlugin)
        {
            // On the basis of a new device, new updates may appear. A new check is required,
            // to update all device plugins.
            // Task is already running inside a ThreadPool thread. CheckForDeviceFirmwareUpdates and
            // CheckForApplicationUpdates will therefore execute eachother.
            Task.Factory.StartNew(() =>
            {
                this.checkForUpdateService.CheckForApplicationUpdates(false, this.devicePluginService);
                this.checkForUpdateService.CheckForDeviceFirmwareUpdates(
                    false,
                    this.devicePluginService,
                    this.devicePluginMergeService);
            });
        }

        /// <summary>
        /// Publishes the new plugin's model, subscribes to its property and worker-exception
        /// events, then reads its settings from the device on the thread that raised the event. A
        /// failed read is reported under the RequestSettingRead label and leaves the subscriptions
        /// in place.
        /// </summary>
        private void MergedDevicePluginAdded(IDevicePluginAdapter devicePlugin)
        {
            CreateDomainModelAndNotifyColleagues(devicePlugin, softphoneIntegrationService);

            // Subscribing after the first publish means that from here on every property change
            // republishes through OnPropertyChanged.
            devicePlugin.PropertyChanged += OnPropertyChanged;

            devicePlugin.ExceptionFromWorkerThread += OnExceptionFromWorkerThread;

            try
            {
                devicePlugin.UpdateSettingsFromDevice();
            }
            catch (Exception e)
            {
                errorReportingService.ReportError(e, "RequestSettingRead");
            }
        }

        /// <summary>
        /// Republishes the plugin's model and rereads its settings. It subscribes to nothing,
        /// because the handlers were already attached when the plugin was added.
        /// RequestClearParingList also calls it directly.
        /// </summary>
        private void DevicePluginUpdated(IDevicePluginAdapter devicePlugin)
        {
            CreateDomainModelAndNotifyColleagues(devicePlugin, softphoneIntegrationService);                
            
            try
            {
                devicePlugin.UpdateSettingsFromDevice();
            }
            catch (Exception e)
            {
                errorReportingService.ReportError(e, "RequestSettingRead");
            }            
        }

        /// <summary>
        /// Tells receivers to delete the model keyed by the plugin's hash code, the same value the
        /// request handlers compare bag.Id against. It then detaches the handlers attached in
        /// MergedDevicePluginAdded, so the removed plugin's events no longer reach this service.
        /// </summary>
        private void MergedDevicePluginRemoved(IDevicePluginAdapter devicePlugin)
        {
            DeleteDeviceDataModelMessageBag deleteDeviceDataModelMessageBag = new DeleteDeviceDataModelMessageBag()
            {
                Id = devicePlugin.GetHashCode()
            };

            mediatorFacade.NotifyColleagues("DeleteDeviceDataModelMessageBag", deleteDeviceDataModelMessageBag);

            devicePlugin.PropertyChanged -= OnPropertyChanged;

            devicePlugin.ExceptionFromWorkerThread -= OnExceptionFromWorkerThread;
        }

        #endregion

        #region Handle delegates from service classes

        /// <summary>
        /// Republishes the current general settings as an UpdateConfigurationMessageBag, the same
        /// fields that RequestConfiguration sends.
        /// </summary>
        private void OnConfigurationChanged()
        {
            UpdateConfigurationMessageBag updateConfigurationMessageBag = new UpdateConfigurationMessageBag()
                {
                    ShowDashboard = this.configuration.ShowDashboard,
                    AutoCheckForUpdates = this.configuration.AutoCheckForUpdates,
                    EnablePresence = this.configuration.EnablePresence,
                    IntroShownForVersion = this.configuration.IntroShownForVersion,
                    XpressDeployed = this.configuration.XpressDeployed
                };

            // Notify about update checking so that a message can be sent to update a dashboard:
            if (this.configuration.AutoCheckForUpdates && this.configuration.DirectUpdateInfo.IsUpdateAvailable)
            {
                // Sent before the configuration bag, so receivers get the update info first.
                SendDirectUpdateNotifications();
            }

            this.mediatorFacade.NotifyColleagues("UpdateConfigurationMessageBag", updateConfigurationMessageBag);
        }

        private void OnCheckForApplicationUpdatesComplete(bool userInitiated)
        {
        }

        /// <summary>
        /// Collects update infos for the application and the plugins into one bag. It also sends
        /// the application info on its own when auto-check is on, and opens the dashboard for
        /// updates found by a background check.
        /// </summary>
        private void OnCheckForDeviceFirmwareUpdatesComplete(bool userInitiated)
        {
            // Also include information about Direct compared with remote Direct version:
            UpdateProductUpdateInfosMessageBag productUpdateInfosMessageBag = new UpdateProductUpdateInfosMessageBag();
            // The application's own entry goes first, followed by one entry for each plugin whose
            // SupportsFirmwareUpdateCheckUrl is true; other plugins are left out.
            productUpdateInfosMessageBag.ProductInfos.Add(UpdateInfoBuilder.BuildApplicationProductInfo(this.configuration));

            foreach (IDevicePluginAdapter devicePluginAdapter in this.devicePluginMergeService.DevicePlugins)
            {
                if (devicePluginAdapter.SupportsFirmwareUpdateCheckUrl)
                {
                    productUpdateInfosMessageBag.ProductInfos.Add(UpdateInfoBuilder.BuildDeviceProductUpdateInfo(devicePluginAdapter));
                }
            }

            // Sent before the combined bag, in the same order as in OnConfigurationChanged.
            if (this.configuration.AutoCheckForUpdates)
            {
                SendDirectUpdateNotifications();
            }

            this.mediatorFacade.NotifyColleagues("UpdateProductUpdateInfosMessageBag", productUpdateInfosMessageBag);

            // Check if there are updates if user has not initiated the check and the dashboard is shown:
            bool hasUpdates = productUpdateInfosMessageBag.ProductInfos.Any(info => info.IsUpdateAvailable);
            // Example: after a background check with the dashboard visible and one device entry
            // showing an update, the dashboard is opened. The same result after a user-initiated
            // check opens nothing, because the user started the check. The application entry
            // counts towards hasUpdates too.
            if (!userInitiated && this.configuration.Visible && hasUpdates)
            {
                this.mediatorFacade.NotifyColleagues(
                    "ShowDashboardMessageBag",
                    new ShowDashboardMessageBag() {ShowDashboard = true});
            }
        }

        /// <summary>
        /// Starts the periodic check on a thread-pool task, running the application check before
        /// the firmware check with false as the first argument.
        /// </summary>
        private void OnCheckForUpdatesTimerExpired()
        {
            Task.Factory.StartNew(() =>
            {
                this.checkForUpdateService.CheckForApplicationUpdates(false, this.devicePluginService);

                this.checkForUpdateService.CheckForDeviceFirmwareUpdates(
                    false,
                    this.devicePluginService,
                    this.devicePluginMergeService);
            });
        }

        #endregion
    }
}
