/*
 * Backs a progress dialog made of a title, a Progress value that the owner updates and a cancel
 * command. Setting either property raises PropertyChanged so the bound view refreshes. Cancelling
 * stops nothing by itself: it notifies mediator colleagues with a new CancelProgressMessageBag
 * under that name, and stopping the work is left to whoever handles that message.
 */
using System.Windows.Input;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using Shell.Domain.DataTransferObjects;
using Shell.Technical_Services.Messaging;

namespace Shell.Application.ViewModel.DialogBoxes
{
    public class ProgressDialogViewModel : ViewModelBase
    {
        #region variable declaration
            private double progress;
            private string title;
            private IMediatorFacade mediatorFacade;
        #endregion

        #region commands declarations
            private ICommand cancelProgressCommand;
        #endregion

        #region properties
        /// <summary>
        /// Any double is stored as given; no range is enforced here.
        /// </summary>
        public double Progress
        {
            get { return progress; }
            set
            {
                progress = value;
                RaisePropertyChanged("Progress");
            }
        }

        public string Title
        {
            get { return title; }
            set
            {
                title = value;
                RaisePropertyChanged("Title");
            }
        }
        #endregion

        #region ctor
        public ProgressDialogViewModel(string title, IMediatorFacade mediatorFacade)
        {
            Title = title;
            // Kept only for sending the cancel notification; this view model does not register
            // itself with the mediator.
            this.mediatorFacade = mediatorFacade;
        }

        #endregion

        #region commands
        public ICommand CancelProgressCommand
        {
            get
            {
                return cancelProgressCommand ?? (cancelProgressCommand = new RelayCommand(CancelProgress));
            }
        }
        #endregion


        #region methods

        void CancelProgress()
        {
            mediatorFacade.NotifyColleagues("CancelProgressMessageBag", new CancelProgressMessageBag());
        }
        #endregion
    }
}
