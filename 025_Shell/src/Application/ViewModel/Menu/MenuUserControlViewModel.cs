/*
 * Holds the menu's header data (title, product name, version) and the menu page currently shown,
 * and switches pages when navigation messages arrive. The three commands do not switch pages
 * themselves. Each one sends a string message with a navigation token on the MVVM Light default
 * Messenger, and the handlers registered for those tokens in the constructor do the switch, so any
 * code sending the same tokens switches pages the same way. Product name and version come through
 * the mediator: the constructor asks for them, and UpdateProductHandler fills the bound properties
 * when the reply arrives. Every page change goes through CurrentMenuViewModel, which tells the old
 * page it was left and the new page it was entered.
 */
using System;
using System.Windows.Input;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using Shell.Application.Locator;
using Shell.Domain.DataTransferObjects;
using Shell.Technical_Services.Messaging;

namespace Shell.Application.ViewModel.Menu
{
    public class MenuUserControlViewModel : ContentViewModel
    {
        private readonly IViewModelLocator locator;
        private readonly IMediatorFacade mediatorFacade;
        private string title;
        private string versionString;
        private string productName;
        private MenuContentViewModel currentMenuViewModel;

        public MenuUserControlViewModel(IViewModelLocator locator, IMediatorFacade mediatorFacade)
        {
            this.locator = locator;
            this.mediatorFacade = mediatorFacade;
            title = "Menu";
            // Goes through the property setter, so the first page gets OnNavigatedTo; there is no
            // previous page, so no OnNavigatedFrom is called.
            CurrentMenuViewModel = locator.GettingStartedControlViewModel;
            // These overloads take the string argument, so the messages sent by the parameterless
            // methods below, including those sent by this instance, arrive here.
            Messenger.Default.Register<string>(this, "NavigateToGettingStartedView", NavigateToGettingStartedView);
            Messenger.Default.Register<string>(this, "NavigateToDevicePairingView", NavigateToDevicePairingView);
            Messenger.Default.Register<string>(this, "NavigateToGeneralSettingsView", NavigateToGeneralSettingsView);
            // Registering before the request below lets a reply sent back during that
            // NotifyColleagues call already reach UpdateProductHandler through its
            // MediatorMessageSink attribute.
            mediatorFacade.Register(this);
            mediatorFacade.NotifyColleagues("RequestProductNameMessageBag", new RequestProductNameMessageBag());

        }

        /// <summary>
        /// Removes the three Messenger token registrations and the mediator registration made in
        /// the constructor; it runs only when the garbage collector finalizes the instance.
        /// </summary>
        ~MenuUserControlViewModel()
        {
            Messenger.Default.Unregister<string>(this, "NavigateToGettingStartedView");
            Messenger.Default.Unregister<string>(this, "NavigateToDevicePairingView");
            Messenger.Default.Unregister<string>(this, "NavigateToGeneralSettingsView");
            mediatorFacade.Unregister(this);
        }

        /// <summary>
        /// Each of these setters raises PropertyChanged even when the new value equals the old one.
        /// </summary>
        public override string Title { get { return title; } set { title = value; RaisePropertyChanged("Title"); } }

        public string VersionString { get { return versionString; } set { versionString = value; RaisePropertyChanged("VersionString"); } }
        
        public string ProductName { get { return productName; } set { productName = value; RaisePropertyChanged("ProductName"); } }

        public MenuContentViewModel CurrentMenuViewModel
        {
            get { return currentMenuViewModel; }
            // There is no equality check, so assigning the page already shown calls its
            // OnNavigatedFrom and then OnNavigatedTo and still raises the change. Null is accepted
            // on either side and skips the matching call.
            set
            {
                if (currentMenuViewModel != null)
                {
                    currentMenuViewModel.OnNavigatedFrom();
                }
                currentMenuViewModel = value;
                if (currentMenuViewModel != null)
                {
                    currentMenuViewModel.OnNavigatedTo();
                }
                RaisePropertyChanged("CurrentMenuViewModel");
            }
        }

        /// <summary>
        /// Compares by type, so a request for the page type already shown is ignored, even if the
        /// locator would return another instance, and the current page is not left and re-entered.
        /// </summary>
        private void NavigateToGettingStartedView(string message)
        {
            if (!(CurrentMenuViewModel is GettingStartedControlViewModel))
            {
                CurrentMenuViewModel = locator.GettingStartedControlViewModel;
            }
        }

        private void NavigateToDevicePairingView(string message)
        {
            if (!(CurrentMenuViewModel is DevicePairingUserControlViewModel))
            {
                CurrentMenuViewModel = locator.DevicePairingUserControlViewModel;
            }
        }

        private void NavigateToGeneralSettingsView(string message)
        {
            if (!(CurrentMenuViewModel is GeneralSettingsUserControlViewModel))
            {
                CurrentMenuViewModel = locator.GeneralSettingsUserControlViewModel;
            }
        }

        private ICommand navigateToGettingStartedCommand;

        public ICommand NavigateToGettingStartedCommand
        {
            get
            {
                // Created on first read and reused afterwards; the parameterless overload is bound
                // here, so executing the command broadcasts the token instead of switching
                // directly.
                return navigateToGettingStartedCommand ?? (navigateToGettingStartedCommand = new RelayCommand(NavigateToGettingStartedView));
            }
        }

        private ICommand navigateToDevicePairingCommand;

        public ICommand NavigateToDevicePairingCommand
        {
            get
            {
                return navigateToDevicePairingCommand ?? (navigateToDevicePairingCommand = new RelayCommand(NavigateToDevicePairingView));
            }
        }

        private ICommand navigateToGeneralSettingsCommand;

        public ICommand NavigateToGeneralSettingsCommand
        {
            get
            {
                return navigateToGeneralSettingsCommand ?? (navigateToGeneralSettingsCommand = new RelayCommand(NavigateToGeneralSettingsView));
            }
        }

        /// <summary>
        /// Sends the token that the string overload is registered for; this instance receives its
        /// own message and switches page through that handler.
        /// </summary>
        private void NavigateToGettingStartedView()
        {
            Messenger.Default.Send<string>("Navigating", "NavigateToGettingStartedView");
        }

        private void NavigateToDevicePairingView()
        {
            Messenger.Default.Send<string>("Navigating", "NavigateToDevicePairingView");
        }

        private void NavigateToGeneralSettingsView()
        {
            Messenger.Default.Send<string>("Navigating", "NavigateToGeneralSettingsView");
        }

        
        [MediatorMessageSink("UpdateProductNameMessageBag")]
        private void UpdateProductHandler(UpdateProductNameMessageBag messageBag)
        {
            VersionString = messageBag.Version.ToString(3);
            ProductName = messageBag.Productname;
        }

        /// <summary>
        /// Left empty, so returning to the menu does not call OnNavigatedTo again on the page that
        /// is still current.
        /// </summary>
        public override void OnNavigatedTo()
        {
        }

        /// <summary>
        /// Forwards the leave notification to the inner page but keeps it as CurrentMenuViewModel,
        /// so the same page is shown again on return.
        /// </summary>
        public override void OnNavigatedFrom()
        {
            if (CurrentMenuViewModel != null)
            {
                CurrentMenuViewModel.OnNavigatedFrom();
            }
        }
    }
}
