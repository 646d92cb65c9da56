/*
 * Keeps the dashboard's title, dashboard visibility, update info and one tile per device in step
 * with messages from the mediator facade. The constructor registers with the facade and then sends
 * three requests. Replies arrive in the methods marked MediatorMessageSink, which are reached only
 * through the key named in their attribute. The device and update-info handlers post their work
 * through an AsyncOperation, so list and property changes run on the synchronization context
 * captured when the view model was built. A dictionary keyed by device id mirrors the tile
 * collection, so a known device is updated in place instead of being added twice.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows.Input;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using Microsoft.Practices.EnterpriseLibrary.Logging;
using Shell.Application.ViewModel.Menu.ProductUpdate;
using Shell.Domain.DataTransferObjects;
using Shell.Foundation.Win32Service;
using Shell.Technical_Services.Messaging;
using Shell.Domain.Types;

namespace Shell.Application.ViewModel
{
    public class DashboardViewModel : ViewModelBase
    {
        /// <summary>
        /// Maps a device data-model id to its tile and holds the same tiles as
        /// DeviceCentricElements; the create and delete handlers always change both together.
        /// </summary>
        private readonly Dictionary<object, DeviceCentricTileViewModel> viewModelsDictionary;
        /// <summary>
        /// Captures the SynchronizationContext that is current at construction. Post runs work on
        /// that context, which is the UI thread when the view model is built there, as bound
        /// ObservableCollection changes need.
        /// </summary>
        private readonly AsyncOperation operation = AsyncOperationManager.CreateOperation(null);

        private readonly IWin32Service win32Service;
        private readonly IMediatorFacade mediatorFacade;

        private string title;

        private bool showAttachedFenlarioDevices;
        private bool showDashboard;

        private CheckForUpdateProductInfoViewModel updatInfo;
        
        private ICommand startDirectUpdateCmd;

        public string Title
        {
            get { return this.title; }
            set
            {
                this.title = value;
                RaisePropertyChanged("Title");
            }
        }

        public ObservableCollection<DeviceCentricTileViewModel> DeviceCentricElements { get; set; }

        public bool ShowAttachedFenlarioDevices
        {
            get { return this.showAttachedFenlarioDevices; }
            set
            {
                this.showAttachedFenlarioDevices = value;
                RaisePropertyChanged("ShowAttachedFenlarioDevices");
            }
        }

        public bool ShowDashboard
        {
            get { return this.showDashboard; }
            private set
            {
                this.showDashboard = value;
                RaisePropertyChanged("ShowDashboard");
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

        #region Ctor

        public DashboardViewModel(IWin32Service win32Service, IMediatorFacade mediatorFacade)
        {
            this.win32Service = win32Service;

            this.mediatorFacade = mediatorFacade;

            this.DeviceCentricElements = new ObservableCollection<DeviceCentricTileViewModel>();

            this.viewModelsDictionary = new Dictionary<object, DeviceCentricTileViewModel>();

            this.UpdateInfo = new CheckForUpdateProductInfoViewModel();

            // Registering before the requests below means this instance is already a colleague if
            // a reply is delivered while the constructor is still running.
            mediatorFacade.Register(this);
            
            mediatorFacade.NotifyColleagues("RequestProductNameMessageBag", new RequestProductNameMessageBag());
            mediatorFacade.NotifyColleagues("RequestConfigurationMessageBag", new RequestConfigurationMessageBag());
            mediatorFacade.NotifyColleagues("RequestDeviceDataModelUpdateMessageBag", new RequestDeviceDataModelUpdateMessageBag());
        }

        ~DashboardViewModel()
        {
            this.mediatorFacade.Unregister(this);
        }

        #endregion

        #region Handler methodes

        [MediatorMessageSink("UpdateProductNameMessageBag")]
        private void UpdateProductHandler(UpdateProductNameMessageBag messageBag)
        {
            this.Title = messageBag.Productname;
        }

        [MediatorMessageSink("UpdateConfigurationMessageBag")]
        private void UpdateConfigurationHandler(UpdateConfigurationMessageBag messageBag)
        {
            this.ShowDashboard = messageBag.ShowDashboard;
            // This can only keep or clear the flag, never set it. With auto check off it becomes
            // false; with auto check on it keeps its value. Once cleared, it stays false until an
            // update-info message replaces UpdateInfo.
            this.UpdateInfo.IsUpdateAvailable = messageBag.AutoCheckForUpdates && UpdateInfo.IsUpdateAvailable;
            // The UpdateInfo reference is unchanged, so its setter's notification never fires;
            // raising it here makes bindings reread the changed flag.
            RaisePropertyChanged("UpdateInfo");
        }

        [MediatorMessageSink("CreateOrUpdateDeviceDataModelMessageBag")]
        private void CreateOrUpdateDeviceDataModelHandler(CreateOrUpdateDeviceDataModelMessageBag createOrUpdateDeviceDataModelMessageBag)
        {
            // The bag is passed as the Post state and cast back inside the delegate; a state of
            // any other type ends the work with no effect.
            this.operation.Post(post =>
            {
                var messageBag = post as CreateOrUpdateDeviceDataModelMessageBag;
                if (messageBag == null)
                {
                    return;
                }

                // Known id: refresh the existing tile in place and stop, so one device never gets
                // two tiles.
                if (this.viewModelsDictionary.ContainsKey(messageBag.DeviceDataModel.Id))
                {
                    DeviceCentricTileViewModelBuilder.UpdateDeviceCentricTileViewModel(messageBag.DeviceDataModel, this.viewModelsDictionary[messageBag.DeviceDataModel.Id], this.mediatorFacade);
                    return;
                }

                // A new device that supports child devices gets no tile. For example, an unknown
                // id with SupportsChildDevices true leaves both the collection and the dictionary
                // unchanged.
                if (messageBag.DeviceDataModel.SupportsChildDevices)
                {
                    return;
                }

                var deviceCentricTile = DeviceCentricTileViewModelBuilder.CreateDeviceCentricDashboardTileViewModel(messageBag.DeviceDataModel, this.win32Service, this.mediatorFacade);

                this.DeviceCentricElements.Add(deviceCentricTile);
                this.viewModelsDictionary[messageBag.DeviceDataModel.Id] = deviceCentricTile; 
                // Right after an add the count is at least 1, so the flag is always true at this
                // point.
                this.ShowAttachedFenlarioDevices = viewModelsDictionary.Count > 0 ;
            }, createOrUpdateDeviceDataModelMessageBag);
        }

        [MediatorMessageSink("DeleteDeviceDataModelMessageBag")]
        private void DeleteDeviceDataModelHandler(DeleteDeviceDataModelMessageBag deleteDeviceDataModelMessageBag)
        {
            this.operation.Post(post =>
            {
                var messageBag = post as DeleteDeviceDataModelMessageBag;
                if (messageBag == null)
                {                    
                    return;
                }

                // An unknown id, such as a second delete for the same device, is ignored.
                if (!this.viewModelsDictionary.ContainsKey(messageBag.Id))
                {                    
                    return;
                }

                var vm = this.viewModelsDictionary[messageBag.Id];

                this.viewModelsDictionary.Remove(messageBag.Id);
                // Removes the same tile object from the bound list, keeping the list and the
                // dictionary in step; the flag turns false when the last tile goes.
                this.DeviceCentricElements.Remove(vm);       
                this.ShowAttachedFenlarioDevices = this.viewModelsDictionary.Count > 0;                
            }, deleteDeviceDataModelMessageBag);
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

                // A fresh object is built from the message instead of editing the current one, so
                // assigning it through the setter raises one notification for the whole update
                // panel.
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

        #endregion

        public ICommand StartDirectUpdateCmd
        {
            // Created on first read and then cached, so the view always binds to the same command
            // instance.
            get { return this.startDirectUpdateCmd ?? (this.startDirectUpdateCmd = new RelayCommand(this.StartDirectUpdate)); }
        }

        private void StartDirectUpdate()
        {
            // The request is sent from a thread-pool task, so the command returns at once and
            // mediator work does not block the calling thread.
            Task t = Task.Factory.StartNew
            (
                () =>
                {
                    mediatorFacade.NotifyColleagues("RequestStartDirectUpdateProcedureMessageBag", new RequestStartDirectUpdateProcedureMessageBag());
                }
            );

            // Runs only when the task faults. It logs the message of the inner exception wrapped
            // in the task's AggregateException; successful runs log nothing.
            t.ContinueWith
            (
                o =>
                {
                    if (o.Exception != null)
                    {
                        Logger.Write(string.Format("DashboardViewModel.StartDirectUpdate: Got an exception: {0}", o.Exception.InnerException.Message));
                    }
                }, TaskContinuationOptions.OnlyOnFaulted
            );
        }

    }
}
