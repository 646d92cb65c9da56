/*
 * Backs the general settings page: configuration toggles, a manual check for updates, saving a
 * diagnostic report and a per-softphone settings tree. On construction it registers with the
 * mediator and requests the configuration. Configuration replies fill the toggles only until
 * IsInitialized is set, one second after navigating to the page or on navigating away. A toggle
 * command flips its value and sends the whole configuration back for saving. A check for updates
 * shows a spinner, disables the button and starts a 30 second timer; the first of the timer tick,
 * the product update list or a check error restores the button, and error reports are forwarded as
 * critical error requests through the MVVM Light messenger.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Input;
using System.Windows.Threading;
using Shell.Application.ViewModel.Menu.ProductUpdate;
using Shell.Application.ViewModel.Menu.SoftphoneSettings;
using Shell.Domain.DataTransferObjects;
using Shell.Domain.Model.SoftphoneIntegrationService;
using Shell.Foundation.Win32Service;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using Microsoft.Practices.EnterpriseLibrary.Logging;
using Shell.Domain.Types;
using Shell.Domain.Types.SoftphoneSettings;
using Shell.Technical_Services.Messaging;

namespace Shell.Application.ViewModel.Menu
{
    public class GeneralSettingsUserControlViewModel : MenuContentViewModel
    {
        #region Fields

        /// <summary>
        /// Captures the synchronization context current at construction; the product list and the
        /// error requests are handled there through Post.
        /// </summary>
        private readonly AsyncOperation operation;
        private readonly IWin32Service win32Service;
        /// <summary>
        /// Runs for 30 seconds after a manual check; its first tick ends the check in the view
        /// whether or not a reply came.
        /// </summary>
        private readonly DispatcherTimer checkForUpdatesTimer;
        /// <summary>
        /// Ticks once, one second after navigation to the page, to mark the page initialized; after
        /// that, configuration replies are ignored.
        /// </summary>
        private readonly DispatcherTimer initializeTimer;
        /// <summary>
        /// Guards the timers, the initialized flag and the toggle values, which are touched by
        /// timer ticks, commands and mediator handlers.
        /// </summary>
        private readonly object lockObject;

        private readonly IMediatorFacade mediatorFacade;

        private bool isInitialized;
        private bool enablePresence;
        private bool showDashboard;
        private bool autoCheckForUpdates;
        private bool showCheckForUpdatesSpinner;
        private bool isCheckForUpdatesButtonEnabled;
        private Version introShownForVersion;
        private bool isNotBusy = true;
        private bool isXpressDeployed;

        #endregion

        #region Commands

        private ICommand launchUpdaterCmd;
        private ICommand saveEnablePresenceCmd;
        private ICommand saveShowDashboardCmd;
        private ICommand saveAutoCheckForUpdatesCmd;
        private ICommand checkForUpdatesCmd;
        private ICommand saveDiagnosticReportCmd;

        #endregion

        #region Properties

        /// <summary>
        /// Replaced as a whole on each softphone settings report; the change is raised by name
        /// because the auto-property raises none.
        /// </summary>
        public List<SoftphoneSettingsItemViewModel> SoftphonesSettings { get; set; }

        #endregion

        #region Constructors

        /// <summary>
        /// Fields and timers are set up before Register and the configuration request, so a reply
        /// delivered as soon as the request goes out finds everything ready.
        /// </summary>
        public GeneralSettingsUserControlViewModel(IWin32Service win32Service, IMediatorFacade mediatorFacade)
        {
            // The lock object, to avoid race conditions
            lockObject = new object();

            // Initialize the Win 32 service
            this.win32Service = win32Service;

            // Initialize the mediator facade
            this.mediatorFacade = mediatorFacade;

            // Awaiter to call the UI thread
            operation = AsyncOperationManager.CreateOperation(null);

            // Initialize the check for updates list
            CheckForUpdatesProductInfoCollection = new ObservableCollection<CheckForUpdateProductInfoViewModel>();

            // Initialize the initialize timer
            initializeTimer = new DispatcherTimer {Interval = new TimeSpan(0, 0, 1)};
            // DispatcherTimer ticks arrive on the thread that created the timer.
            initializeTimer.Tick += OnInitializeTimerTick;

            // Initialize the check for updates timer
            checkForUpdatesTimer = new DispatcherTimer {Interval = new TimeSpan(0, 0, 30)};
            checkForUpdatesTimer.Tick += OnCheckForUpdatesTimerTick;

            // Set the is check for updates button enabled property to true
            IsCheckForUpdatesButtonEnabled = true;

            // Register this with the mediator facade
            mediatorFacade.Register(this);

            // Send request configuration message bag
            mediatorFacade.NotifyColleagues<RequestConfigurationMessageBag>(
                "RequestConfigurationMessageBag",
                new RequestConfigurationMessageBag());
        }

        /// <summary>
        /// Detaches both tick handlers and unregisters from the mediator when the object is
        /// finalized.
        /// </summary>
        ~GeneralSettingsUserControlViewModel()
        {
            initializeTimer.Tick -= OnInitializeTimerTick;
            checkForUpdatesTimer.Tick -= OnCheckForUpdatesTimerTick;
            mediatorFacade.Unregister(this);
        }

        #endregion

        #region Methods

        /// <summary>
        /// Single tick of the initialize timer: marks the page initialized and stops the timer so
        /// it does not tick again every second.
        /// </summary>
        private void OnInitializeTimerTick(object sender, EventArgs e)
        {
            lock (lockObject)
            {
                // Stop the initialize timer
                StopInitializeTimer();
            }
        }

        /// <summary>
        /// Also called when navigating away, so the page counts as initialized even if the
        /// one-second tick never came; setting the flag when already true just raises the change
        /// again.
        /// </summary>
        private void StopInitializeTimer()
        {
            IsInitialized = true;
            initializeTimer.Stop();
        }

        /// <summary>
        /// Timeout for a manual check: after 30 seconds the spinner is hidden and the button
        /// enabled again even without a reply.
        /// </summary>
        private void OnCheckForUpdatesTimerTick(object sender, EventArgs e)
        {
            lock (lockObject)
            {
                // Stop the check for updates timer
                StopCheckForUpdatesTimer();
            }
        }

        /// <summary>
        /// Shared end of a check for updates, used by the timeout, the product list reply, the
        /// check error and navigation away; stopping a timer that is not running has no effect.
        /// </summary>
        private void StopCheckForUpdatesTimer()
        {
            // Hide the check for updates spinner
            ShowCheckForUpdatesSpinner = false;

            // Enable the check for updates button
            IsCheckForUpdatesButtonEnabled = true;

            // Stop the check for updates timer
            checkForUpdatesTimer.Stop();
        }

        #endregion

        #region Mediator Messages

        #region Incomming Messages

        /// <summary>
        /// Applies stored configuration to the toggles only while IsInitialized is false, that is,
        /// before the one-second initialize tick or navigation away; later replies leave the
        /// toggles as they are.
        /// </summary>
        [MediatorMessageSink("UpdateConfigurationMessageBag")]
        private void UpdateConfigurationHandler(UpdateConfigurationMessageBag messageBag)
        {
            if (IsInitialized) return;
            lock (lockObject)
            {
                ShowDashboard = messageBag.ShowDashboard;
                AutoCheckForUpdates = messageBag.AutoCheckForUpdates;
                EnablePresence = messageBag.EnablePresence;
                IntroShownForVersion = messageBag.IntroShownForVersion;
                // IsXpressDeployed is set only here and is not part of the save request built by
                // SaveConfiguration.
                IsXpressDeployed = messageBag.XpressDeployed;
            }
        }

        /// <summary>
        /// Rebuilds the product list from scratch on the captured context, one row per product
        /// info, then ends the pending check; an empty ProductInfos leaves the list empty but still
        /// restores the button.
        /// </summary>
        [MediatorMessageSink("UpdateProductUpdateInfosMessageBag")]
        private void UpdateCheckForUpdateProductInfoMessageBag(
            UpdateProductUpdateInfosMessageBag updateMessageBag)
        {
            operation.Post(post =>
            {
                // The bag travels as the Post state and is cast back; a null or other type ends
                // the callback without touching the list.
                var messageBag = post as UpdateProductUpdateInfosMessageBag;
                if (messageBag == null) return;

                lock (lockObject)
                {
                    // Clear the check for updates product info collection
                    CheckForUpdatesProductInfoCollection.Clear();

                    foreach (var productInfo in messageBag.ProductInfos)
                    {
                        CheckForUpdatesProductInfoCollection.Add(
                            new CheckForUpdateProductInfoViewModel
                            {
                                ProductName = productInfo.ProductName,
                                EnablerName = productInfo.EnablerName,
                                CanUpdate = productInfo.CanUpdate,
                                IsApplicationUpdate = productInfo.IsApplicationUpdate,
                                IsEnablerUpdate = productInfo.IsEnablerUpdate,
                                IsUpdateAvailable = productInfo.IsUpdateAvailable
                            });
                    }

                    // Stop the timer
                    StopCheckForUpdatesTimer();
                }
            }, updateMessageBag);
        }

        #endregion

        #region Outgoing Messages

        // NONE

        #endregion

        #endregion

        #region Bindable Properties

        public ObservableCollection<CheckForUpdateProductInfoViewModel> CheckForUpdatesProductInfoCollection { get; set; }

        /// <summary>
        /// Becomes true one second after navigation to the page or on navigation away, and nothing
        /// here sets it back to false; while true, configuration replies are ignored.
        /// </summary>
        public bool IsInitialized
        {
            get { return isInitialized; }
            set
            {
                isInitialized = value;
                RaisePropertyChanged("IsInitialized");
            }
        }

        /// <summary>
        /// Like the other bindable properties, the setter raises PropertyChanged on every
        /// assignment, even when the value is unchanged.
        /// </summary>
        public bool EnablePresence
        {
            get { return enablePresence; }
            set
            {
                enablePresence = value;
                RaisePropertyChanged("EnablePresence");
            }
        }

        public bool ShowDashboard
        {
            get { return showDashboard; }
            set
            {
                showDashboard = value;
                RaisePropertyChanged("ShowDashboard");
            }
        }

        public bool AutoCheckForUpdates
        {
            get { return autoCheckForUpdates; }
            set
            {
                autoCheckForUpdates = value;
                RaisePropertyChanged("AutoCheckForUpdates");
            }
        }

        public bool ShowCheckForUpdatesSpinner
        {
            get { return showCheckForUpdatesSpinner; }
            set
            {
                showCheckForUpdatesSpinner = value;
                RaisePropertyChanged("ShowCheckForUpdatesSpinner");
            }
        }

        public bool IsCheckForUpdatesButtonEnabled
        {
            get { return isCheckForUpdatesButtonEnabled; }
            set
            {
                isCheckForUpdatesButtonEnabled = value;
                RaisePropertyChanged("IsCheckForUpdatesButtonEnabled");
            }
        }

        public Version IntroShownForVersion
        {
            get { return introShownForVersion; }
            set
            {
                introShownForVersion = value;
                RaisePropertyChanged("IntroShownForVersion");
            }
        }

        public bool IsNotBusy
        {
            get { return isNotBusy; }
            private set
            {
                isNotBusy = value;
                RaisePropertyChanged("IsNotBusy");
            }
        }

        public bool IsXpressDeployed
        {
            get { return isXpressDeployed; }
            private set
            {
                isXpressDeployed = value;
                RaisePropertyChanged("IsXpressDeployed");
            }
        }


        #endregion

        #region Command Properties

        /// <summary>
        /// Each command property creates its RelayCommand on first read and returns the same
        /// instance afterwards.
        /// </summary>
        public ICommand LaunchUpdaterCmd
        {
            // The command takes a bool parameter from the binding, passed straight to
            // LaunchUpdater.
            get { return launchUpdaterCmd ?? (launchUpdaterCmd = new RelayCommand<bool>(LaunchUpdater)); }
        }

        public ICommand SaveEnablePresenceCmd
        {
            get { return saveEnablePresenceCmd ?? (saveEnablePresenceCmd = new RelayCommand(SaveEnablePresence)); }
        }

        public ICommand SaveShowDashboardCmd
        {
            get { return saveShowDashboardCmd ?? (saveShowDashboardCmd = new RelayCommand(SaveShowDashboard)); }
        }

        public ICommand SaveAutoCheckForUpdatesCmd
        {
            get
            {
                return saveAutoCheckForUpdatesCmd ??
                       (saveAutoCheckForUpdatesCmd = new RelayCommand(SaveAutoCheckForUpdates));
            }
        }

        public ICommand CheckForUpdatesCmd
        {
            get { return checkForUpdatesCmd ?? (checkForUpdatesCmd = new RelayCommand(CheckForUpdates)); }
        }

        public ICommand SaveDiagnosticReportCmd
        {
            get
            {
                return saveDiagnosticReportCmd ?? (saveDiagnosticReportCmd = new RelayCommand(SaveDiagnosticReport));
            }
        }

        #endregion

        #region Bindable Commands

        /// <summary>
        /// True sends a request to start the direct update procedure; false logs the interaction
        /// and asks for the app named Firmware Updater to be launched, with Id -1.
        /// </summary>
        private void LaunchUpdater(bool isApplicationUpdate)
        {
            if (isApplicationUpdate)
            {
                mediatorFacade.NotifyColleagues<RequestStartDirectUpdateProcedureMessageBag>("RequestStartDirectUpdateProcedureMessageBag", new RequestStartDirectUpdateProcedureMessageBag());
            }
            else
            {
                Logger.Write("[Track:UI Interaction.Launch firmware updater]", "RI");
                // Request the launch of the firmware updater
                mediatorFacade.NotifyColleagues<RequestLaunchAppMessageBag>("RequestLaunchAppMessageBag",
                                                                            new RequestLaunchAppMessageBag
                                                                                {Id = -1, App = "Firmware Updater"});
            }
        }

        /// <summary>
        /// Flips the current value rather than reading one from the view, then saves; holding the
        /// lock keeps the flip and the values sent by SaveConfiguration together.
        /// </summary>
        private void SaveEnablePresence()
        {
            lock (lockObject)
            {
                EnablePresence = !EnablePresence;
                SaveConfiguration();
            }
        }

        private void SaveShowDashboard()
        {
            lock (lockObject)
            {
                ShowDashboard = !ShowDashboard;
                SaveConfiguration();
            }
        }

        private void SaveAutoCheckForUpdates()
        {
            lock (lockObject)
            {
                AutoCheckForUpdates = !AutoCheckForUpdates;
                SaveConfiguration();
            }
        }

        /// <summary>
        /// Sends the four user-editable values in one save request, so each toggle command saves
        /// all of them, not just the one that changed.
        /// </summary>
        private void SaveConfiguration()
        {
            var messageBag = new RequestConfigurationSaveMessageBag
                                 {
                                     ShowDashboard = ShowDashboard,
                                     AutoCheckForUpdates = AutoCheckForUpdates,
                                     EnablePresence = EnablePresence,
                                     IntroShownForVersion = IntroShownForVersion
                                 };

            mediatorFacade.NotifyColleagues<RequestConfigurationSaveMessageBag>(
                "RequestConfigurationSaveMessageBag", messageBag);
        }

        /// <summary>
        /// Under the lock the page enters its waiting state and the 30 second timeout is armed
        /// before the request goes out, so a fast reply finds the timer running and stops it.
        /// </summary>
        private void CheckForUpdates()
        {
            Logger.Write("[Track:UI Interaction.Check for updates]", "RI");

            lock (lockObject)
            {
                // Show the check for updates spinner
                ShowCheckForUpdatesSpinner = true;

                // Disable the check for updates button
                IsCheckForUpdatesButtonEnabled = false;

                // Start the check for updates timer
                checkForUpdatesTimer.Start();
            }

            // Notify request check for updates
            mediatorFacade.NotifyColleagues(
                "RequestCheckForUpdatesMessageBag", new RequestCheckForUpdatesMessageBag());
        }

        /// <summary>
        /// Asks the dialog service for a target zip path; a null result sends nothing, otherwise
        /// the chosen path goes out in a save request.
        /// </summary>
        private void SaveDiagnosticReport()
        {
            Logger.Write("[Track:UI Interaction.Save diagnostic report]", "RI");
            var path = win32Service.SaveFileDialog("RalmeVex Diagnostic Report.zip",
                                                 "*.zip",
                                                 "Zip Files | *.zip");

            if (path != null)
            {
                mediatorFacade.NotifyColleagues(
                    "RequestSaveDiagnosticReportMessageBag",
                    new Domain.DataTransferObjects.RequestSaveDiagnosticReportMessageBag { FileName = path });
            }
        }

        #endregion

        #region Mediator Messages

        #region Incomming Messages

        /// <summary>
        /// Forwards a settings read error as a critical error request on the ShowErrorMessage
        /// token, on the captured context; the write and diagnostic report error handlers below do
        /// the same for their own bags.
        /// </summary>
        [MediatorMessageSink("ReportGeneralSettingsReadErrorMessageBag")]
        private void ReportGeneralSettingsReadErrorMessageBag(
            ReportGeneralSettingsReadErrorMessageBag messageBag)
        {
            operation.Post(post =>
            {
                var reportGeneralSettingsReadErrorMessageBag =
                    post as ReportGeneralSettingsReadErrorMessageBag;
                if (reportGeneralSettingsReadErrorMessageBag == null) return;

                Messenger.Default.Send(
                    new HomeUserControlViewModel.ErrorMessageRequest
                    (
                        messageBag.Error.Title,
                        messageBag.Error.Description,
                        HomeUserControlViewModel.ErrorMessageRequest.SeverityLevel.Critical
                    ), "ShowErrorMessage"
                );
            }, messageBag);
        }

        [MediatorMessageSink("ReportGeneralSettingsWriteErrorMessageBag")]
        private void ReportGeneralSettingsWriteErrorMessageBag(
            ReportGeneralSettingsWriteErrorMessageBag messageBag)
        {
            operation.Post(post =>
            {
                var messagebBag = post as ReportGeneralSettingsWriteErrorMessageBag;
                if (messagebBag == null) return;

                Messenger.Default.Send(
                    new HomeUserControlViewModel.ErrorMessageRequest
                    (
                        messageBag.Error.Title,
                        messageBag.Error.Description,
                        HomeUserControlViewModel.ErrorMessageRequest.SeverityLevel.Critical
                    ), "ShowErrorMessage"
                );
            }, messageBag);
        }

        [MediatorMessageSink("ReportDiagnosticReportErrorMessageBag")]
        private void ReportDiagnosticReportErrorMessageBag(
            ReportDiagnosticReportErrorMessageBag messageBag)
        {
            operation.Post(post =>
            {
                var reportSaveDiagnosticReportErrorMessageBag =
                    post as ReportDiagnosticReportErrorMessageBag;
                if (reportSaveDiagnosticReportErrorMessageBag == null) return;

                Messenger.Default.Send(
                    new HomeUserControlViewModel.ErrorMessageRequest
                    (
                        messageBag.Error.Title,
                        messageBag.Error.Description,
                        HomeUserControlViewModel.ErrorMessageRequest.SeverityLevel.Critical
                    ), "ShowErrorMessage"
                );
            }, messageBag);
        }

        /// <summary>
        /// Unlike the other error handlers, first ends the pending check at once on the calling
        /// thread, then shows the error through the captured context.
        /// </summary>
        [MediatorMessageSink("ReportCheckForUpdatesErrorMessageBag")]
        private void ReportCheckForUpdatesErrorMessageBag(
            ReportCheckForUpdatesErrorMessageBag messageBag)
        {
            lock (lockObject)
            {
                StopCheckForUpdatesTimer();
            }

            operation.Post(post =>
            {
                var reportCheckForUpdatesErrorMessageBag = post as ReportCheckForUpdatesErrorMessageBag;
                if (reportCheckForUpdatesErrorMessageBag == null) return;

                Messenger.Default.Send(
                    new HomeUserControlViewModel.ErrorMessageRequest
                    (
                        messageBag.Error.Title,
                        messageBag.Error.Description,
                        HomeUserControlViewModel.ErrorMessageRequest.SeverityLevel.Critical
                    ), "ShowErrorMessage"
                );
            }, messageBag);
        }

        /// <summary>
        /// Builds the softphone settings tree: one item per integration model, one group per
        /// setting group, one entry per setting that CreateSettingsItem can map, with null lists
        /// treated as empty. Example: a model with two groups, the first holding one bool setting
        /// and the second only unsupported settings, yields two groups, the second with no
        /// settings, and HasSettings true.
        /// </summary>
        [MediatorMessageSink("ReportSoftphoneSettingsMessageBag")]
        private void ReportSoftphoneSettings(ReportSoftphoneSettingsMessageBag bag)
        {
            // Filled locally and only then copied into a new list and published, so bindings see a
            // single finished replacement.
            var localSoftphonesSettings = new ObservableCollection<SoftphoneSettingsItemViewModel>();
            if (bag.SoftphoneIntegrationModels != null)
            {
                foreach (var softphoneIntegrationModel in bag.SoftphoneIntegrationModels)
                {
                    var softphoneSetting = new SoftphoneSettingsItemViewModel();
                    var settingsGroup = new List<SoftphoneSettingsGroupItemViewModel>();
                    if (softphoneIntegrationModel.SoftphoneSettingGroups != null)
                    {
                        foreach (var group in softphoneIntegrationModel.SoftphoneSettingGroups)
                        {
                            var groupItem = new SoftphoneSettingsGroupItemViewModel { GroupName = group.Name };
                            var settingsItems = new List<BaseSoftphoneSettingsItemViewModel>();
                            if (group.Settings != null)
                            {
                                foreach (var setting in group.Settings)
                                {
                                    var createdSetting = CreateSettingsItem(setting);
                                    // Unsupported setting types come back null and are skipped;
                                    // HasSettings turns true only when a setting is actually
                                    // added.
                                    if (createdSetting != null)
                                    {
                                        settingsItems.Add(createdSetting);
                                        //indicates that at least there is one setting (each setting has at least  one group)
                                        softphoneSetting.HasSettings = true;
                                    }
                                }
                            }
                            // A group is kept even when none of its settings could be mapped.
                            groupItem.Settings = settingsItems;
                            settingsGroup.Add(groupItem);
                        }
                    }
                    softphoneSetting.SoftphoneName = softphoneIntegrationModel.SoftphoneName;
                    softphoneSetting.SettingGroups = settingsGroup;
                    localSoftphonesSettings.Add(softphoneSetting);
                }
            }
            RaisePropertyChanged("HasSettings");
            // Not posted through operation, so the replacement happens on whichever thread
            // delivers the report.
            SoftphonesSettings = new List<SoftphoneSettingsItemViewModel>(localSoftphonesSettings);
            RaisePropertyChanged("SoftphonesSettings");
        }

        #endregion

        #region Outgoing Messages

        // NONE

        #endregion

        #endregion

        #region Navigation

        public override void OnNavigatedTo()
        {
            // Request softphone settings
            mediatorFacade.NotifyColleagues<RequestSoftphoneSettingsMessageBag>(
                "RequestSoftphoneSettingsMessageBag", new RequestSoftphoneSettingsMessageBag());
            // Started after the softphone settings request; its tick one second later ends the
            // window in which configuration replies are applied.
            lock (lockObject)
            {
                // Start the initialize timer
                initializeTimer.Start();
            }
        }

        /// <summary>
        /// Leaving the page ends any pending check and marks the page initialized, so configuration
        /// replies stay ignored even if the initialize tick never fired.
        /// </summary>
        public override void OnNavigatedFrom()
        {
            lock (lockObject)
            {
                // Stop the timer
                StopCheckForUpdatesTimer();

                // Stop the initialize timer
                StopInitializeTimer();
            }
        }

        #endregion

        #region Private Methods

        #region CreateSettingsItem

        /// <summary>
        /// Maps a setting to its view model by runtime type; only BoolSoftphoneSetting is handled,
        /// and any other type or a null setting gives null.
        /// </summary>
        private BaseSoftphoneSettingsItemViewModel CreateSettingsItem(ISoftphoneSetting setting)
        {
            if (setting is BoolSoftphoneSetting)
            {
                return CreateBoolSettingsItem((BoolSoftphoneSetting) setting);
            }
            return null;
        }

        private BoolSoftphoneSettingsItemViewModel CreateBoolSettingsItem(
            BoolSoftphoneSetting setting)
        {
            // Both the setting object and its current value are handed to the item, together with
            // the mediator.
            return new BoolSoftphoneSettingsItemViewModel(mediatorFacade, setting, setting.Value);
        }

        #endregion

        #endregion
    }
}
