/*
 * Keeps a bindable list of device tiles in step with device data models reported over the
 * mediator. On construction it registers with the mediator and then asks for a device data model
 * update. Each create, update or delete message is posted to the synchronization context captured
 * at construction. There the Enablers collection and a dictionary keyed by device id are changed
 * together: the dictionary finds a tile by id, and the collection is what the view binds to.
 * Navigation hooks do nothing here.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using Shell.Domain.DataTransferObjects;
using Shell.Domain.Types;
using Shell.Foundation.Win32Service;
using GalaSoft.MvvmLight.Command;
using Microsoft.Practices.EnterpriseLibrary.Logging;
using Shell.Technical_Services.Messaging;

namespace Shell.Application.ViewModel.Menu
{
    public class DevicePairingUserControlViewModel : MenuContentViewModel
    {
        #region Fields

        /// <summary>
        /// Maps a device data model id to its tile; every tile in Enablers is stored here under the
        /// same id, so both must be changed together.
        /// </summary>
        private readonly Dictionary<object, DeviceCentricTileViewModel> viewModelsDictionary;
        /// <summary>
        /// Captures the synchronization context current at construction; Post runs the handlers'
        /// work there, so Enablers is changed on that context rather than on the thread that
        /// delivers the message.
        /// </summary>
        private readonly AsyncOperation operation;

        private readonly IWin32Service win32Service;
        private readonly IMediatorFacade mediatorFacade;

        #endregion

        #region Properties

        /// <summary>
        /// Tiles in the view, in the order they were created; changed only inside posted callbacks.
        /// </summary>
        public ObservableCollection<DeviceCentricTileViewModel> Enablers { get; set; }

        #endregion

        #region Constructors

        public DevicePairingUserControlViewModel(IWin32Service win32Service, IMediatorFacade mediatorFacade)
        {
            // Assign win32 Service
            this.win32Service = win32Service;

            // Assign mediator facade
            this.mediatorFacade = mediatorFacade;

            // Awaiter to call the UI thread
            operation = AsyncOperationManager.CreateOperation(null);

            // Initialize the view models dictionary
            viewModelsDictionary = new Dictionary<object, DeviceCentricTileViewModel>();

            // Initialize the enablers
            Enablers = new ObservableCollection<DeviceCentricTileViewModel>();

            // Register for messages
            mediatorFacade.Register(this);

            // Send request device data model update message bag
            mediatorFacade.NotifyColleagues<RequestDeviceDataModelUpdateMessageBag>(
                "RequestDeviceDataModelUpdateMessageBag",
                new RequestDeviceDataModelUpdateMessageBag());
        }

        /// <summary>
        /// Removes this instance from the mediator's registrations when the object is finalized.
        /// </summary>
        ~DevicePairingUserControlViewModel()
        {
            mediatorFacade.Unregister(this);
        }

        #endregion

        #region Mediator Messages

        #region Incomming Messages

        /// <summary>
        /// Creates or updates a tile for the reported device. Example: a model with id 7 not yet in
        /// the dictionary and SupportsChildDevices true gets a new tile added to both Enablers and
        /// the dictionary; a later message for id 7 updates that same tile in place.
        /// </summary>
        [MediatorMessageSink("CreateOrUpdateDeviceDataModelMessageBag")]
        private void CreateOrUpdateDeviceDataModelHandler(
            CreateOrUpdateDeviceDataModelMessageBag createOrUpdateDeviceDataModelMessageBag)
        {
            operation.Post(post =>
            {
                // The bag travels as the Post state and is cast back; a null or other type ends
                // the callback.
                var messageBag = post as CreateOrUpdateDeviceDataModelMessageBag;
                if (messageBag == null) return;

                if (viewModelsDictionary.ContainsKey(messageBag.DeviceDataModel.Id))
                {
                    // Known ids are updated even if the model no longer supports child devices;
                    // the tile is not removed here.
                    DeviceCentricTileViewModelBuilder.UpdateDeviceCentricTileViewModel(
                        messageBag.DeviceDataModel, viewModelsDictionary[messageBag.DeviceDataModel.Id],
                        mediatorFacade);
                }
                else
                {
                    // New devices without child-device support get no tile and are not remembered,
                    // so each later message for them is checked again.
                    if (!messageBag.DeviceDataModel.SupportsChildDevices) return;

                    var deviceCentricTileViewModel = DeviceCentricTileViewModelBuilder.CreateDeviceCentricTileViewModel(messageBag.DeviceDataModel, win32Service, mediatorFacade);

                    // Add new enabler to UI
                    Enablers.Add(deviceCentricTileViewModel);

                    // Add new enabler to dictionary
                    viewModelsDictionary[messageBag.DeviceDataModel.Id] = deviceCentricTileViewModel;
                }
            }, createOrUpdateDeviceDataModelMessageBag);
        }

        /// <summary>
        /// Removes the tile for the given id from both the dictionary and the view; an id with no
        /// tile is ignored.
        /// </summary>
        [MediatorMessageSink("DeleteDeviceDataModelMessageBag")]
        private void DeleteDeviceDataModelHandler(
            DeleteDeviceDataModelMessageBag deleteDeviceDataModelMessageBag)
        {
            operation.Post(post =>
            {
                var messageBag = post as DeleteDeviceDataModelMessageBag;
                if (messageBag == null) return;

                if (!viewModelsDictionary.ContainsKey(messageBag.Id)) return;

                // The tile is read before its dictionary entry is removed, so the same instance
                // can then be taken out of Enablers.
                var removedEnabler = viewModelsDictionary[messageBag.Id];

                // Remove enabler from dictionary
                viewModelsDictionary.Remove(messageBag.Id);

                // Remove enabler from UI
                Enablers.Remove(removedEnabler);
            }, deleteDeviceDataModelMessageBag);
        }

        #endregion

        #region Outgoing Messages

        // NONE

        #endregion

        #endregion

        #region Navigation

        public override void OnNavigatedTo()
        {
        }

        public override void OnNavigatedFrom()
        {
        }

        #endregion
    }
}
