/*
 * Backs an error dialog that shows a title and a message and has one confirm command. Confirming
 * only broadcasts a messenger message whose text and token are the same string; closing the dialog
 * is left to whoever listens for that token.
 */
using System.Windows.Input;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;

namespace Shell.Application.ViewModel.DialogBoxes
{
    public class ErrorMessageViewModel : ViewModelBase
    {
        #region variables declaration
        private string title;
        private string message;
        #endregion

        #region commands
        private ICommand comfirmErrorMessageCmd;
        #endregion

        #region ctor
        /// <summary>
        /// Assigns through the properties, so PropertyChanged is raised for Title and Message while
        /// the object is built.
        /// </summary>
        public ErrorMessageViewModel(string title, string message)
        {
            Title = title;
            Message = message;
        }
        #endregion

        #region properties
        public string Title
        {
            get
            {
                return title;
            }
            set
            {
                title = value;
                RaisePropertyChanged("Title");
            }
        }

        public string Message
        {
            get
            {
                return message;
            }
            set
            {
                message = value;
                RaisePropertyChanged("Message");
            }
        }
        #endregion

        #region commands
        public ICommand ComfirmErrorMessageCmd
        {
            get
            {
                // Created lazily on first read and cached in the field.
                return comfirmErrorMessageCmd ?? (comfirmErrorMessageCmd = new RelayCommand(ConfirmErrorMessage));
            }
        }
        #endregion     

        #region methods
        private void ConfirmErrorMessage()
        {
            Messenger.Default.Send("DialogRequestErrorMessageConfirmed", "DialogRequestErrorMessageConfirmed");
        }
        #endregion
    }
}
