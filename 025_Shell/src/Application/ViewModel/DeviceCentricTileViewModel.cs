/*
 * Backs one device tile in a WPF shell: it holds bindable device state, exposes commands the view
 * binds to, and turns each user action into a request message tagged with the tile's id and sent
 * through the mediator facade. Incoming work flows the other way: the mediator delivers messages
 * to the attributed sink, and the MvvmLight messenger delivers apply and exit-without-apply
 * notifications, each filtered by comparing the carried id to this tile's id. Settings editing
 * moves between a home tab and a settings tab through IsHomeTab, with HasUnwrittenSettings,
 * HasValidationErrors and HasProtectedSettings deciding which settings commands can run. Error
 * reports are marshalled back to the synchronization context captured at construction.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight.Messaging;
using Microsoft.Practices.EnterpriseLibrary.Logging;
using Shell.Application.ViewModel.Menu.PairedDevice;
using Shell.Application.ViewModel.Settings;
using Shell.Application.ViewModel.SoftphoneStatus;
using Shell.Application.ViewModel.StatusIcons;
using Shell.Domain.DataTransferObjects;
using Shell.Foundation.Win32Service;
using Shell.Technical_Services.Messaging;

namespace Shell.Application.ViewModel
{
	public class DeviceCentricTileViewModel : ContentViewModel
	{
		/// <summary>
		/// The id is the only key this tile uses to claim messages, so two tiles built with the
		/// same id would both react to the same apply, exit and error messages. The constructor
		/// should run on the UI thread, because the async operation created below captures whatever
		/// synchronization context is current at that moment.
		/// </summary>
		public DeviceCentricTileViewModel(int id, IWin32Service win32Service, IMediatorFacade mediatorFacade)
		{
			this.id = id;
			this.win32Service = win32Service;
			this.mediatorFacade = mediatorFacade;

			//Create the async operation we want to apply every time we have to send something to the UI from a 
			//non UI thread.  This will allow the UI object to be updated with the correct threads
			operation = AsyncOperationManager.CreateOperation(null);

			// The collections are created once and exposed through private setters, so views bind
			// to the same instances for the tile's lifetime; callers fill or clear them rather
			// than replace them.
			SoftphoneStatusCollection = new ObservableCollection<SoftphoneStatusViewModel>();
			SettingsGroups = new ObservableCollection<GroupHeaderViewModel>();

			//Initilize status icons properties to False
			BatteryStatus = new BatteryStatusViewModel(false, false, false, 0);
			UsbStatus = new UsbStatusViewModel(false, false);
			BluetoothStatus = new BluetoothStatusViewModel(false, false);
			PairingList = new ObservableCollection<PairedDeviceViewModel>();

			//Request apply settings when message arrives in messenger
			Messenger.Default.Register<Int32>(this, "ApplySettings", ApplySettings);
			// This and the preceding registration use a string token, so only messages sent with
			// that exact token and an Int32 payload arrive here; every registered tile receives
			// each one, which is why both handlers compare the payload with id.
			Messenger.Default.Register<Int32>(this, "ExitSettingsNoApply", ExitSettingsNoApply);

			//Register with the Mediator for device centric messages
			mediatorFacade.Register(this);
		}

		/// <summary>
		/// Runs WriteSettings only when the broadcast id matches this tile. This path does not
		/// consult WriteSettingsCmdClickCanExecute, so the validation and pending-edit checks of
		/// the command do not apply to it. Virtual so a derived tile can change the reaction.
		/// </summary>
		protected virtual void ApplySettings(int targetId)
		{
			if (id == targetId)
			{
				WriteSettings();
			}
		}

		/// <summary>
		/// Mirror of ApplySettings for the exit-without-apply token: a matching id discards edits
		/// through CancelSettings, which rereads the device settings and returns to the home tab.
		/// </summary>
		protected virtual void ExitSettingsNoApply(int targetId)
		{
			if (id == targetId)
			{
				CancelSettings();
			}
		}

		#region Public Properties

		/// <summary>
		/// Read-only; the id is fixed at construction and is what every outgoing request and
		/// incoming filter uses.
		/// </summary>
		public int Id { get { return id; } }

		public BatteryStatusViewModel BatteryStatus { get; private set; }

		public UsbStatusViewModel UsbStatus { get; private set; }

		public BluetoothStatusViewModel BluetoothStatus { get; private set; }

		public ObservableCollection<PairedDeviceViewModel> PairingList { get; private set; }

		public ObservableCollection<SoftphoneStatusViewModel> SoftphoneStatusCollection { get; private set; }

		public ObservableCollection<GroupHeaderViewModel> SettingsGroups { get; private set; }

		/// <summary>
		/// Scans every setting of every group and stops at the first one reporting a validation
		/// error. With no groups, or groups holding no settings, the result is false. It is
		/// computed on each read and raises no change notification of its own, so it is picked up
		/// when CanExecute is re-queried.
		/// </summary>
		public Boolean HasValidationErrors
		{
			get
			{
				foreach (var item in SettingsGroups)
				{
					foreach (var setting in item.Settings)
					{
						if (setting.HasValidationError)
						{
							return true;
						}
					}
				}
				return false;
			}
		}

		/// <summary>
		/// Changing this flag raises both a property change and
		/// CommandManager.InvalidateRequerySuggested; the latter makes WPF re-ask CanExecute, which
		/// LoadCmd, SaveCmd and WriteSettingsCmd depend on. Assigning the same value again does
		/// nothing.
		/// </summary>
		public Boolean HasUnwrittenSettings
		{
			get
			{
				return hasUnwrittenSettings;
			}
			set
			{
				if (hasUnwrittenSettings != value)
				{
					hasUnwrittenSettings = value;
					RaisePropertyChanged("HasUnwrittenSettings");
					CommandManager.InvalidateRequerySuggested();
				}
			}
		}

		/// <summary>
		/// Same pattern as HasUnwrittenSettings: a true value disables LoadCmd and SaveCmd, and the
		/// requery keeps their enabled state current.
		/// </summary>
		public Boolean HasProtectedSettings
		{
			get { return hasProtectedSettings; }
			set
			{
				if (hasProtectedSettings != value)
				{
					hasProtectedSettings = value;
					RaisePropertyChanged("HasProtectedSettings");
					CommandManager.InvalidateRequerySuggested();
				}
			}
		}

		/// <summary>
		/// Overrides the base Title with a plain backing field; the change check means assigning an
		/// equal string raises no notification.
		/// </summary>
		public override string Title
		{
			get { return title; }
			set
			{
				if (title != value)
				{
					title = value;
					RaisePropertyChanged("Title");
				}
			}
		}

		public String ProductName
		{
			get { return productName; }
			set
			{
				if (productName != value)
				{
					productName = value;
					RaisePropertyChanged("ProductName");
				}
			}
		}

		/// <summary>
		/// Uri defines value equality for == and !=, so assigning a new Uri with the same address
		/// is treated as no change.
		/// </summary>
		public Uri ImageUri
		{
			get { return imageUri; }
			set
			{
				if (imageUri != value)
				{
					imageUri = value;
					RaisePropertyChanged("ImageUri");
				}
			}
		}

		/// <summary>
		/// Together with HasSettings this is one of the positive conditions for loading and saving
		/// configuration files; neither setter calls InvalidateRequerySuggested, so command enabled
		/// state catches up on the next requery.
		/// </summary>
		public Boolean SupportsSettingsForCurrentFirmwareVersion
		{
			get { return supportsSettingsForCurrentFirmwareVersion; }
			set
			{
				if (supportsSettingsForCurrentFirmwareVersion != value)
				{
					supportsSettingsForCurrentFirmwareVersion = value;
					RaisePropertyChanged("SupportsSettingsForCurrentFirmwareVersion");
				}
			}
		}

		public Boolean HasSettings
		{
			get { return hasSettings; }
			set
			{
				if (hasSettings != value)
				{
					hasSettings = value;
					RaisePropertyChanged("HasSettings");
				}
			}
		}

		public Uri ThumbnailImageUri
		{
			get { return thumbnailImageUri; }
			set
			{
				if (thumbnailImageUri != value)
				{
					thumbnailImageUri = value;
					RaisePropertyChanged("ThumbnailImageUri");
				}
			}
		}

		/// <summary>
		/// Keeps IsNotBusy as the exact negation of IsBusy; IsNotBusy is set and notified before
		/// IsBusy's own notification is raised.
		/// </summary>
		public Boolean IsBusy
		{
			get { return isBusy; }
			set
			{
				if (isBusy != value)
				{
					isBusy = value;
					IsNotBusy = !isBusy;
					RaisePropertyChanged("IsBusy");
				}
			}
		}

		/// <summary>
		/// Only changed through IsBusy; its field starts true to match isBusy starting false.
		/// </summary>
		public Boolean IsNotBusy
		{
			get { return isNotBusy; }
			private set
			{
				if (isNotBusy != value)
				{
					isNotBusy = value;
					RaisePropertyChanged("IsNotBusy");
				}
			}
		}

		/// <summary>
		/// The online-state flags from here on are independent fields; nothing in this class keeps
		/// IsOffline, IsOnline, IsOnlineAndReady and IsOnlineButNotReady consistent, so whoever
		/// sets them must set the whole group.
		/// </summary>
		public Boolean IsOffline
		{
			get { return isOffline; }
			set
			{
				if (isOffline != value)
				{
					isOffline = value;
					RaisePropertyChanged("IsOffline");
				}
			}
		}

		public Boolean IsOnline
		{
			get { return isOnline; }
			set
			{
				if (isOnline != value)
				{
					isOnline = value;
					RaisePropertyChanged("IsOnline");
				}
			}
		}

		public Boolean IsOnlineAndReady
		{
			get { return isOnlineAndReady; }
			set
			{
				if (isOnlineAndReady != value)
				{
					isOnlineAndReady = value;
					RaisePropertyChanged("IsOnlineAndReady");
				}
			}
		}

		public Boolean IsOnlineButNotReady
		{
			get { return isOnlineButNotReady; }
			set
			{
				if (isOnlineButNotReady != value)
				{
					isOnlineButNotReady = value;
					RaisePropertyChanged("IsOnlineButNotReady");
				}
			}
		}

		/// <summary>
		/// Supports and Can pairs like this one are stored and notified independently; this class
		/// does not combine them into any command's availability.
		/// </summary>
		public Boolean SupportsBluetoothConnect
		{
			get { return supportsBluetoothConnect; }
			set
			{
				if (supportsBluetoothConnect != value)
				{
					supportsBluetoothConnect = value;
					RaisePropertyChanged("SupportsBluetoothConnect");
				}
			}
		}

		public Boolean CanBluetoothConnect
		{
			get { return canBluetoothConnect; }
			set
			{
				if (canBluetoothConnect != value)
				{
					canBluetoothConnect = value;
					RaisePropertyChanged("CanBluetoothConnect");
				}
			}
		}

		public Boolean SupportsBluetoothDisconnect
		{
			get { return supportsBluetoothDisconnect; }
			set
			{
				if (supportsBluetoothDisconnect != value)
				{
					supportsBluetoothDisconnect = value;
					RaisePropertyChanged("SupportsBluetoothDisconnect");
				}
			}
		}

		public Boolean CanBluetoothDisconnect
		{
			get { return canBluetoothDisconnect; }
			set
			{
				if (canBluetoothDisconnect != value)
				{
					canBluetoothDisconnect = value;
					RaisePropertyChanged("CanBluetoothDisconnect");
				}
			}
		}

		public Boolean HasAudioName
		{
			get { return hasAudioName; }
			set
			{
				if (hasAudioName != value)
				{
					hasAudioName = value;
					RaisePropertyChanged("HasAudioName");
				}
			}
		}

		public Boolean IsChildConnected
		{
			get { return isChildConnected; }
			set
			{
				if (isChildConnected != value)
				{
					isChildConnected = value;
					RaisePropertyChanged("IsChildConnected");
				}
			}
		}

		/// <summary>
		/// Starts true through its field initializer. ShowSettingsTabClick toggles it and
		/// CancelSettings forces it back to true.
		/// </summary>
		public Boolean IsHomeTab
		{
			get { return isHomeTab; }
			set
			{
				if (isHomeTab != value)
				{
					isHomeTab = value;
					RaisePropertyChanged("IsHomeTab");
				}
			}
		}

		public Boolean SupportsDockedHeadset
		{
			get { return supportsDockedHeadset; }
			set
			{
				if (supportsDockedHeadset != value)
				{
					supportsDockedHeadset = value;
					RaisePropertyChanged("SupportsDockedHeadset");
				}
			}
		}

		public Boolean IsHeadsetDocked
		{
			get { return isHeadsetDocked; }
			set
			{
				if (isHeadsetDocked != value)
				{
					isHeadsetDocked = value;
					RaisePropertyChanged("IsHeadsetDocked");
				}
			}
		}

		public Boolean SupportsCommunicationLink
		{
			get { return supportsCommunicationLink; }
			set
			{
				if (supportsCommunicationLink != value)
				{
					supportsCommunicationLink = value;
					RaisePropertyChanged("SupportsCommunicationLink");
				}
			}
		}

		public Boolean CanSetCommunicationLink
		{
			get { return canSetCommunicationLink; }
			set
			{
				if (canSetCommunicationLink != value)
				{
					canSetCommunicationLink = value;
					RaisePropertyChanged("CanSetCommunicationLink");
				}
			}
		}

		/// <summary>
		/// CommunicationLinkClick reads this value to request the opposite state but does not
		/// change it, so it only moves when something assigns it.
		/// </summary>
		public Boolean CommunicationLink
		{
			get { return communicationLink; }
			set
			{
				if (communicationLink != value)
				{
					communicationLink = value;
					RaisePropertyChanged("CommunicationLink");
				}
			}
		}

		public Boolean ShowCommunicationLink
		{
			get { return showCommunicationLink; }
			set
			{
				if (showCommunicationLink != value)
				{
					showCommunicationLink = value;
					RaisePropertyChanged("ShowCommunicationLink");
				}
			}
		}

		public Boolean SupportsAutoPairing
		{
			get { return supportsAutoPairing; }
			set
			{
				if (supportsAutoPairing != value)
				{
					supportsAutoPairing = value;
					RaisePropertyChanged("SupportsAutoPairing");
				}
			}
		}

		public Boolean CanSetAutoPairing
		{
			get { return canSetAutoPairing; }
			set
			{
				if (canSetAutoPairing != value)
				{
					canSetAutoPairing = value;
					RaisePropertyChanged("CanSetAutoPairing");
				}
			}
		}

		/// <summary>
		/// As with CommunicationLink, AutoPairingClick asks for the inverse of this value and
		/// leaves the property unchanged.
		/// </summary>
		public Boolean AutoPairing
		{
			get { return autoPairing; }
			set
			{
				if (autoPairing != value)
				{
					autoPairing = value;
					RaisePropertyChanged("AutoPairing");
				}
			}
		}

		public Boolean SupportsEnterPairingMode
		{
			get { return supportsEnterPairingMode; }
			set
			{
				if (supportsEnterPairingMode != value)
				{
					supportsEnterPairingMode = value;
					RaisePropertyChanged("SupportsEnterPairingMode");
				}
			}
		}

		public Boolean CanEnterPairingMode
		{
			get { return canEnterPairingMode; }
			set
			{
				if (canEnterPairingMode != value)
				{
					canEnterPairingMode = value;
					RaisePropertyChanged("CanEnterPairingMode");
				}
			}
		}

		/// <summary>
		/// Read by BluetoothClearPairingListAndResetDeviceClick to decide whether the clear-list
		/// request is sent.
		/// </summary>
		public Boolean SupportsClearPairingList
		{
			get { return supportsClearPairingList; }
			set
			{
				if (supportsClearPairingList != value)
				{
					supportsClearPairingList = value;
					RaisePropertyChanged("SupportsClearPairingList");
				}
			}
		}

		/// <summary>
		/// Read by the same handler to decide whether the settings reset request is also sent.
		/// </summary>
		public Boolean SupportsResetSettingsToDefaultValues
		{
			get { return supportsResetSettingsToDefaultValues; }
			set
			{
				if (supportsResetSettingsToDefaultValues != value)
				{
					supportsResetSettingsToDefaultValues = value;
					RaisePropertyChanged("SupportsResetSettingsToDefaultValues");
				}
			}
		}

		public Boolean CanClearPairingList
		{
			get { return canClearPairingList; }
			set
			{
				if (canClearPairingList != value)
				{
					canClearPairingList = value;
					RaisePropertyChanged("CanClearPairingList");
				}
			}
		}

		public Boolean SupportsConnectedHeadset
		{
			get { return supportsConnectedHeadset; }
			set
			{
				if (supportsConnectedHeadset != value)
				{
					supportsConnectedHeadset = value;
					RaisePropertyChanged("SupportsConnectedHeadset");
				}
			}
		}

		public Boolean IsHeadsetConnected
		{
			get { return isHeadsetConnected; }
			set
			{
				if (isHeadsetConnected != value)
				{
					isHeadsetConnected = value;
					RaisePropertyChanged("IsHeadsetConnected");
				}
			}
		}

		/// <summary>
		/// DateTime equality compares tick values, so reassigning the same instant raises nothing;
		/// before any assignment the value is DateTime.MinValue.
		/// </summary>
		public DateTime FirstTimeConnected
		{
			get { return firstTimeConnected; }
			set
			{
				if (firstTimeConnected != value)
				{
					firstTimeConnected = value;
					RaisePropertyChanged("FirstTimeConnected");
				}
			}
		}

		public DateTime LastTimeConnected
		{
			get { return lastTimeConnected; }
			set
			{
				if (lastTimeConnected != value)
				{
					lastTimeConnected = value;
					RaisePropertyChanged("LastTimeConnected");
				}
			}
		}

		public Boolean HasPairingList
		{
			get { return hasPairingList; }
			set
			{
				if (hasPairingList != value)
				{
					hasPairingList = value;
					RaisePropertyChanged("HasPairingList");
				}
			}
		}

		public PairedDeviceViewModel LastConnectedDevice
		{
			get { return lastConnectedDevice; }
			set
			{
				if (lastConnectedDevice != value)
				{
					lastConnectedDevice = value;
					RaisePropertyChanged("LastConnectedDevice");
				}
			}
		}

		public Boolean HasCustomName
		{
			get { return hasCustomName; }
			set
			{
				if (hasCustomName != value)
				{
					hasCustomName = value;
					RaisePropertyChanged("HasCustomName");
				}
			}
		}

		/// <summary>
		/// String != compares contents, so an equal but distinct string raises no notification,
		/// while null and empty count as different values.
		/// </summary>
		public String CustomName
		{
			get { return customName; }
			set
			{
				if (customName != value)
				{
					customName = value;
					RaisePropertyChanged("CustomName");
				}
			}
		}

		public Boolean SupportsCallManager
		{
			get { return supportsCallManager; }
			set
			{
				if (supportsCallManager != value)
				{
					supportsCallManager = value;
					RaisePropertyChanged("SupportsCallManager");
				}
			}
		}

		public Boolean SupportsFirmwareUpdate
		{
			get { return supportsFirmwareUpdate; }
			set
			{
				if (supportsFirmwareUpdate != value)
				{
					supportsFirmwareUpdate = value;
					RaisePropertyChanged("SupportsFirmwareUpdate");
				}
			}
		}

		public Boolean SupportsResetPassword
		{
			get { return supportsResetPassword; }
			set
			{
				if (supportsResetPassword != value)
				{
					supportsResetPassword = value;
					RaisePropertyChanged("SupportsResetPassword");
				}
			}
		}

		public Boolean ShowUpdateIconOverlay
		{
			get { return showUpdateIconOverlay; }
			set
			{
				if (showUpdateIconOverlay != value)
				{
					showUpdateIconOverlay = value;
					RaisePropertyChanged("ShowUpdateIconOverlay");
				}
			}
		}

		public Boolean CanUpdate
		{
			get { return canUpdate; }
			set
			{
				if (canUpdate != value)
				{
					canUpdate = value;
					RaisePropertyChanged("CanUpdate");
				}
			}
		}


		public Boolean ShowEnablerName
		{
			get { return showEnablerName; }
			set
			{
				if (showEnablerName != value)
				{
					showEnablerName = value;
					RaisePropertyChanged("ShowEnablerName");
				}
			}
		}

		public String EnablerName
		{
			get { return enablerName; }
			set
			{
				if (enablerName != value)
				{
					enablerName = value;
					RaisePropertyChanged("EnablerName");
				}
			}
		}


		#endregion

		#region Public Commands

		/// <summary>
		/// Each command property builds its RelayCommand on first read and then returns the same
		/// instance. LoadCmd and SaveCmd carry CanExecute delegates that WPF reevaluates after the
		/// requery calls in the settings-flag setters.
		/// </summary>
		public ICommand LoadCmd
		{
			get
			{
				return loadCmd ?? (loadCmd = new RelayCommand(LoadConfiguration, LoadConfigurationCanExecute));
			}
		}

		public ICommand SaveCmd
		{
			get
			{
				return saveCmd ?? (saveCmd = new RelayCommand(SaveConfiguration, SaveConfigurationCanExecute));
			}
		}

		public ICommand CloseTileCmd
		{
			get
			{
				return closeTileCmd ?? (closeTileCmd = new RelayCommand(CloseTile));
			}
		}

		/// <summary>
		/// Commands built without a CanExecute delegate, like this one, are always executable as
		/// far as WPF is concerned.
		/// </summary>
		public ICommand ShowSettingsTabCmd
		{
			get
			{
				return showSettingsTabCmd ?? (showSettingsTabCmd = new RelayCommand(ShowSettingsTabClick));
			}
		}

		public ICommand CommunicationLinkCmd
		{
			get
			{
				return communicationLinkCmd ?? (communicationLinkCmd = new RelayCommand(CommunicationLinkClick));
			}
		}

		public ICommand BluetoothStartPairingCmd
		{
			get
			{
				return bluetoothStartPairingCmd ?? (bluetoothStartPairingCmd = new RelayCommand(BluetoothStartPairingClick));
			}
		}

		public ICommand BluetoothClearPairingListAndResetDeviceCmd
		{
			get
			{
				return bluetoothClearPairingListAndResetDeviceCmd ?? (bluetoothClearPairingListAndResetDeviceCmd = new RelayCommand(BluetoothClearPairingListAndResetDeviceClick));
			}
		}

		public ICommand BluetoothConnectCmd
		{
			get
			{
				return bluetoothConnectCmd ?? (bluetoothConnectCmd = new RelayCommand(BluetoothConnectClick));
			}
		}

		public ICommand BluetoothDisconnectCmd
		{
			get
			{
				return bluetoothDisconnectCmd ?? (bluetoothDisconnectCmd = new RelayCommand(BluetoothDisconnectClick));
			}
		}

		public ICommand CancelSettingsCmd
		{
			get
			{
				return cancelSettingsCmd ?? (cancelSettingsCmd = new RelayCommand(CancelSettingsCmdClick));
			}
		}

		/// <summary>
		/// Besides load and save, the only command with a CanExecute check; it gates on
		/// HasValidationErrors and HasUnwrittenSettings.
		/// </summary>
		public ICommand WriteSettingsCmd
		{
			get
			{
				return writeSettingsCmd ?? (writeSettingsCmd = new RelayCommand(WriteSettingsCmdClick, WriteSettingsCmdClickCanExecute));
			}
		}

		public ICommand ResetSettingsToDefaultValuesCmd
		{
			get
			{
				return resetSettingsToDefaultValuesCmd ?? (resetSettingsToDefaultValuesCmd = new RelayCommand(ResetSettingsToDefaultValuesCmdClick));
			}
		}
		public ICommand AutoPairingCmd
		{
			get
			{
				return autoPairingCmd ?? (autoPairingCmd = new RelayCommand(AutoPairingClick));
			}
		}
		public ICommand LaunchWindowsSoundCmd
		{
			get
			{
				return launchWindowsSoundCmd ?? (launchWindowsSoundCmd = new RelayCommand(LaunchWindowsSoundClick));
			}
		}
		public ICommand CallManagerCmd
		{
			get
			{
				return callManagerCmd ?? (callManagerCmd = new RelayCommand(CallManagerClick));
			}
		}

		public ICommand ResetPasswordCmd
		{
			get
			{
				return resetPasswordCmd ?? (resetPasswordCmd = new RelayCommand(ResetPasswordClick));
			}
		}

		public ICommand FwuCmd
		{
			get
			{
				return fwuCmd ?? (fwuCmd = new RelayCommand(FwuClick));
			}
		}

		#endregion

		#region Private Methods

		/// <summary>
		/// Asks the win32 service for an xml file and, when it returns a name, sends a load request
		/// carrying this tile's id and that path; a null result sends nothing.
		/// </summary>
		private void LoadConfiguration()
		{
			Logger.Write("[Track:UI Interaction.Load settings from file]", "RI");

			var fileName = win32Service.OpenFileDialog("", "*.xml", "Device settings (.xml)|*.xml");
			if (fileName != null)
			{
				mediatorFacade.NotifyColleagues("RequestLoadSettingsConfigurationMessageBag", new RequestLoadSettingsConfigurationMessageBag
				{
					Id = id,
					FileName = fileName
				});
			}
		}

		private void SaveConfiguration()
		{
			Logger.Write("[Track:UI Interaction.Save settings to file]", "RI");

			// The suggested name is built from ProductName, e.g. Headset X gives "Headset X
			// settings configuration.xml"; a null ProductName formats as empty text, leaving a
			// name that begins with a space.
			string defaultFileName = String.Format("{0} settings configuration.xml", ProductName); ;
			var fileName = win32Service.SaveFileDialog(defaultFileName, "*.xml", "Device settings (.xml)|*.xml");
			if (fileName != null)
			{
				mediatorFacade.NotifyColleagues("RequestSaveSettingsConfigurationMessageBag", new RequestSaveSettingsConfigurationMessageBag
				{
					Id = id,
					FileName = fileName
				});
			}
		}

		/// <summary>
		/// True only when all four flags line up: settings supported for the firmware, settings
		/// present, no unwritten edits and nothing protected. For example, with support and
		/// settings present but one pending edit, HasUnwrittenSettings is true and loading is
		/// refused until the edit is written or cancelled.
		/// </summary>
		private Boolean LoadConfigurationCanExecute()
		{
			// Disable load configuration if device doesn't support settings for current firmware version
			// or has no settings or has unwritten settings or has protected settings
			return SupportsSettingsForCurrentFirmwareVersion && HasSettings && !HasUnwrittenSettings &&
				!HasProtectedSettings;
		}

		/// <summary>
		/// Uses the same four conditions as loading, so a pending edit or a protected setting
		/// blocks saving too.
		/// </summary>
		private Boolean SaveConfigurationCanExecute()
		{
			// Disable save configuration if device doesn't support settings for current firmware version
			// or has no settings or has unwritten settings or has protected settings
			return SupportsSettingsForCurrentFirmwareVersion && HasSettings && !HasUnwrittenSettings &&
				!HasProtectedSettings;
		}

		/// <summary>
		/// Only sends a delete request for this id; this method itself does not remove the tile or
		/// unregister its messenger and mediator handlers.
		/// </summary>
		private void CloseTile()
		{
			Logger.Write("[Track:UI Interaction.Remove device]", "RI");

			mediatorFacade.NotifyColleagues("RequestDeviceDataModelDeleteMessageBag", new RequestDeviceDataModelDeleteMessageBag
			{
				Id = id
			});
		}

		/// <summary>
		/// Requests a fresh settings read with end-user error reporting on, then flips IsHomeTab.
		/// From the initial true it becomes false; invoked again while already false, it flips back
		/// to true.
		/// </summary>
		private void ShowSettingsTabClick()
		{
			Logger.Write("[Track:UI Interaction.Open device settings]", "RI");

			mediatorFacade.NotifyColleagues("RequestSettingReadMessageBag", new RequestSettingReadMessageBag
			{
				Id = id,
				ReportEndUserError = true
			});
			IsHomeTab = !IsHomeTab;
		}

		/// <summary>
		/// Sends the inverse of the current link state, e.g. true when CommunicationLink is false;
		/// the local property stays as it is.
		/// </summary>
		private void CommunicationLinkClick()
		{
			Logger.Write("[Track:UI Interaction.Toggle communication link]", "RI");

			mediatorFacade.NotifyColleagues("RequestSetCommunicationlinkMessageBag", new RequestSetCommunicationlinkMessageBag
			{
				Id = id,
				Communicationlink = !CommunicationLink
			});
		}

		private void BluetoothStartPairingClick()
		{
			Logger.Write("[Track:UI Interaction.Bluetooth start pairing]", "RI");

			mediatorFacade.NotifyColleagues("RequestEnterPairingModeMessageBag", new RequestEnterPairingModeMessageBag
			{
				Id = id
			});
		}

		/// <summary>
		/// Sends zero, one or two requests: clear pairing list first when supported, then a
		/// settings reset when supported. With both flags false the click has no effect, and unlike
		/// most handlers it writes no tracking log entry.
		/// </summary>
		private void BluetoothClearPairingListAndResetDeviceClick()
		{
			if (SupportsClearPairingList)
			{
				mediatorFacade.NotifyColleagues("RequestClearParingListMessageBag", new RequestClearParingListMessageBag
				{
					Id = id
				});
			}

			if (SupportsResetSettingsToDefaultValues)
			{
				mediatorFacade.NotifyColleagues("RequestSettingsResetMessageBag", new RequestSettingsResetMessageBag
				{
					Id = id
				});
			}
		}

		private void BluetoothConnectClick()
		{
			Logger.Write("[Track:UI Interaction.Bluetooth connect]", "RI");

			mediatorFacade.NotifyColleagues("RequestBluetoothConnectMessageBag", new RequestBluetoothConnectMessageBag
			{
				Id = id
			});
		}

		private void BluetoothDisconnectClick()
		{
			Logger.Write("[Track:UI Interaction.Bluetooth disconnect]", "RI");

			mediatorFacade.NotifyColleagues("RequestBluetoothDisconnectMessageBag", new RequestBluetoothDisconnectMessageBag
			{
				Id = id
			});
		}

		/// <summary>
		/// Requests the inverse of AutoPairing, the same pattern as the communication link toggle,
		/// and logs nothing.
		/// </summary>
		private void AutoPairingClick()
		{
			mediatorFacade.NotifyColleagues("RequestSetAutoPairingMessageBag", new RequestSetAutoPairingMessageBag
			{
				Id = id,
				AutoPairing = !AutoPairing
			});
		}

		/// <summary>
		/// The three launch handlers share one message type and differ only in the App text they
		/// carry.
		/// </summary>
		private void LaunchWindowsSoundClick()
		{
			Logger.Write("[Track:UI Interaction.Launch Windows sound control panel]", "RI");

			mediatorFacade.NotifyColleagues("RequestLaunchAppMessageBag", new RequestLaunchAppMessageBag
			{
				Id = id,
				App = "Windows Sound Control Panel"
			});
		}

		private void CallManagerClick()
		{
			Logger.Write("[Track:UI Interaction.Launch call manager]", "RI");

			mediatorFacade.NotifyColleagues("RequestLaunchAppMessageBag", new RequestLaunchAppMessageBag
			{
				Id = id,
				App = "Call Manager"
			});
		}

		private void ResetPasswordClick()
		{
			mediatorFacade.NotifyColleagues("RequestResetPasswordMessageBag", new RequestResetPasswordMessageBag
			{
				Id = id
			});
		}

		private void FwuClick()
		{
			Logger.Write("[Track:UI Interaction.Launch firmware updater]", "RI");

			mediatorFacade.NotifyColleagues("RequestLaunchAppMessageBag", new RequestLaunchAppMessageBag
			{
				Id = id,
				App = "Firmware Updater"
			});
		}

		/// <summary>
		/// With pending edits and no validation errors nothing is cancelled yet; a
		/// ShowApplySettingsDialog message is broadcast instead, and the registered ApplySettings
		/// and ExitSettingsNoApply handlers can later finish for this id. With no pending edits, or
		/// with invalid ones, edits are dropped at once.
		/// </summary>
		private void CancelSettingsCmdClick()
		{
			if (HasUnwrittenSettings && !HasValidationErrors)
			{
				Messenger.Default.Send("ShowApplySettingsDialog", "ShowApplySettingsDialog");
			}
			else
			{
				CancelSettings();
			}
		}

		/// <summary>
		/// Discarding works by rereading the device's settings with error reporting off, then
		/// returning to the home tab; HasUnwrittenSettings is not cleared here and keeps its value
		/// until something assigns it.
		/// </summary>
		private void CancelSettings()
		{
			mediatorFacade.NotifyColleagues("RequestSettingReadMessageBag", new RequestSettingReadMessageBag
			{
				Id = id,
				ReportEndUserError = false
			});

			IsHomeTab = true;
		}

		private void WriteSettingsCmdClick()
		{
			WriteSettings();
		}

		/// <summary>
		/// Validation errors win: with any error the command is disabled even if edits are pending;
		/// otherwise it is enabled exactly when HasUnwrittenSettings is true.
		/// </summary>
		private Boolean WriteSettingsCmdClickCanExecute()
		{
			if (HasValidationErrors)
				return false;

			return HasUnwrittenSettings;
		}

		/// <summary>
		/// Shared by the command and the ApplySettings message. It sends the write request and then
		/// broadcasts ShowApplySettingsProgress straight away; the outcome of the request is not
		/// inspected here.
		/// </summary>
		private void WriteSettings()
		{
			Logger.Write("[Track:UI Interaction.Apply device settings]", "RI");

			mediatorFacade.NotifyColleagues("RequestSettingWriteMessageBag", new RequestSettingWriteMessageBag
			{
				Id = id
			});
			Messenger.Default.Send("ShowApplySettingsProgress", "ShowApplySettingsProgress");
		}

		/// <summary>
		/// Resets to defaults with the same progress broadcast as writing; this command has no
		/// CanExecute, so it runs regardless of pending edits or validation errors.
		/// </summary>
		private void ResetSettingsToDefaultValuesCmdClick()
		{
			Logger.Write("[Track:UI Interaction.Restore default settings]", "RI");

			mediatorFacade.NotifyColleagues("RequestSettingsResetMessageBag", new RequestSettingsResetMessageBag
			{
				Id = id
			});
			Messenger.Default.Send("ShowApplySettingsProgress", "ShowApplySettingsProgress");
		}

		/// <summary>
		/// Flips BatteryLow and flips it back, so its value ends where it started; only the side
		/// effects of the two assignments, such as any change notifications BatteryStatus raises,
		/// remain.
		/// </summary>
		public void GotFocus()
		{
			BatteryStatus.BatteryLow = !BatteryStatus.BatteryLow;
			BatteryStatus.BatteryLow = !BatteryStatus.BatteryLow;
		}

		#endregion
		#region ReportEndUserErrorHandler

		/// <summary>
		/// Called by the mediator for each ReportEndUserErrorMessageBag; bags for other ids are
		/// ignored before any marshalling.
		/// </summary>
		[MediatorMessageSink("ReportEndUserErrorMessageBag")]
		private void ReportEndUserErrorHandler(ReportEndUserErrorMessageBag messageBag)
		{
			if (messageBag.Id != Id)
				return;

			// Post runs the callback on the synchronization context captured in the constructor,
			// so the error request is sent from that thread even when the report arrives on a
			// worker thread. The bag is passed as the post state; the callback returns if that
			// state is not a ReportEndUserErrorMessageBag and otherwise sends a critical error
			// built from the bag's Error title and description.
			operation.Post(post =>
			{
				var postedBag = post as ReportEndUserErrorMessageBag;
				if (postedBag == null)
					return;

				Messenger.Default.Send(new HomeUserControlViewModel.ErrorMessageRequest(messageBag.Error.Title,
					messageBag.Error.Description,
					HomeUserControlViewModel.ErrorMessageRequest.SeverityLevel.Critical), "ShowErrorMessage");
			}, messageBag);
		}

		#endregion

		/// <summary>
		/// Non-default initial values: not busy and on the home tab, matching isBusy starting
		/// false.
		/// </summary>
		private Boolean isNotBusy = true;
		private Boolean isHomeTab = true;
		#region State

		private Int32 id;
		/// <summary>
		/// Captured once at construction and reused for every post.
		/// </summary>
		private AsyncOperation operation;
		/// <summary>
		/// Provides the file dialogs used by load and save.
		/// </summary>
		private IWin32Service win32Service;
		/// <summary>
		/// All outgoing requests go through this facade, and after Register(this) it is also what
		/// calls the attributed message sink.
		/// </summary>
		private IMediatorFacade mediatorFacade;
		private Boolean hasUnwrittenSettings;
		private Boolean hasProtectedSettings;
		private String title;
		private String productName;
		private Uri imageUri;
		private Boolean supportsSettingsForCurrentFirmwareVersion;
		private Boolean hasSettings;
		private Uri thumbnailImageUri;
		private Boolean isBusy;
		private Boolean isOffline;
		private Boolean isOnline;
		private Boolean isOnlineAndReady;
		private Boolean isOnlineButNotReady;
		private Boolean supportsBluetoothConnect;
		private Boolean canBluetoothConnect;
		private Boolean supportsBluetoothDisconnect;
		private Boolean canBluetoothDisconnect;
		private Boolean hasAudioName;
		private Boolean isChildConnected;
		private Boolean supportsDockedHeadset;
		private Boolean isHeadsetDocked;
		private Boolean supportsCommunicationLink;
		private Boolean canSetCommunicationLink;
		private Boolean communicationLink;
		private Boolean showCommunicationLink;
		private Boolean supportsAutoPairing;
		private Boolean canSetAutoPairing;
		private Boolean autoPairing;
		private Boolean supportsEnterPairingMode;
		private Boolean canEnterPairingMode;
		private Boolean supportsClearPairingList;
		private Boolean supportsResetSettingsToDefaultValues;
		private Boolean canClearPairingList;
		private Boolean supportsConnectedHeadset;
		private Boolean isHeadsetConnected;
		private DateTime firstTimeConnected;
		private DateTime lastTimeConnected;
		private Boolean hasPairingList;
		private PairedDeviceViewModel lastConnectedDevice;
		private Boolean hasCustomName;
		private String customName;
		private Boolean supportsCallManager;
		private Boolean supportsFirmwareUpdate;
		private Boolean supportsResetPassword;
		private Boolean showUpdateIconOverlay;
		private Boolean canUpdate;
		private Boolean showEnablerName;
		private String enablerName;

		#endregion

		#region Command state

		/// <summary>
		/// Backing fields for the lazily built commands; each is null until the matching property
		/// is first read.
		/// </summary>
		private ICommand loadCmd;
		private ICommand saveCmd;
		private ICommand closeTileCmd;
		private ICommand showSettingsTabCmd;
		private ICommand communicationLinkCmd;
		private ICommand bluetoothStartPairingCmd;
		private ICommand bluetoothClearPairingListAndResetDeviceCmd;
		private ICommand bluetoothConnectCmd;
		private ICommand bluetoothDisconnectCmd;
		private ICommand cancelSettingsCmd;
		private ICommand writeSettingsCmd;
		private ICommand resetSettingsToDefaultValuesCmd;
		private ICommand autoPairingCmd;
		private ICommand launchWindowsSoundCmd;
		private ICommand callManagerCmd;
		private ICommand resetPasswordCmd;
		private ICommand fwuCmd;
		#endregion

		/// <summary>
		/// Overrides of the base navigation hooks with empty bodies, so navigating to or from this
		/// tile causes no work here.
		/// </summary>
		public override void OnNavigatedTo()
		{
		}

		public override void OnNavigatedFrom()
		{
		}
	}
}
