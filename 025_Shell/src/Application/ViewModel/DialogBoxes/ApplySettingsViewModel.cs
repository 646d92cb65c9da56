/*
 * Backs the dialog that asks whether to apply changed settings. Each of its three commands answers
 * by broadcasting a string over the MVVM Light messenger, with the same text as both message and
 * token, so only recipients registered for that token react. Apply also switches the dialog into
 * its progress state by showing the progress UI and hiding the confirm buttons; the other two
 * commands leave the dialog as it is.
 */
using System.Windows.Input;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;

namespace Shell.Application.ViewModel.DialogBoxes
{
    public class ApplySettingsViewModel : ViewModelBase
    {
        #region variables declaration
        private bool showProgressUi;
        private bool showConfirmApplySettingsButtons;
        #endregion

        #region commands
        private ICommand applySettingsCmd;
        private ICommand noApplySettingsCmd;
        private ICommand cancelApplySettingsCmd;
        #endregion

        #region ctor
        /// <summary>
        /// confirmApplySettings decides whether the confirm buttons start visible; the field is set
        /// directly, so no change notification is raised during construction.
        /// </summary>
        public ApplySettingsViewModel(bool confirmApplySettings)
        {
            showConfirmApplySettingsButtons = confirmApplySettings;
        }
        #endregion

        #region properties
        public bool ShowProgressUi
        {
            get { return showProgressUi; }
            set
            {
                showProgressUi = value;
                RaisePropertyChanged("ShowProgressUi");
            }
        }

        public bool ShowConfirmApplySettingsButtons
        {
            get { return showConfirmApplySettingsButtons; }
            // Only this class can change the flag, which happens when Apply is chosen.
            private set
            {
                showConfirmApplySettingsButtons = value;
                RaisePropertyChanged("ShowConfirmApplySettingsButtons");
            }
        }
        #endregion

        #region commands
        public ICommand ApplySettingsCmd
        {
            get
            {
                return applySettingsCmd ?? (applySettingsCmd = new RelayCommand(ApplySettings));
            }
        }

        public ICommand NoApplySettingsCmd
        {
            get
            {
                return noApplySettingsCmd ?? (noApplySettingsCmd = new RelayCommand(NoApplySettings));
            }
        }

        public ICommand CancelApplySettingsCmd
        {
            get
            {
                return cancelApplySettingsCmd ?? (cancelApplySettingsCmd = new RelayCommand(CancelApplySettings));
            }
        }
        #endregion     

        #region methods
        private void ApplySettings()
        {
            // The UI is put into its progress state before the request is sent, so a listener that
            // handles the message at once already sees the dialog in that state.
            ShowProgressUi = true;
            ShowConfirmApplySettingsButtons = false;

            Messenger.Default.Send("DialogRequestApplySettings", "DialogRequestApplySettings");
        }

        private void NoApplySettings()
        {
            Messenger.Default.Send("DialogRequestExitSettingsNoApply", "DialogRequestExitSettingsNoApply");
        }

        private void CancelApplySettings()
        {
            Messenger.Default.Send("DialogRequestCancelApplySettings", "DialogRequestCancelApplySettings");
        }
        #endregion
    }
}
