namespace Shell.Domain.Model.CheckForUpdateService
{
    using System;
    using System.Collections.Generic;
    using System.Configuration;
    using System.Diagnostics.CodeAnalysis;
    using System.IO;
    using System.Net.NetworkInformation;
    using System.Threading;

    using DevicePluginInterface;

    using FirmwareUpdateFeatureInterface;

    using Microsoft.Practices.EnterpriseLibrary.Logging;

    using Shell.Domain.DataTransferObjects;
    using Shell.Domain.Model.Configuration.DataTransferObjecs;
    using Shell.Domain.Model.DevicePluginMergeService;
    using Shell.Domain.Model.DevicePluginService;
    using Shell.Domain.Synchronization;
    using Shell.Technical_Services.Messaging;

    /// <summary>
    ///     A class which supports check for updates
    /// </summary>
    [ExcludeFromCodeCoverage]
    public class CheckForUpdateService : ICheckForUpdateService
    {
        /// <summary>
        ///     Instance of the System.Threading.Timer class which starts the execution of a method after a specified amount of time.
        /// </summary>
        private Timer pollTimer;

        /// <summary>
        ///     Instance of the configuration
        /// </summary>
        private readonly Shell.Domain.Model.Configuration.IConfiguration configuration;

        /// <summary>
        ///     The delay before the first check after the timer has started.
        /// </summary>
        private readonly TimeSpan INITIAL_CHECK_DELAY = new TimeSpan(0, 5, 0); // 5 minutes

        /// <summary>
        ///     The delay before retrying when no network is available.
        /// </summary>
        private readonly TimeSpan NO_NETWORK_RETRY_DELAY = new TimeSpan(4, 0, 0); // 4 hours

        /// <summary>
        /// Queue of work to process in sequence
        /// </summary>
        private readonly IWorkQueue workQueue;
        
        /// <summary>
        /// Instance of mediatorFacade
        /// </summary> 
        private IMediatorFacade mediatorFacade;

        public event CheckForApplicationUpdatesHandler CheckForApplicationUpdatesComplete;

        public event CheckForDeviceFirmwareUpdatesHandler CheckForDeviceFirmwareUpdatesComplete;

        public event CheckForUpdatesTimerHandler CheckForUpdatesTimerExpired;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="workQueue"> 
        /// Queue of work to process in sequence 
        /// </param>
        /// <param name="configuration"> 
        /// Instance of the configuration 
        /// </param>
        /// <param name="mediatorFacade"> 
        /// Instance of mediatorFacade 
        /// </param>
        public CheckForUpdateService(IWorkQueue workQueue, Shell.Domain.Model.Configuration.IConfiguration configuration, IMediatorFacade mediatorFacade)
        {
            this.workQueue = workQueue;
            this.configuration = configuration;
            this.mediatorFacade = mediatorFacade;
            configuration.ConfigurationChanged += this.OnConfigurationChanged;
        }

        /// <summary>
        /// Check for updates, which consists of starting some set of recurring checks.
        /// </summary>
        public void Start()
        {
            if (this.configuration.AutoCheckForUpdates)
            {
                this.StartTimer();
            }
            else
            {
                Logger.Write("CheckForUpdateService: Check for update is disabled");
            }
        }

        /// <summary>
        /// Stop any checks that are in progress
        /// </summary>
        public void Stop()
        {
            this.StopTimer();
        }

        /// <summary>
        /// Query the server for a new version of the application and save the result
        /// in the configuration. This is done asynchronously; subscribers may subscribe
        /// to the CheckForApplicationUpdatesComplete event.
        /// </summary>
        /// <param name="userInitiated">Whether the check was started by the user; errors
        /// are then reported to the user.
        /// </param>
        /// <param name="devicePluginService">
        /// Service used to access plugins
        /// </param>
        public void CheckForApplicationUpdates(bool userInitiated, IDevicePluginService devicePluginService)
        {
            Action wait = () =>
            {
                try
                {
                    string url = ConfigurationManager.AppSettings.Get("ApplicationUpdateCheckUrl");
                    Version appVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                    DateTime now = DateTime.UtcNow;

                    ApplicationVersionInfo availableUpdateInfo = CheckForUpdate.DownloadApplicationVersionInfo(url);

                    if (string.IsNullOrEmpty(availableUpdateInfo.ErrorMessage))
                    {
                        if (CheckForUpdate.IsNewApplicationVersionAvailable(appVersion, availableUpdateInfo))
                        {
                            Logger.Write(
                                string.Format("CheckForUpdateService: New Direct version {0} is available", availableUpdateInfo.LatestVersion));

                            DirectUpdateInfoDto directUpdateInfo = new DirectUpdateInfoDto()
                            {
                                IsUpdateAvailable = true, 
                                LatestVersion = availableUpdateInfo.LatestVersion, 
                                DownloadUrl = availableUpdateInfo.InstallerUrl, 
                                ReleaseNoteUrl = availableUpdateInfo.ReleaseNotesUrl, 
                                LastCheckUtc = now
                            };
                            configuration.SaveDirectUpdateInfo(directUpdateInfo);
                        }
                        else
                        {
                            DirectUpdateInfoDto directUpdateInfo = new DirectUpdateInfoDto()
                                    {
                                        IsUpdateAvailable = false, 
                                        LatestVersion = null, 
                                        DownloadUrl = null, 
                                        ReleaseNoteUrl = null, 
                                        LastCheckUtc = now
                                    };
                            configuration.SaveDirectUpdateInfo(directUpdateInfo);
                        }
                    }
                    else
                    {
                        Logger.Write("DownloadApplicationVersionInfo error: " + availableUpdateInfo.ErrorMessage);

                        if (userInitiated)
                        {
                            ReportCheckForUpdatesErrorMessageBag messageBag = new ReportCheckForUpdatesErrorMessageBag
                            {
                                Error = new Types.ErrorItem()
                                             {
                                                Critical = true,
                                                DateTime = DateTime.Now,
                                                Title = "Unable to check for application update",
                                                Description = availableUpdateInfo.ErrorMessage,
                                                Exception = null
                                             }
                            };

                            this.mediatorFacade.NotifyColleagues("ReportCheckForUpdatesErrorMessageBag", messageBag);
                        }

                        DirectUpdateInfoDto directUpdateInfo = new DirectUpdateInfoDto()
                        {
                            IsUpdateAvailable = configuration.DirectUpdateInfo.IsUpdateAvailable,
                            LatestVersion = configuration.DirectUpdateInfo.LatestVersion,
                            DownloadUrl = configuration.DirectUpdateInfo.DownloadUrl,
                            ReleaseNoteUrl = configuration.DirectUpdateInfo.ReleaseNoteUrl,
                            LastCheckUtc = now
                        };                       

                        configuration.SaveDirectUpdateInfo(directUpdateInfo);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Write("CheckForApplicationUpdates exception: " + ex);

                    // Report unhandled exception when user has initiated check for updates
                    if (userInitiated)
                    {
                        ReportCheckForUpdatesErrorMessageBag messageBag = new ReportCheckForUpdatesErrorMessageBag();
                        messageBag.Error = new Types.ErrorItem();
                        messageBag.Error.Critical = true;
                        messageBag.Error.DateTime = DateTime.Now;
                        messageBag.Error.Title = "Unable to check for updates";
                        messageBag.Error.Description =
                            "It was not possible to check for application updates. Please check your Internet connection.";
                        messageBag.Error.Exception = ex;

                        this.mediatorFacade.NotifyColleagues("ReportCheckForUpdatesErrorMessageBag", messageBag);
                    }
                }
                finally
                {
                    if (this.CheckForApplicationUpdatesComplete != null)
                    {
                        this.CheckForApplicationUpdatesComplete(userInitiated);
                    }
                }
            };
            
            workQueue.AddWork(wait);
        }

        /// <summary>
        /// Query the server for new firmware versions of all devices that support a
        /// firmware update check URL, and mark the devices for which an update is available.
        /// This is done asynchronously; subscribers may subscribe to the
        /// CheckForDeviceFirmwareUpdatesComplete event.
        /// </summary>
        /// <param name="userInitiated">Whether the check was started by the user; the first
        /// error is then reported to the user.
        /// </param>
        /// <param name="devicePluginService">
        /// Service used to access plugins
        /// </param>
        /// <param name="devicePluginMergeService">
        /// Service used to join device plugins and firmware plugins
        /// </param>
        public void CheckForDeviceFirmwareUpdates(bool userInitiated, IDevicePluginService devicePluginService, IDevicePluginMergeService devicePluginMergeService)
        {
            Action wait = () => 
            { 
                try 
                {
                    // Make a copy of the device plugin list
                    List<IDevicePluginAdapter> devicePlugins = new List<IDevicePluginAdapter>(devicePluginMergeService.DevicePlugins);

                    // For all the devices supporting Firmware update API in the server 
                    foreach (IDevicePluginAdapter adapter in devicePlugins)
                    {
                        if (adapter.SupportsFirmwareUpdateCheckUrl)
                        {
                            // Get the current firmware version                    
                            Version versionObject = adapter.FirmwareVersion;

                            if (versionObject != null)
                            {
                                // Get the update check URL                   
                                Uri url = adapter.FirmwareUpdateCheckUrl;

                                if (url != null)
                                {
                                    // Change the URL Path when configured
                                    string urlPath = ConfigurationManager.AppSettings.Get("FirmwareUpdateCheckUrlPath");

                                    if (!String.IsNullOrEmpty(urlPath))
                                    {                                        
                                        url = new Uri(CheckForUpdate.ReplaceUrlPath(url.ToString(), urlPath));
                                    }

                                    Logger.Write(String.Format("CheckForUpdateService: Downloading FW version info from {0}", url));                                    

                                    // Get the latest version
                                    FirmwareVersionInfo latestVersion = CheckForUpdate.DownloadFirmwareVersionInfo(url.ToString());

                                    if (string.IsNullOrEmpty(latestVersion.ErrorMessage))
                                    {                                    
                                        FirmwareVersionInfo currentVersion = new FirmwareVersionInfo(versionObject);

                                        bool isUpdateAvailable = (latestVersion.CompareTo(currentVersion) > 0);
                                        if (isUpdateAvailable)
                                        {
                                            Logger.Write(
                                                String.Format(
                                                    "CheckForUpdateService: New FW version {0} is available for {1}", latestVersion.LatestVersion, adapter.ProductName));
                                        }

                                        if (latestVersion.MinFirmwareForAnnouncement != null)
                                        {
                                            Version minBuildVersion = CheckForUpdate.AddBuildNumberIfMissing(latestVersion.MinFirmwareForAnnouncement);
                                            Version currentBuildVersion = CheckForUpdate.AddBuildNumberIfMissing(currentVersion.LatestVersion);
                                             
                                            int compareStatus = currentBuildVersion.CompareTo(minBuildVersion);
                                            if (compareStatus < 0)
                                            {
                                                isUpdateAvailable = false;
                                            }
                                        }

                                        adapter.IsUpdateAvailable = isUpdateAvailable;
                                        adapter.LatestFirmwareVersion = latestVersion.LatestVersion;
                                    }
                                    else
                                    {
                                        Logger.Write("DownloadFirmwareVersionInfo error: " + latestVersion.ErrorMessage);
                                        
                                        if (userInitiated && !latestVersion.FileNotFoundOnServer)
                                        {
                                            ReportCheckForUpdatesErrorMessageBag messageBag = new ReportCheckForUpdatesErrorMessageBag
                                                                                                  {
                                                                                                      Error = new Types.ErrorItem()
                                                                                                                  {
                                                                                                                      Critical = true,
                                                                                                                      DateTime = DateTime.Now,
                                                                                                                      Title = "Unable to check for new device firmware",
                                                                                                                      Description = latestVersion.ErrorMessage,
                                                                                                                      Exception = null
                                                                                                                  }
                                                                                                  };
                                            this.mediatorFacade.NotifyColleagues("ReportCheckForUpdatesErrorMessageBag", messageBag);
                            
                                            // Only alert on the first error
                                            userInitiated = false;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.Write("CheckForDeviceFirmwareUpdates exception: " + ex);
                    
                    // Report unhandled exception when user has initiated check for updates
                    if (userInitiated)
                    {
                        ReportCheckForUpdatesErrorMessageBag messageBag = new ReportCheckForUpdatesErrorMessageBag();
                        messageBag.Error = new Types.ErrorItem();
                        messageBag.Error.Critical = true;
                        messageBag.Error.DateTime = DateTime.Now;
                        messageBag.Error.Title = "Unable to check for updates";
                        messageBag.Error.Description =
                            "It was not possible to check for application updates. Please check your Internet connection.";
                        messageBag.Error.Exception = ex;

                        this.mediatorFacade.NotifyColleagues("ReportCheckForUpdatesErrorMessageBag", messageBag);
                    }
                }
                finally
                {
                    if (this.CheckForDeviceFirmwareUpdatesComplete != null)
                    {                   
                        this.CheckForDeviceFirmwareUpdatesComplete(userInitiated);
                    }
                }
            };

            workQueue.AddWork(wait);
        }        
        
        /// <summary>
        /// Method to start the Timer to check for updates regularly
        /// </summary>
        private void StartTimer()
        {
            TimeSpan interval = this.configuration.UpdateCheckInterval;

            if (this.pollTimer != null)
            {
                this.StopTimer();
            }

            Logger.Write("CheckForUpdateService: Starting check-for-update timer");

            DateTime now = DateTime.UtcNow;
            DateTime? lastCheckTime = this.configuration.DirectUpdateInfo.LastCheckUtc;
            if (!lastCheckTime.HasValue)
            {
                // Indicates that check for update has never been performed
                // Force a new check within 'INITIAL_CHECK_DELAY' after timer has started
                Logger.Write("CheckForUpdateService: No last check DateTime. Force a new check shortly.");
                this.pollTimer = new Timer(this.OnTimerCallback, null, this.INITIAL_CHECK_DELAY, interval);
            }
            else if (lastCheckTime.Value + interval > now)
            {
                // When the timer is created DueTime must not be negative so calculate the diff if the clock has not been adjusted
                TimeSpan dueTime = (lastCheckTime.Value + interval) - now;
                Logger.Write(String.Format("CheckForUpdateService: Last check = {0}. Next check = {1}", lastCheckTime.Value, now + dueTime));
                this.pollTimer = new Timer(this.OnTimerCallback, null, dueTime, interval);
            }
            else
            {
                // Force a new check within 'INITIAL_CHECK_DELAY' after timer has started
                Logger.Write(String.Format("CheckForUpdateService: Last check = {0}. Force a new check shortly.", lastCheckTime.Value));
                this.pollTimer = new Timer(this.OnTimerCallback, null, this.INITIAL_CHECK_DELAY, interval);
            } 
        }

        /// <summary>
        /// Method to Stop the timer
        /// </summary>
        private void StopTimer()
        {
            if (this.pollTimer != null)
            {
                Logger.Write("CheckForUpdateService: Stopping timer");
                this.pollTimer.Change(-1 /*dueTime*/, -1 /*interval*/);
                this.pollTimer.Dispose();
                this.pollTimer = null;
            }
        }

        /// <summary>
        /// Method to check for updates periodically when the timer is fired
        /// </summary>
        /// <param name="state">
        /// a null reference because it does not pass state information. 
        /// </param>
        private void OnTimerCallback(object state)
        {
            Logger.Write("CheckForUpdateService: Timer callback called");

            // AutoCheckForUpdates property may have changed
            if (!this.configuration.AutoCheckForUpdates)
            {
                return;
            }

            /* No point in checking if there is no network available. 
             * Setting time to 'NO_NETWORK_RETRY_DELAY' since it is unlikely that
             * the network becomes available after a short while.
             */
            if (!NetworkInterface.GetIsNetworkAvailable())
            {
                Logger.Write(string.Format("CheckForUpdateService: No network connection is available. Will retry in {0} hours.", NO_NETWORK_RETRY_DELAY.Hours));
                Timer timer = this.pollTimer;
                if (timer != null)
                {
                    try
                    {
                        timer.Change(NO_NETWORK_RETRY_DELAY, this.configuration.UpdateCheckInterval);
                    }
                    catch (ObjectDisposedException)
                    {
                        // Timer was stopped meanwhile; nothing to reschedule
                    }
                }

                return;
            }

            if (this.CheckForUpdatesTimerExpired != null)
            {
                this.CheckForUpdatesTimerExpired();
            }            
        }

        /// <summary>
        ///     Method to handle when configuration changes.
        /// </summary>
        private void OnConfigurationChanged()
        {
            if ((this.pollTimer != null) && !this.configuration.AutoCheckForUpdates)
            {
                Logger.Write("CheckForUpdateService: Disable check-for-update");
                this.StopTimer();
            }
            else if (this.pollTimer == null && this.configuration.AutoCheckForUpdates)
            {
                Logger.Write("CheckForUpdateService: Enable check-for-update");
                this.StartTimer();
            }
        }        
    }
}
