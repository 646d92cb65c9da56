/*
 * Builds and refreshes the view model for one device tile from a DeviceDataModel snapshot. Both
 * create methods construct a tile (plain or dashboard) from the device id and the two services,
 * then run the shared update. The update can also be called again on an existing tile to refresh
 * it. It copies flat properties directly, but builds battery, pairing list, softphone statuses and
 * settings groups into fresh objects first and compares them with the bound ones. The bound
 * collections change only where they differ, so bindings see few changes. The readiness flags at
 * the end read the softphone collection updated earlier, so that step must run first.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

using Shell.Application.ViewModel.Menu.PairedDevice;
using Shell.Application.ViewModel.Settings;
using Shell.Application.ViewModel.SoftphoneStatus;
using Shell.Application.ViewModel.StatusIcons;
using Shell.Domain.Model.DomainService;
using Shell.Domain.Types.DeviceSettings;
using Shell.Foundation.Win32Service;
using Shell.Technical_Services.Messaging;

namespace Shell.Application.ViewModel
{
    internal static class DeviceCentricTileViewModelBuilder
    {
        /// <summary>
        /// Shared by the three branches that mark a softphone as not using this device; {0}
        /// receives the softphone name.
        /// </summary>
        private const string THE_DEVICE_IS_NOT_SELECTED_AS_AUDIO_DEVICE = "The device is not selected as audio device in {0}";

        /// <summary>
        /// Returns a tile fully filled in, because the update runs before the view model is handed
        /// out.
        /// </summary>
        public static DeviceCentricTileViewModel CreateDeviceCentricTileViewModel(DeviceDataModel device, IWin32Service win32Service, IMediatorFacade mediatorFacade)
        {
            var viewModel = new DeviceCentricTileViewModel(device.Id, win32Service, mediatorFacade);
            UpdateDeviceCentricTileViewModel(device, viewModel, mediatorFacade);

            return viewModel;
        }

        /// <summary>
        /// Same steps as the plain tile, but the dashboard variant is constructed; the update
        /// accepts it as a DeviceCentricTileViewModel.
        /// </summary>
        public static DeviceCentricDashboardTileViewModel CreateDeviceCentricDashboardTileViewModel(DeviceDataModel device, IWin32Service win32Service, IMediatorFacade mediatorFacade)
        {
            var viewModel = new DeviceCentricDashboardTileViewModel(device.Id, win32Service, mediatorFacade);
            UpdateDeviceCentricTileViewModel(device, viewModel, mediatorFacade);

            return viewModel;
        }

        /// <summary>
        /// Refreshes every tile property from the device; mediatorFacade is passed into each
        /// settings view model it creates, together with the tile Id.
        /// </summary>
        public static void UpdateDeviceCentricTileViewModel(DeviceDataModel device, DeviceCentricTileViewModel viewModel, IMediatorFacade mediatorFacade)
        {
            viewModel.ProductName = device.Name;
            // Title is the upper-cased product name, or null when the name is null or empty.
            viewModel.Title = (!string.IsNullOrEmpty(device.Name)) ? device.Name.ToUpper() : null;

            viewModel.CustomName = device.CustomName;
            // Reset on every call so that a custom name removed since the last refresh also clears
            // the flag.
            viewModel.HasCustomName = false;
            // The suffix is added only when the custom name differs from the product name, e.g.
            // name "Alpha" with custom name "Desk" gives Title "ALPHA (Desk)". With an empty name
            // the null Title plus the suffix yields just " (Desk)".
            if (device.HasCustomName && device.CustomName != null && device.Name != device.CustomName)
            {
                viewModel.Title += string.Format(" ({0})", device.CustomName);
                viewModel.HasCustomName = true;
            }

            viewModel.SupportsCallManager = device.SupportsCallManager;
            viewModel.SupportsResetPassword = device.SupportsResetPassword;

            viewModel.SupportsFirmwareUpdate = device.SupportsFirmwareUpdate;
            // The overlay shows when either the device itself or its enabler has a firmware
            // update; the enabler name is shown only for the latter.
            viewModel.ShowUpdateIconOverlay = device.IsFirmwareUpdateAvailable || device.IsEnablerFirmwareUpdateAvailable;
            viewModel.ShowEnablerName = device.IsEnablerFirmwareUpdateAvailable;
            viewModel.EnablerName = device.EnablerName;

            viewModel.CanUpdate = device.CanUpdate;

            viewModel.ImageUri = device.FullSizeImageUri;
            viewModel.ThumbnailImageUri = device.ThumbnailImageUri;

            viewModel.IsBusy = device.IsBusy;

            viewModel.UsbStatus.SupportsUsbConnection = device.SupportsUsbConnection;
            viewModel.UsbStatus.IsUsbConnected = device.IsUsbConnected;

            viewModel.BluetoothStatus.SupportsBluetoothConnection = device.SupportsBluetoothConnection;
            viewModel.BluetoothStatus.IsBluetoothConnected = device.IsBluetoothConnected;

            viewModel.SupportsBluetoothConnect = device.SupportsBluetoothConnect;
            viewModel.CanBluetoothConnect = device.CanBluetoothConnect;
            viewModel.SupportsBluetoothDisconnect = device.SupportsBluetoothDisconnect;
            viewModel.CanBluetoothDisconnect = device.CanBluetoothDisconnect;

            viewModel.IsChildConnected = device.IsChildConnected;

            viewModel.SupportsResetSettingsToDefaultValues = device.SupportsResetSettingsToDefaultValues;

            viewModel.FirstTimeConnected = device.FirstTimeConnected;
            viewModel.LastTimeConnected = device.LastTimeConnected;

            viewModel.HasAudioName = device.HasAudioName;

            viewModel.SupportsDockedHeadset = device.SupportsDockedHeadset;
            viewModel.IsHeadsetDocked = device.IsHeadsetDocked;

            // A missing BatteryStatus is read as not charging, not low and level 0, while still
            // passing the device's support flag.
            var batteryStatusViewModel = new BatteryStatusViewModel(
                device.SupportsBatteryStatus,
                device.BatteryStatus != null ? device.BatteryStatus.Charging : false,
                device.BatteryStatus != null ? device.BatteryStatus.BatteryLow : false,
                device.BatteryStatus != null ? device.BatteryStatus.PercentageLevel : 0);

            // Fields are copied into the existing BatteryStatus object instead of replacing it,
            // and only when Equals reports a difference, so bindings to that object keep working.
            if (!viewModel.BatteryStatus.Equals(batteryStatusViewModel))
            {
                viewModel.BatteryStatus.SupportsBatteryStatus = batteryStatusViewModel.SupportsBatteryStatus;
                viewModel.BatteryStatus.Charging = batteryStatusViewModel.Charging;
                viewModel.BatteryStatus.BatteryLow = batteryStatusViewModel.BatteryLow;
                viewModel.BatteryStatus.PercentageLevel = batteryStatusViewModel.PercentageLevel;
            }

            // A null pairing list is treated as empty.
            var pairingListModel = new ObservableCollection<PairedDeviceViewModel>();

            if (device.PairingList != null)
            {
                foreach (var item in device.PairingList)
                {
                    pairingListModel.Add(new PairedDeviceViewModel(item.ProductName, item.SerialNumber, item.LastTimeConnected));
                }
            }

            // SequenceEqual compares element by element with Equals; on any difference the bound
            // list is cleared and refilled in the new order.
            if (!pairingListModel.SequenceEqual(viewModel.PairingList))
            {
                viewModel.PairingList.Clear();
                foreach (var item in pairingListModel)
                {
                    viewModel.PairingList.Add(item);
                }
            }

            viewModel.HasPairingList = (viewModel.PairingList.Count > 0);

            if (viewModel.HasPairingList)
            {
                // When several entries share the latest LastTimeConnected, FirstOrDefault picks
                // the earliest of them in list order.
                var lastConnectedDate = viewModel.PairingList.Max(d => d.LastTimeConnected);

                var lastConnectedDevice = viewModel.PairingList.FirstOrDefault(d => d.LastTimeConnected == lastConnectedDate);

                viewModel.LastConnectedDevice = lastConnectedDevice;
            }
            else
            {
                viewModel.LastConnectedDevice = null;
            }

            // Each softphone status is rebuilt here and may be downgraded below when its audio
            // input does not match this device.
            var softphoneStatusModel = new ObservableCollection<SoftphoneStatusViewModel>();

            foreach (var status in device.SoftphoneStatusCollection)
            {
                var statusViewModel = new SoftphoneStatusViewModel(status.SoftphoneName, status.IntegrationState)
                {
                    IsPreferredSoftphone = status.IsPreferredSoftphone
                };

                // The audio check runs only for connected softphones whose view model does not
                // already show information after construction.
                if (status.IntegrationState.Connected && !statusViewModel.ShowInformation)
                {
                    if (status.SupportsAudioInputDevice)
                    {
                        // A value of "*" skips the match entirely, so the softphone stays
                        // connected with no message.
                        if (status.AudioInputDevice != "*")
                        {
                            // An empty input device counts as not selected: the status is marked
                            // disconnected and the message is shown.
                            if (string.IsNullOrEmpty(status.AudioInputDevice))
                            {
                                statusViewModel.Connected = false;
                                statusViewModel.ShowInformation = true;
                                statusViewModel.Information = string.Format(
                                    THE_DEVICE_IS_NOT_SELECTED_AS_AUDIO_DEVICE, status.SoftphoneName);
                            }
                            else if (device.HasAudioName)
                            {
                                if (!device.AudioName.Contains(status.AudioInputDevice) && 
                                    !status.AudioInputDevice.Contains(device.AudioName))
                                {
                                    statusViewModel.Connected = false;
                                    statusViewModel.ShowInformation = true;
                                    statusViewModel.Information = string.Format(
                                        THE_DEVICE_IS_NOT_SELECTED_AS_AUDIO_DEVICE, status.SoftphoneName);
                                }
                            }
                            else
                            {
                                // Without an audio name the product name is matched the same way;
                                // a null product name always counts as a mismatch.
                                if(device.Name == null || (!device.Name.Contains(status.AudioInputDevice) && 
                                    !status.AudioInputDevice.Contains(device.Name)))
                                {
                                    statusViewModel.Connected = false;
                                    statusViewModel.ShowInformation = true;
                                    statusViewModel.Information = string.Format(
                                        THE_DEVICE_IS_NOT_SELECTED_AS_AUDIO_DEVICE, status.SoftphoneName);
                                }
                            }
                        }
                    }
                    else
                    {
                        // The softphone cannot report its input device, so only a hint is shown
                        // and Connected is left as constructed.
                        statusViewModel.ShowInformation = true;

                        statusViewModel.Information = string.Format(
                            "You might have to select the device as audio device in {0}", status.SoftphoneName);
                    }
                }

                softphoneStatusModel.Add(statusViewModel);
            }

            // When counts differ the whole list is replaced. Otherwise the existing items are
            // updated in place by index, so list positions and item identity are kept.
            if (!softphoneStatusModel.SequenceEqual(viewModel.SoftphoneStatusCollection))
            {
                if (softphoneStatusModel.Count != viewModel.SoftphoneStatusCollection.Count)
                {
                    viewModel.SoftphoneStatusCollection.Clear();

                    foreach (var item in softphoneStatusModel)
                    {
                        viewModel.SoftphoneStatusCollection.Add(item);
                    }
                }
                else
                {
                    var index = 0;
                    foreach (var item in viewModel.SoftphoneStatusCollection)
                    {
                        item.SoftphoneName = softphoneStatusModel[index].SoftphoneName;
                        item.Connected = softphoneStatusModel[index].Connected;
                        item.Information = softphoneStatusModel[index].Information;
                        // Recomputed from the new Information rather than copied, so an item that
                        // loses its message also hides it.
                        item.ShowInformation = !string.IsNullOrEmpty(softphoneStatusModel[index].Information);
                        item.IsPreferredSoftphone = softphoneStatusModel[index].IsPreferredSoftphone;
                        index++;
                    }
                }
            }

            viewModel.SupportsSettingsForCurrentFirmwareVersion = device.SupportsSettingsForCurrentFirmwareVersion;

            viewModel.HasSettings = device.HasSettings;

            viewModel.HasUnwrittenSettings = device.HasUnsavedChanges;
            // True when any setting in any group is protected; false for a device with no groups.
            viewModel.HasProtectedSettings = device.SettingsGroup.SelectMany(sg => sg.Settings).Any(s => s.IsProtected);


            // One header view model is built per settings group. Each setting is mapped by its
            // runtime type to a matching view model carrying the tile Id and the setting Id. A
            // setting of a type not tested here adds nothing to the header.
            var headerList = new ObservableCollection<GroupHeaderViewModel>();
            foreach (var headers in device.SettingsGroup)
            {
                var header = new GroupHeaderViewModel(headers.Name, headers.HelpText, headers.DefaultExpanded);
                foreach (var setting in headers.Settings)
                {
                    if (setting is FilePickerSetting)
                    {
                        var filePickerSetting = setting as FilePickerSetting;
                        var filePickerViewModel = new FilePickerViewModel(mediatorFacade, viewModel.Id, filePickerSetting.Id, filePickerSetting.Name, filePickerSetting.FileName, filePickerSetting.DefaultFileName, filePickerSetting.DefaultExt, filePickerSetting.Filter, filePickerSetting.CheckFileExists, filePickerSetting.InitialDirectory, filePickerSetting.DialogTitle, filePickerSetting.ButtonText, filePickerSetting.HelpText, filePickerSetting.Enabled, filePickerSetting.CanInvoke, filePickerSetting.IsProtected);
                        header.Settings.Add(filePickerViewModel);
                    }

                    if (setting is StaticTextSetting)
                    {
                        var staticTextSetting = setting as StaticTextSetting;
                        var staticTextViewModel = new StaticTextViewModel(mediatorFacade, viewModel.Id, staticTextSetting.Id, staticTextSetting.Name, staticTextSetting.Text, staticTextSetting.HelpText, staticTextSetting.Enabled, staticTextSetting.CanInvoke, staticTextSetting.IsProtected);
                        header.Settings.Add(staticTextViewModel);
                    }

                    if (setting is BoolSetting)
                    {
                        var boolSetting = setting as BoolSetting;
                        var boolViewModel = new BoolViewModel(mediatorFacade, viewModel.Id, boolSetting.Id, boolSetting.Name, boolSetting.Value, boolSetting.HelpText, boolSetting.Enabled, boolSetting.CanInvoke, boolSetting.IsProtected);
                        header.Settings.Add(boolViewModel);
                    }

                    if (setting is ListSetting)
                    {
                        var listSetting = setting as ListSetting;
                        var listViewModel = new ListViewModel(mediatorFacade, viewModel.Id, listSetting.Id, listSetting.Name, listSetting.Value, listSetting.Values, listSetting.HelpText, listSetting.Enabled, listSetting.CanInvoke, listSetting.IsProtected);
                        header.Settings.Add(listViewModel);
                    }

                    if (setting is TextSetting)
                    {
                        var textSetting = setting as TextSetting;
                        var textViewModel = new TextViewModel(mediatorFacade, viewModel.Id, textSetting.Id, textSetting.Name, textSetting.Value, textSetting.MinLength, textSetting.MaxLength, textSetting.RegexPattern, textSetting.RegexPatternErrorMessage, textSetting.HelpText, textSetting.Enabled, textSetting.CanInvoke, textSetting.IsProtected);
                        header.Settings.Add(textViewModel);
                    }

                    if (setting is ButtonSetting)
                    {
                        var buttonSetting = setting as ButtonSetting;
                        var buttonViewModel = new ButtonViewModel(mediatorFacade, viewModel.Id, buttonSetting.Id, buttonSetting.Name, buttonSetting.ButtonText, buttonSetting.HelpText, buttonSetting.Enabled, buttonSetting.CanInvoke, buttonSetting.IsProtected);
                        header.Settings.Add(buttonViewModel);
                    }
                }

                headerList.Add(header);
            }

            // Group headers are replaced wholesale only when the count differs or some new group
            // name is absent from the bound list. Otherwise the existing header objects stay and
            // only their Settings are reconciled.
            if (!headerList.SequenceEqual(viewModel.SettingsGroups))
            {
                if (viewModel.SettingsGroups.Count != headerList.Count ||
                    headerList.Any(h => viewModel.SettingsGroups.All(g => g.Name != h.Name)))
                {
                    viewModel.SettingsGroups.Clear();

                    foreach (var item in headerList)
                    {
                        viewModel.SettingsGroups.Add(item);
                    }
                }
                else
                {
                    foreach (var vmHeader in viewModel.SettingsGroups)
                    {
                        GroupHeaderViewModel matchingNewHeader = null;

                        // The loop does not stop at the first hit, so if two new groups share a
                        // name, the last one is used.
                        foreach (var newHeader in headerList)
                        {
                            if (newHeader.Name == vmHeader.Name)
                            {
                                matchingNewHeader = newHeader;
                            }
                        }

                        if (matchingNewHeader != null)
                        {
                            if (!vmHeader.Settings.SequenceEqual(matchingNewHeader.Settings))
                            {
                                // A changed setting count replaces the header's settings; with
                                // equal counts only the positions whose view models are unequal
                                // are swapped, leaving equal ones untouched.
                                if (vmHeader.Settings.Count != matchingNewHeader.Settings.Count)
                                {
                                    vmHeader.Settings.Clear();
                                    foreach (var item in matchingNewHeader.Settings)
                                    {
                                        vmHeader.Settings.Add(item);
                                    }
                                }
                                else
                                {
                                    // Indices are collected first and replaced afterwards, e.g.
                                    // unequal settings at positions 1 and 3 give updateList [1,
                                    // 3], and only those two slots are assigned.
                                    var updateList = new List<int>();

                                    //identify settings to update
                                    var index = 0;
                                    foreach (var setting in matchingNewHeader.Settings)
                                    {
                                        if (!setting.Equals(vmHeader.Settings[index]))
                                        {
                                            updateList.Add(index);
                                        }
                                        index++;
                                    }

                                    //update
                                    foreach (var item in updateList)
                                    {
                                        vmHeader.Settings[item] = matchingNewHeader.Settings[item];
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // The online pair of flags is kept mutually exclusive by deriving both from one value.
            var isOnline = !device.IsOffline;

            // Integration counts as complete only when every device softphone reports connected
            // and no tile status shows information. This reads the collection reconciled above.
            // With no softphones, All returns true for both sides, so integration counts as
            // complete.
            var softphoneIntegrationIsCompleted = device.SoftphoneStatusCollection.All(sp => sp.IntegrationState.Connected) && 
                viewModel.SoftphoneStatusCollection.All(sp => !sp.ShowInformation);

            viewModel.IsOnline = isOnline;
            viewModel.IsOffline = !isOnline;

            // Ready and not-ready differ only in softphone completeness. Both are false when the
            // device is offline or has no audio name. Both are also false when a connected headset
            // is supported but none is connected.
            viewModel.IsOnlineAndReady = isOnline && device.HasAudioName && softphoneIntegrationIsCompleted &&
                                         (!device.SupportsConnectedHeadset || device.IsHeadsetConnected);
            viewModel.IsOnlineButNotReady = isOnline && device.HasAudioName && !softphoneIntegrationIsCompleted &&
                                         (!device.SupportsConnectedHeadset || device.IsHeadsetConnected);

            // The remaining properties are copied one to one, grouped by feature as a Supports
            // flag plus its Can or state value.
            viewModel.SupportsCommunicationLink = device.SupportsCommunicationLink;
            viewModel.CanSetCommunicationLink = device.CanSetCommunicationLink;
            viewModel.CommunicationLink = device.CommunicationLink;
            viewModel.ShowCommunicationLink = device.ShowCommunicationLink;

            viewModel.SupportsEnterPairingMode = device.SupportsEnterPairingMode;
            viewModel.CanEnterPairingMode = device.CanEnterPairingMode;

            viewModel.SupportsClearPairingList = device.SupportsClearPairingList;
            viewModel.CanClearPairingList = device.CanClearPairingList;

            // Copied after the readiness flags; those flags read the headset state from the device
            // directly, not from these properties.
            viewModel.SupportsConnectedHeadset = device.SupportsConnectedHeadset;
            viewModel.IsHeadsetConnected = device.IsHeadsetConnected;

            viewModel.SupportsAutoPairing = device.SupportsAutoPairing;
            viewModel.CanSetAutoPairing = device.CanSetAutoPairing;
            viewModel.AutoPairing = device.AutoPairing;
        }
    }
}
