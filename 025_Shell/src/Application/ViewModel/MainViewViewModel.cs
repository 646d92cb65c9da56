/*
 * Drives the main window's product title, error list, update info and development-build flag, plus
 * the commands behind the window's buttons. The constructor listens for the "ExitApplication"
 * token on the MvvmLight Messenger and registers with the mediator facade. It then requests the
 * product name, update info and errors, whose replies arrive in the MediatorMessageSink methods.
 * Error and update-info replies are posted through an AsyncOperation, so they run on the
 * synchronization context captured at construction. Most commands only send a request message
 * through the facade and leave the work to whichever colleague handles it.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Windows.Input;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using Microsoft.Practices.EnterpriseLibrary.Logging;
using Shell.Application.Locator;
using Shell.Application.ViewModel.Menu.ProductUpdate;
using Shell.Domain.DataTransferObjects;
using Shell.Domain.Types;
using Shell.Technical_Services;
using Shell.Technical_Services.Messaging;

namespace Shell.Application.ViewModel
{
    public class MainViewViewModel : ViewModelBase
    {
        #region Private fields

        private readonly IViewModelLocator locator;
        /// <summary>
        /// Captures the SynchronizationContext that is current at construction; the posted handler
        /// work below runs on it.
        /// </summary>
        private readonly AsyncOperation operation = AsyncOperationManager.CreateOperation(null);
        private readonly IMediatorFacade mediatorFacade;

        private string title;

        private bool showErrors;
        private HomeUserControlViewModel homeViewModel;

        private CheckForUpdateProductInfoViewModel updatInfo;

        private ICommand exitApplicationCmd;
        private ICommand openLogFileCmd;
        private ICommand removeAllOfflineDevicesCmd;
        private ICommand openErrorCmd;
        private ICommand resetErrorCmd;
        private ICommand startDirectUpdateCmd;
        private ICommand showDirectReleaseNoteCmd;
        private ICommand launchFenlarioComCmd;

        #endregion

        /// <summary>
        /// True only when the assembly carries an AssemblyBuildIdAttribute whose BuildId qualifies;
        /// it is set once, in the constructor.
        /// </summary>
        public bool IsDevelopmentBuild { get; private set; }

        #region Ctor

        public MainViewViewModel(IViewModelLocator locator, IMediatorFacade mediatorFacade)
        {
            this.locator = locator;
            this.mediatorFacade = mediatorFacade;

            this.UpdateInfo = new CheckForUpdateProductInfoViewModel();

            this.Errors = new ObservableCollection<ErrorItem>();

            // Lets other code close the application by sending a string with the "ExitApplication"
            // token; the string's content is ignored.
            Messenger.Default.Register<string>(this, "ExitApplication", this.ExitApplication);

            // Registered before the requests below, so any reply that comes back while the
            // constructor is still running already reaches this instance.
            mediatorFacade.Register(this);

            mediatorFacade.NotifyColleagues("RequestProductNameMessageBag", new RequestProductNameMessageBag());
            mediatorFacade.NotifyColleagues("RequestDirectUpdateInfoMessageBag", new RequestDirectUpdateInfoMessageBag());
            mediatorFacade.NotifyColleagues("RequestErrorsMessageBag", new RequestErrorsMessageBag());

            // Reads the build id attribute from the executing assembly, without looking at
            // inherited attributes.
            var assemblyBuildId = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof (AssemblyBuildIdAttribute), false).Cast<AssemblyBuildIdAttribute>();
            if (assemblyBuildId.Any())
            {
                var buildId = assemblyBuildId.First().BuildId;
                // For example, "LocalBuild" and "Nightly_Main_12" give true, while "Release_2"
                // stays false. Contains is case-sensitive, so "main" does not match. Without the
                // attribute the flag stays false.
                if (buildId == "LocalBuild" || buildId.Contains("Main"))
                {
                    IsDevelopmentBuild = true;
                }
            }
        }

        ~MainViewViewModel()
        {
            this.mediatorFacade.Unregister(this);
        }

        #endregion

        #region Public properties

        public string Title
        {
            get { return this.title; }
            set
            {
                this.title = value;
                RaisePropertyChanged("Title");
            }
        }

        public bool ShowErrors
        {
            get { return this.showErrors; }
            set
            {
                this.showErrors = value;
                RaisePropertyChanged("ShowErrors");
            }
        }

        public HomeUserControlViewModel HomeViewModel
        {
            get { return this.homeViewModel; }
            set
            {
                this.homeViewModel = value;
                RaisePropertyChanged("HomeViewModel");
            }
        }

        public CheckForUpdateProductInfoViewModel UpdateInfo
        {
            get { return this.updatInfo; }
            private set
            {
                this.updatInfo = value;
                RaisePropertyChanged("UpdateInfo");
            }
        }

        /// <summary>
        /// Filled only by ReportErrorsHandler, with the last item of each report first.
        /// </summary>
        public ObservableCollection<ErrorItem> Errors { get; set; }
        
        public ICommand ExitApplicationCmd
        {
            // Created on first read and cached; every command property below follows the same
            // pattern.
            get { return this.exitApplicationCmd ?? (this.exitApplicationCmd = new RelayCommand(this.ExitApplication)); }
        }

        public ICommand OpenLogFileCmd
        {
            get { return this.openLogFileCmd ?? (this.openLogFileCmd = new RelayCommand(this.OpenLogFile)); }
        }

        public ICommand RemoveAllOfflineDevicesCmd
        {
            get { return this.removeAllOfflineDevicesCmd ?? (this.removeAllOfflineDevicesCmd = new RelayCommand(this.RemoveAllOfflineDevices)); }
        }

        public ICommand OpenErrorCmd
        {
            get { return this.openErrorCmd ?? (this.openErrorCmd = new RelayCommand(this.OpenError)); }
        }

        public ICommand ResetErrorCmd
        {
            get { return this.resetErrorCmd ?? (this.resetErrorCmd = new RelayCommand(this.ResetError)); }
        }

        public ICommand StartDirectUpdateCmd
        {
            get { return this.startDirectUpdateCmd ?? (this.startDirectUpdateCmd = new RelayCommand(this.StartDirectUpdate)); }
        }

        public ICommand ShowDirectReleaseNoteCmd
        {
            get { return this.showDirectReleaseNoteCmd ?? (this.showDirectReleaseNoteCmd = new RelayCommand(this.ShowDirectReleaseNote)); }
        }

        public ICommand LaunchFenlarioComCmd
        {
            get { return this.launchFenlarioComCmd ?? (this.launchFenlarioComCmd = new RelayCommand(this.LaunchFenlarioCom)); }
        }

        #endregion

        #region Handler methodes

        [MediatorMessageSink("ReportErrorsMessageBag")]
        private void ReportErrorsHandler(ReportErrorsMessageBag messageBag)
        {
            this.operation.Post(post =>
            {
                var errorMessageBag = post as ReportErrorsMessageBag;
                if (errorMessageBag == null)
                {
                    return;
                }

                // Each report replaces the whole list instead of adding to it.
                this.Errors.Clear();
                foreach (var item in errorMessageBag.Errors)
                {
                    // Inserting each item at index 0 reverses the order: a report with A, B, C
                    // ends up as C, B, A.
                    this.Errors.Insert(0, item);
                }

                // For example, an empty report clears the list and sets ShowErrors to false.
                this.ShowErrors = this.Errors.Count > 0 ;
            }, messageBag);
        }

        [MediatorMessageSink("UpdateProductNameMessageBag")]
        private void UpdateProductHandler(UpdateProductNameMessageBag messageBag)
        {
            this.Title = messageBag.Productname;
        }

        [MediatorMessageSink("UpdateDirectUpdateInfoMessageBag")]
        private void UpdateCheckForUpdateDirectInfoMessageBag(UpdateDirectUpdateInfoMessageBag updateMessageBag)
        {
            this.operation.Post(post =>
            {
                 var messageBag = post as UpdateDirectUpdateInfoMessageBag;
                if (messageBag == null)
                {
                    return;
                }

                // Replaces UpdateInfo with a new object, so the setter raises one notification
                // covering all of its fields.
                CheckForUpdateProductInfoViewModel productInfo = new CheckForUpdateProductInfoViewModel
                {
                    ProductName = messageBag.ProductInfo.ProductName,
                    EnablerName = messageBag.ProductInfo.EnablerName,
                    CanUpdate = messageBag.ProductInfo.CanUpdate,
                    IsApplicationUpdate = messageBag.ProductInfo.IsApplicationUpdate,
                    IsEnablerUpdate = messageBag.ProductInfo.IsEnablerUpdate,
                    IsUpdateAvailable = messageBag.ProductInfo.IsUpdateAvailable
                };
                this.UpdateInfo = productInfo;
            }, updateMessageBag);
        }

        [MediatorMessageSink("UpdateConfigurationMessageBag")]
        private void UpdateConfigurationHandler(UpdateConfigurationMessageBag messageBag)
        {
            // As on the dashboard, this can only clear the flag. With auto check off it becomes
            // false; with auto check on it keeps its value. It comes back only when a new
            // update-info reply replaces UpdateInfo.
            this.UpdateInfo.IsUpdateAvailable = messageBag.AutoCheckForUpdates && UpdateInfo.IsUpdateAvailable;
            // UpdateInfo is still the same object, so its setter never fires; this notification
            // makes bindings pick up the changed flag.
            RaisePropertyChanged("UpdateInfo");
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Messenger entry point. It posts the exit to the captured context and logs any exception
        /// there, instead of letting it reach the sender.
        /// </summary>
        private void ExitApplication(string message)
        {
            this.operation.Post(param =>
            {
                try
                {
                    this.ExitApplication();
                }
                catch (Exception exec)
                {
                    Logger.Write(string.Format("MainViewViewModel.ExitApplication: Got an exception: {0}", exec.Message));
                }
            }, null);                
        }
        
        /// <summary>
        /// Shared by the Messenger path and ExitApplicationCmd. The command calls it directly on
        /// the invoking thread, without the try/catch above.
        /// </summary>
        private void ExitApplication()
        {
            // Both tracking entries go to the "RI" category and are written before the exit
            // request is sent.
            Logger.Write("[Track:UI Interaction.Exit application]", "RI");
            Logger.Write("[Stop]", "RI");
            this.mediatorFacade.NotifyColleagues("RequestExitApplicationMessageBag", new RequestExitApplicationMessageBag());
        }

        private void OpenLogFile()
        {
            this.mediatorFacade.NotifyColleagues("RequestOpenLogFileMessageBag", new RequestOpenLogFileMessageBag());
        }

        private void RemoveAllOfflineDevices()
        {
            this.mediatorFacade.NotifyColleagues("RequestRemoveAllOfflineDevicesMessageBag", new RequestRemoveAllOfflineDevicesMessageBag());
        }

        private void OpenError()
        {
            // Sends the same string as both the message and the token; the receiver decides
            // whether to show or close the window.
            Messenger.Default.Send("ShowOrCloseErrorWindow", "ShowOrCloseErrorWindow");
        }

        private void ResetError()
        {
            // Sends the same message as OpenError, then asks the facade's colleagues to reset the
            // stored errors.
            Messenger.Default.Send("ShowOrCloseErrorWindow", "ShowOrCloseErrorWindow");
            this.mediatorFacade.NotifyColleagues("RequestErrorsResetMessageBag", new RequestErrorsResetMessageBag());
        }

        private void StartDirectUpdate()
        {
            this.mediatorFacade.NotifyColleagues("RequestStartDirectUpdateProcedureMessageBag", new RequestStartDirectUpdateProcedureMessageBag());
        }

        private void ShowDirectReleaseNote()
        {
            this.mediatorFacade.NotifyColleagues("RequestShowDirectReleaseNoteMessageBag", new RequestShowDirectReleaseNoteMessageBag());
        }

        private void LaunchFenlarioCom()
        {
            // Uses the static Mediator.Instance instead of the injected facade, and carries a
            // fixed URL in the message.
            Mediator.Instance.NotifyColleagues("RequestOpenUrlMessageBag", new RequestOpenUrlMessageBag { Url = "http://www.vendor.example/" });
        }

        #endregion
    }
}
