/*
 * Drives the main shell view: it keeps one tile view model per connected device, picks which
 * content (device tile, menu or intro) is shown, and overlays apply-settings and error dialogs on
 * top. Device and configuration data arrive through mediator sink handlers, which marshal their
 * work onto the context captured at construction and then auto-select a device. Navigation
 * requests arrive as Messenger messages, and each one passes through ResolveNavigation first. When
 * unwritten settings block a move, the target is parked in pendingContentViewRequest. It is then
 * shown once the apply-progress task ends or the user exits without applying, and dropped if the
 * user cancels.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using Microsoft.Practices.EnterpriseLibrary.Logging;
using Shell.Application.Locator;
using Shell.Application.ViewModel.DialogBoxes;
using Shell.Application.ViewModel.Intro;
using Shell.Application.ViewModel.Menu;
using Shell.Domain.DataTransferObjects;
using Shell.Foundation.Win32Service;
using Shell.Technical_Services.Messaging;

namespace Shell.Application.ViewModel {
    /// <summary>
    /// Main application view model 
    /// </summary>
    public class HomeUserControlViewModel : ViewModelBase {
        /// <summary>
        /// Payload for the untokened Messenger registration that jumps straight to the tile whose
        /// Id equals DeviceId.
        /// </summary>
        public class DeviceNavigationRequest {
            public int DeviceId { get; set; }
        }

        /// <summary>
        /// Payload for "ShowErrorMessage"; Severity decides whether a request may replace an error
        /// dialog that is already open.
        /// </summary>
        public class ErrorMessageRequest {
            public enum SeverityLevel { Info, Critical }
            public ErrorMessageRequest(string title, string message, SeverityLevel severity) {
                Title = title;
                Message = message;
                Severity = severity;
            }
            public string Title { get; set; }
            public string Message { get; set; }
            public SeverityLevel Severity { get; set; }
        }

        private IViewModelLocator locator;
        private IWin32Service win32Service;

        /// <summary>
        /// Tiles keyed by device data model Id, mirroring DeviceCentricElements; keys use boxed
        /// Equals, so create and delete bags must carry ids of the same runtime type to match.
        /// </summary>
        private Dictionary<object, DeviceCentricTileViewModel> viewModelsDictionary;
        /// <summary>
        /// Created with no user state and used only through Post, so handler bodies run on the
        /// SynchronizationContext that was current when this instance was built.
        /// </summary>
        private AsyncOperation operation;
        /// <summary>
        /// Navigation target parked while the apply-settings dialog blocks navigation; consumed by
        /// ChangeToRequestedContentViewIfAny and cleared on cancel.
        /// </summary>
        private ContentViewModel pendingContentViewRequest;
        /// <summary>
        /// Set only when the intro is opened from the menu, so closing it returns to the menu
        /// rather than to a device.
        /// </summary>
        private bool introductionOpenedFromHelpMenu;
        private IMediatorFacade mediatorFacade;

        public HomeUserControlViewModel(IViewModelLocator locator, IWin32Service win32Service, IMediatorFacade mediatorFacade) {
            this.locator = locator;
            this.win32Service = win32Service;
            this.mediatorFacade = mediatorFacade;

            // Capturing the context here means the constructor must run on the UI thread for later
            // Posts to update bound collections there.
            this.operation = AsyncOperationManager.CreateOperation(null);
            
            // Create our view model dictionary
            viewModelsDictionary = new Dictionary<object, DeviceCentricTileViewModel>();

            // Create our observable collection for binding in the UI
            DeviceCentricElements = new ObservableCollection<DeviceCentricTileViewModel>();
        
            // Each registration pairs a string token with a handler; the string payload itself is
            // ignored by every handler.
            Messenger.Default.Register<string>(this, "NavigateToggleMenuView", NavigateToggleMenuView);
            Messenger.Default.Register<string>(this, "NavigateOpenIntroductionView", NavigateOpenIntroductionView);
            Messenger.Default.Register<string>(this, "NavigateCloseIntroductionView", NavigateCloseIntroductionView);
            Messenger.Default.Register<string>(this, "DialogRequestApplySettings", DialogRequestApplySettings);
            Messenger.Default.Register<string>(this, "DialogRequestExitSettingsNoApply", DialogRequestExitSettingsNoApply);
            Messenger.Default.Register<string>(this, "DialogRequestCancelApplySettings", DialogRequestCancelApplySettings);
            Messenger.Default.Register<string>(this, "DialogRequestErrorMessageConfirmed", DialogRequestErrorMessageConfirmed);
            Messenger.Default.Register<string>(this, "ShowApplySettingsDialog", ShowApplySettingsDialog);
            Messenger.Default.Register<string>(this, "ShowApplySettingsProgress", ShowApplySettingsProgress);
            Messenger.Default.Register<ErrorMessageRequest>(this, "ShowErrorMessage", ShowErrorMessage);
            // Registered without a token, so any DeviceNavigationRequest sent on the default
            // messenger reaches this handler.
            Messenger.Default.Register<DeviceNavigationRequest>(this, NavigateToSpecificDeviceById);

            // Registering before the two requests below lets any replies delivered to the
            // MediatorMessageSink handlers reach this instance.
            mediatorFacade.Register(this);

            mediatorFacade.NotifyColleagues<RequestDeviceDataModelUpdateMessageBag>("RequestDeviceDataModelUpdateMessageBag", new RequestDeviceDataModelUpdateMessageBag());
            mediatorFacade.NotifyColleagues<RequestConfigurationMessageBag>("RequestConfigurationMessageBag", new RequestConfigurationMessageBag());

            // Otherwise we would block navigation untill carousel animation completes
            CanNavigate = true;
        }

        /// <summary>
        /// Runs only when the garbage collector finalizes the instance, so mediator unregistration
        /// happens at no predictable time.
        /// </summary>
        ~HomeUserControlViewModel() {
            mediatorFacade.Unregister(this);
        }

        /// <summary>
        /// Indicates whether we should show the intro for currently shown user control
        /// </summary>
        [MediatorMessageSink("UpdateConfigurationMessageBag")]
        void UpdateConfigurationHandler(UpdateConfigurationMessageBag messageBag) {
            // Begin "IntroSliderViewModel"
            Version version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            if (messageBag.IntroShownForVersion < version) {
                CurrentViewModel = locator.IntroSliderViewModel;
                IsShowingIntro = true;
                IsHomeView = false;

                // Change IntroShownForVersion in persisted configuration
                RequestConfigurationSaveMessageBag messageBagToSave = new RequestConfigurationSaveMessageBag();
                // The save bag carries the whole configuration, so the other settings are copied
                // unchanged and only the version is replaced.
                messageBagToSave.AutoCheckForUpdates = messageBag.AutoCheckForUpdates;
                messageBagToSave.EnablePresence = messageBag.EnablePresence;
                messageBagToSave.IntroShownForVersion = version;
                messageBagToSave.ShowDashboard = messageBag.ShowDashboard;
                mediatorFacade.NotifyColleagues<RequestConfigurationSaveMessageBag>("RequestConfigurationSaveMessageBag", messageBagToSave);
            }
            // End "IntroSliderViewModel"
        }

        /// <summary>
        /// Responds on createOrUpdateDeviceDataModelMessageBag messages
        /// </summary>
        [MediatorMessageSink("CreateOrUpdateDeviceDataModelMessageBag")]
        void CreateOrUpdateDeviceDataModelHandler(CreateOrUpdateDeviceDataModelMessageBag createOrUpdateDeviceDataModelMessageBag) {
            // The bag is passed as Post state and cast back inside, so the dictionary and
            // collection are only touched on the captured context.
            operation.Post(post => {
                CreateOrUpdateDeviceDataModelMessageBag messageBag = post as CreateOrUpdateDeviceDataModelMessageBag;

                // Sanity check
                if (messageBag == null || messageBag.DeviceDataModel == null) { return; }

                // Skip pairing a headset for now
                if (messageBag.DeviceDataModel.SupportsChildDevices) { return; }

                // oldIsOnline really flags a device that should be auto-selected: an existing tile
                // that was offline and is now online, or a new tile that is online.
                bool oldIsOnline;
                bool isOverAir;
                DeviceCentricTileViewModel dcVm;

                if (viewModelsDictionary.ContainsKey(messageBag.DeviceDataModel.Id)) {
                    dcVm = viewModelsDictionary[messageBag.DeviceDataModel.Id];
                    isOverAir = false;
                    // Read before the update below, while the tile still holds the previous
                    // offline state.
                    oldIsOnline = dcVm.IsOffline && !messageBag.DeviceDataModel.IsOffline;

                    DeviceCentricTileViewModelBuilder.UpdateDeviceCentricTileViewModel(messageBag.DeviceDataModel, dcVm, mediatorFacade);
                } else {                    
                    dcVm = DeviceCentricTileViewModelBuilder.CreateDeviceCentricTileViewModel(messageBag.DeviceDataModel, win32Service, mediatorFacade);
                    isOverAir = true;
                    // A freshly built tile already reflects the incoming model, so its current
                    // online state is used.
                    oldIsOnline = dcVm.IsOnline;

                    DeviceCentricElements.Add(dcVm);
                    viewModelsDictionary[messageBag.DeviceDataModel.Id] = dcVm;
                }

                // Recomputed after each add so the device area appears as soon as the first tile
                // exists.
                ShowAttachedFenlarioDevices = viewModelsDictionary.Count > 0;

                // Skip auto-navigation for "MenuUserControlViewModel"
                if (CurrentViewModel is MenuUserControlViewModel) { return; }

                // Skip auto-navigation for "IntroSliderViewModel"
                if (CurrentViewModel is IntroSliderViewModel) { return; }

                // A device tile that is on a tab other than home also suppresses auto-navigation,
                // so the user is not pulled away mid-edit.
                DeviceCentricTileViewModel currentDcVm = CurrentViewModel as DeviceCentricTileViewModel;
                if (currentDcVm != null && !currentDcVm.IsHomeTab) { return; }

                // Priority order: a device coming online wins, then a new device fills an empty
                // selection, then a new device replaces a current offline tile that first
                // connected later than it.
                if (oldIsOnline) { // Device just came online
                    SelectedDevice = dcVm;
                }
                else if (isOverAir) {
                    // A new device that matches none of these keeps the existing selection, and
                    // the line after the branch re-shows that selected tile.
                    if (SelectedDevice == null) {
                        SelectedDevice = dcVm;
                    }
                    else if (currentDcVm != null && currentDcVm.IsOffline && currentDcVm.FirstTimeConnected > dcVm.FirstTimeConnected) {
                        SelectedDevice = dcVm;
                    }
                }

                // Reached for every update that was not skipped, so the shown view follows the
                // selection even when it did not change.
                CurrentViewModel = SelectedDevice;
            }, createOrUpdateDeviceDataModelMessageBag);
        }

        /// <summary>
        /// Responds on DeleteDeviceDataModelMessageBag messages
        /// </summary>
        [MediatorMessageSink("DeleteDeviceDataModelMessageBag")]
        void DeleteDeviceDataModelHandler(DeleteDeviceDataModelMessageBag deleteDeviceDataModelMessageBag) {
            // Posted like the create handler so removal happens on the same context as additions.
            operation.Post(post => {
                DeleteDeviceDataModelMessageBag messageBag = post as DeleteDeviceDataModelMessageBag;

                // Sanity check
                if (messageBag == null) { return; }
                // Unknown ids are ignored, so a repeated delete for the same device does nothing.
                if (!viewModelsDictionary.ContainsKey(messageBag.Id)) { return; }

                DeviceCentricTileViewModel dcVm = viewModelsDictionary[messageBag.Id];
                viewModelsDictionary.Remove(messageBag.Id);
                DeviceCentricElements.Remove(dcVm);

                // The last remaining tile becomes selected regardless of which one was removed;
                // with none left the selection becomes null.
                if (DeviceCentricElements.Any()) {
                    SelectedDevice = DeviceCentricElements.Last();
                } else {
                    SelectedDevice = null;
                }

                ShowAttachedFenlarioDevices = viewModelsDictionary.Count > 0;

                // Go back to default view
                if (IsHomeView) {
                    // Only replaces the content when a device view is showing, so the menu or
                    // intro stay open; a null selection clears Title via the CurrentViewModel
                    // setter.
                    CurrentViewModel = SelectedDevice;
                }
            }, deleteDeviceDataModelMessageBag);
        }

        public ObservableCollection<DeviceCentricTileViewModel> DeviceCentricElements { get; set; }

        // This is the part of the ViewModel representing the title of the content
        private string title;
        public string Title {
            get { return title; }
            set {
                title = value;
                RaisePropertyChanged("Title");
            }
        }

        private bool canNavigate;
        /// <summary>
        /// Private setter: it is set false while a dialog is open, and only the dialog handlers and
        /// ResolveNavigation set it back to true.
        /// </summary>
        public bool CanNavigate {
            get { return canNavigate; }
            private set { 
                canNavigate = value;
                RaisePropertyChanged("CanNavigate");
            }
        }

        private bool showAttachedFenlarioDevices;
        // Use to show the Fenlario Device area or not
        public bool ShowAttachedFenlarioDevices {
            get { return showAttachedFenlarioDevices; }
            set { 
                showAttachedFenlarioDevices = value;
                RaisePropertyChanged("ShowAttachedFenlarioDevices");
            }
        }

        private bool isShowingIntro;
        // Use to show the introduction pages
        public bool IsShowingIntro {
            get { return isShowingIntro; }
            set { 
                isShowingIntro = value;
                RaisePropertyChanged("IsShowingIntro");
            }
        }

        // Home tab side
        public ICommand SelectedDeviceChangedCmd {
            get {
                // Created lazily on first read and reused, so bindings always get the same command
                // instance.
                if (selectedDeviceChangedCmd == null) {
                    selectedDeviceChangedCmd = new RelayCommand(NavigateToDeviceView);
                }

                return selectedDeviceChangedCmd;
            }
        }

        void NavigateToDeviceView() {
            NavigateToDeviceView("Navigating");
        }

        private void NavigateToDeviceView(string message) {
            var dcVm = CurrentViewModel as DeviceCentricTileViewModel;
            // Skips work when the selected tile is already the displayed one, which avoids
            // reopening the apply dialog for a no-op selection.
            if (dcVm != null && SelectedDevice != null && SelectedDevice.Id == dcVm.Id) { return; }

            // If we can't navigate, then warn the user
            if (!ResolveNavigation()) { 
                // The selection has already moved through binding; cancelling restores it, and
                // applying or exiting shows this parked tile.
                pendingContentViewRequest = SelectedDevice; 
            } else {
                CurrentViewModel = SelectedDevice;
                if (SelectedDevice != null) { SelectedDevice.GotFocus(); }
                IsHomeView = true;
                IsShowingIntro = false;
            }
        }

        private DeviceCentricTileViewModel selectedDevice;
        public DeviceCentricTileViewModel SelectedDevice {
            get { return selectedDevice; }
            set { 
                selectedDevice = value;
                RaisePropertyChanged("SelectedDevice");
            }
        }

        // This is the part of the ViewModel representing the actual content
        // to be displayed in the left section of the side bar
        // We allow the View to store its data context, hence NULL
        private ContentViewModel currentViewModel;
        public ContentViewModel CurrentViewModel {
            get { return currentViewModel; }
            set {
                // The outgoing view is notified before the field changes, and assigning the same
                // instance again still calls OnNavigatedFrom and OnNavigatedTo on it.
                if (currentViewModel != null) {
                    currentViewModel.OnNavigatedFrom();
                }

                // Title is copied once here, so later changes to the content's own Title are not
                // reflected unless the view is set again.
                currentViewModel = value;
                if (currentViewModel != null) {
                    currentViewModel.OnNavigatedTo();
                    Title = currentViewModel.Title;
                } else {
                    Title = null;
                }

                RaisePropertyChanged("CurrentViewModel");
            }
        }

        private void NavigateToggleMenuView(string message) {
            // If we can't navigate, then wait for user to resolve
            if (!ResolveNavigation()) {
                pendingContentViewRequest = locator.MenuUserControlViewModel;
            } else {
                Logger.Write("[Track:UI Interaction.Menu toggle]", "RI"); // Log
                // Check whether Menu or not 
                if (CurrentViewModel is MenuUserControlViewModel) { // Toggle back
                    // Returning from the menu with no selection falls back to the first tile, or
                    // to null when no device is attached.
                    if (SelectedDevice == null) { SelectedDevice = DeviceCentricElements.FirstOrDefault(); }
                    CurrentViewModel = SelectedDevice;
                    if (SelectedDevice != null) { SelectedDevice.GotFocus(); }
                    IsHomeView = true;
                    IsShowingIntro = false;
                } else {
                    CurrentViewModel = locator.MenuUserControlViewModel;
                    IsHomeView = false;
                    IsShowingIntro = false;
                }
            }
        }

        private void NavigateCloseIntroductionView(string message) {
            if (CurrentViewModel is IntroSliderViewModel) {
                // Only acts when the intro is really showing, so a stray close message on another
                // view changes nothing.
                if (introductionOpenedFromHelpMenu) {
                    introductionOpenedFromHelpMenu = false;

                    CurrentViewModel = locator.MenuUserControlViewModel;
                    IsHomeView = false;
                } else {
                    // An intro shown at startup on a version change lands here, because that path
                    // never sets introductionOpenedFromHelpMenu.
                    if (SelectedDevice == null) { SelectedDevice = DeviceCentricElements.FirstOrDefault(); }
                    CurrentViewModel = SelectedDevice;
                    if (SelectedDevice != null) { SelectedDevice.GotFocus(); }
                    IsHomeView = true;
                }

                IsShowingIntro = false;
            }
        }
        
        private void NavigateOpenIntroductionView(string message) {
            CurrentViewModel = locator.IntroSliderViewModel;
            IsHomeView = false;
            IsShowingIntro = true;

            // Opening does not pass through ResolveNavigation, so unwritten device settings do not
            // block the intro.
            introductionOpenedFromHelpMenu = true;
        }

        private void NavigateToSpecificDeviceById(DeviceNavigationRequest obj) {
            // An unknown DeviceId gives null; the parked request is then null and nothing is shown
            // later.
            var selDevice = DeviceCentricElements.FirstOrDefault(sd => sd.Id == obj.DeviceId);
            var currentSelVm = CurrentViewModel as DeviceCentricTileViewModel;
            if (currentSelVm != null && SelectedDevice != null && selDevice != null && SelectedDevice.Id == currentSelVm.Id 
                && currentSelVm.Id == selDevice.Id) { return; }

            // When navigation is blocked the target is parked and the current view stays as is.
            if (!ResolveNavigation()) { pendingContentViewRequest = selDevice; return; }

            if (selDevice != null) {
                SelectedDevice = selDevice;
                CurrentViewModel = SelectedDevice;
                SelectedDevice.GotFocus();
                IsHomeView = true;
                IsShowingIntro = false;
            }
        }

        private bool isHomeView = true;
        public bool IsHomeView {
            get { return isHomeView; }
            set { 
                isHomeView = value;
                RaisePropertyChanged("IsHomeView");
            }
        }

        private ViewModelBase currentDialogViewModel;
        private ICommand selectedDeviceChangedCmd;
        // This is the part of the ViewModel representing the actual dialog to be displayed on top of the sidebar
        // We allow the View to store its data context, hence NULL
        public ViewModelBase CurrentDialogViewModel {
            get { return currentDialogViewModel; }
            set { 
                currentDialogViewModel = value;
                RaisePropertyChanged("CurrentDialogViewModel");
            }
        }

        /// <summary>
        /// Shared delay run on a pool thread: the progress dialog stays up for its 2000 ms sleep
        /// before the continuation closes it.
        /// </summary>
        static Action io = new Action(() => {
            System.Threading.Thread.Sleep(2000);
        });

        private void ShowApplySettingsDialog(string message) {
            CanNavigate = false;
            // Navigation stays locked until one of the dialog handlers re-enables it.
            CurrentDialogViewModel = new ApplySettingsViewModel(true) { ShowProgressUi = false };
        }

        private void ShowApplySettingsProgress(string message) {
            ApplySettingsViewModel applyDialog = CurrentDialogViewModel as ApplySettingsViewModel;
            if (applyDialog != null) {
                applyDialog.ShowProgressUi = true;
            } else {
                CanNavigate = false;
                // Used when progress is requested with no confirmation dialog open, so the dialog
                // shows progress straight away.
                applyDialog = new ApplySettingsViewModel(false) { ShowProgressUi = true };
                CurrentDialogViewModel = applyDialog;
            }

            // Throws InvalidOperationException when no SynchronizationContext is current, so this
            // handler must run on the UI thread for the continuation to update bound properties.
            var ui = TaskScheduler.FromCurrentSynchronizationContext();
            var tf = Task.Factory;
            Task task = tf.StartNew(io);
            task.ContinueWith(_ => {
                // Re-reads the dialog because an error dialog may have replaced it during the
                // delay; in that case nothing is closed and navigation stays locked until the
                // error is confirmed.
                applyDialog = CurrentDialogViewModel as ApplySettingsViewModel;
                if (applyDialog != null) {
                    applyDialog.ShowProgressUi = false;
                    CurrentDialogViewModel = null;
                    DeviceCentricTileViewModel dcVm = CurrentViewModel as DeviceCentricTileViewModel;
                    if (dcVm != null) dcVm.IsHomeTab = true;
                    CanNavigate = true;
                    ChangeToRequestedContentViewIfAny();
                }
            }, ui);
        }
        
        private void ShowErrorMessage(ErrorMessageRequest errorMessageRequest) {
            // Don't update on info background job trying to update if error is showing
            ErrorMessageViewModel errMsgDialog = CurrentDialogViewModel as ErrorMessageViewModel;
            // With an error already open, Info requests and repeats of the same message are
            // dropped, while a Critical request with a new message replaces it.
            if (errMsgDialog != null && (errorMessageRequest.Severity == ErrorMessageRequest.SeverityLevel.Info || errMsgDialog.Message == errorMessageRequest.Message)) { return; }

            CanNavigate = false;            
            // A running apply dialog has its progress turned off before the error dialog takes its
            // place.
            ApplySettingsViewModel applyDialog = CurrentDialogViewModel as ApplySettingsViewModel;
            if (applyDialog != null) {
                applyDialog.ShowProgressUi = false;
                CurrentDialogViewModel = null;
            }
            CurrentDialogViewModel = new ErrorMessageViewModel(errorMessageRequest.Title, errorMessageRequest.Message);
        }

        private void DialogRequestApplySettings(string message) {
            DeviceCentricTileViewModel dcVm = CurrentViewModel as DeviceCentricTileViewModel;
            if (dcVm != null) {
                // The tile Id is cast to int because the ApplySettings message carries an int
                // payload.
                Messenger.Default.Send<int>((int)dcVm.Id, "ApplySettings");
            }
        }

        private void DialogRequestExitSettingsNoApply(string message) {
            CanNavigate = true;

            DeviceCentricTileViewModel dcVm = CurrentViewModel as DeviceCentricTileViewModel;
            // The device is told to discard its changes before the dialog closes and any parked
            // navigation runs.
            if (dcVm != null) { Messenger.Default.Send<int>((int)dcVm.Id, "ExitSettingsNoApply"); }
            ApplySettingsViewModel applyDialog = CurrentDialogViewModel as ApplySettingsViewModel;
            if (applyDialog != null) {
                applyDialog.ShowProgressUi = false;
                CurrentDialogViewModel = null;
            }

            ChangeToRequestedContentViewIfAny();
        }

        private void DialogRequestCancelApplySettings(string message) {
            CanNavigate = true;
            // Dropping the parked target keeps the user on the current device with its unwritten
            // settings.
            pendingContentViewRequest = null;

            ApplySettingsViewModel applyDialog = CurrentDialogViewModel as ApplySettingsViewModel;
            if (applyDialog != null) {
                applyDialog.ShowProgressUi = false;
                CurrentDialogViewModel = null;
            }

            DeviceCentricTileViewModel dcVm = CurrentViewModel as DeviceCentricTileViewModel;
            // Puts the list selection back on the displayed tile after the selection change that
            // opened the dialog.
            if (dcVm != null) { SelectedDevice = dcVm; }
        }

        private void DialogRequestErrorMessageConfirmed(string message) {
            CanNavigate = true;
            // Closing the error does not run the parked navigation; that target stays until a
            // later dialog action uses or clears it.
            CurrentDialogViewModel = null;
        }

        private bool ResolveNavigation() {
            // An open dialog always blocks, so callers park their target instead.
            if (!CanNavigate) { return false; }
            DeviceCentricTileViewModel dcVm = CurrentViewModel as DeviceCentricTileViewModel;
            if (dcVm != null) {
                // Unwritten settings with validation errors do not block: the move goes ahead and
                // the tile is reset to its home tab.
                if (dcVm.HasUnwrittenSettings && !dcVm.HasValidationErrors) {
                    CurrentDialogViewModel = new ApplySettingsViewModel(true) { ShowProgressUi = false };
                    return CanNavigate = false;
                } else {
                    // Switching back to the home tab before leaving means the tile reopens on home
                    // later.
                    if (!dcVm.IsHomeTab) { dcVm.IsHomeTab = true; }
                }
            }

            // The assignment also re-enables navigation, so a successful check clears any earlier
            // lock.
            return CanNavigate = true;
        }

        private void ChangeToRequestedContentViewIfAny() {
            // Shows the parked target once and then clears it, so a second call does nothing; menu
            // or intro targets are shown without changing SelectedDevice.
            if (pendingContentViewRequest != null) {
                CurrentViewModel = pendingContentViewRequest;
                DeviceCentricTileViewModel dcVm = CurrentViewModel as DeviceCentricTileViewModel;
                if (dcVm != null) {
                    SelectedDevice = dcVm;
                    SelectedDevice.GotFocus();
                }
                pendingContentViewRequest = null;
            }
        }
    }
}
