/*
 * Turns a click on a device tile in the dashboard into a jump to that device in the main window.
 * ClickDevice sends three MVVM Light messages in order: bring up and activate the main window, ask
 * for navigation to the device with this tile's Id, then close the dashboard. The base class's two
 * settings hooks are overridden with empty bodies, so calling them on this tile has no effect.
 */
using System;
using System.Windows.Input;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using Shell.Foundation.Win32Service;
using Microsoft.Practices.EnterpriseLibrary.Logging;
using Shell.Technical_Services.Messaging;

namespace Shell.Application.ViewModel
{
    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    public class DeviceCentricDashboardTileViewModel : DeviceCentricTileViewModel
    {
        private ICommand clickDeviceCmd;

        public DeviceCentricDashboardTileViewModel(int id, IWin32Service win32Service, IMediatorFacade mediatorFacade) : base(id, win32Service, mediatorFacade)
        {}

        public ICommand ClickDeviceCmd
        {
            get
            {
                // Created on first read and then reused, so every binding gets the same command
                // instance.
                return clickDeviceCmd ?? (clickDeviceCmd = new RelayCommand<EventArgs>(ClickDevice));
            }
        }

        private void ClickDevice(EventArgs obj)
        {
            // A failure in any send is logged with its message and swallowed, and the sends after
            // the failing one are skipped.
            try
            {
                Messenger.Default.Send("Please open application", "ShowAndActivateMainWindow");
                Messenger.Default.Send(new HomeUserControlViewModel.DeviceNavigationRequest { DeviceId = Id });
                Messenger.Default.Send("Close dashboard", "ShowDashboard");
            }
            catch (Exception err)
            {
                Logger.Write(string.Format("DeviceCentricDashboardTileViewModel.ClickDevice. Got an exception: {0}", err.Message));
            }
        }

        protected override void ApplySettings(int targetId) {}
        protected override void ExitSettingsNoApply(int targetId) {}
    }
}
