/*
 * Provides the getting started page's commands, each of which only sends a request and keeps no
 * state. Launch and open requests go through the injected mediator. Opening the introduction goes
 * through the MVVM Light messenger under the NavigateOpenIntroductionView token. Commands are
 * created on first read and reused, and both navigation hooks do nothing.
 */
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using Shell.Domain.DataTransferObjects;
using Shell.Technical_Services.Messaging;
using System.Windows.Input;

namespace Shell.Application.ViewModel.Menu
{
    public class GettingStartedControlViewModel : MenuContentViewModel
    {
        #region Fields

        /// <summary>
        /// Used only to send requests; this view model registers no message sinks.
        /// </summary>
        private readonly IMediatorFacade mediatorFacade;

        #endregion

        #region Commands

        private ICommand launchWindowsSoundCmd;
        private ICommand navigateToIntroductionCmd;
        private ICommand launchFenlarioSupportCmd;
        private ICommand launchRalmeVexCmd;

        #endregion

        /// <summary>
        /// Only stores the mediator; unlike the other menu view models it neither registers nor
        /// sends a request on construction.
        /// </summary>
        public GettingStartedControlViewModel(IMediatorFacade mediatorFacade)
        {
            this.mediatorFacade = mediatorFacade;
        }

        #region Navigation

        public override void OnNavigatedTo()
        {
        }

        public override void OnNavigatedFrom()
        {
        }

        #endregion

        #region Command Properties

        /// <summary>
        /// Each command property creates its RelayCommand on first read and returns the same
        /// instance afterwards.
        /// </summary>
        public ICommand LaunchWindowsSoundCmd
        {
            get { return launchWindowsSoundCmd ?? (launchWindowsSoundCmd = new RelayCommand(LaunchWindowsSound)); }
        }

        public ICommand NavigateToIntroductionCmd
        {
            get
            {
                return navigateToIntroductionCmd ??
                       (navigateToIntroductionCmd = new RelayCommand(NavigateToIntroduction));
            }
        }

        public ICommand LaunchFenlarioSupportCmd
        {
            get { return launchFenlarioSupportCmd ?? (launchFenlarioSupportCmd = new RelayCommand(LaunchFenlarioSupport)); }
        }

        public ICommand LaunchRalmeVexCmd
        {
            get { return launchRalmeVexCmd ?? (launchRalmeVexCmd = new RelayCommand(LaunchRalmeVex)); }
        }

        #endregion

        #region Bindable Commands

        /// <summary>
        /// Asks for the app named Windows Sound Control Panel, with Id -1, through the same request
        /// type the settings page uses for the firmware updater.
        /// </summary>
        private void LaunchWindowsSound()
        {
            // Request the launch of the windows sound control panel
            mediatorFacade.NotifyColleagues<RequestLaunchAppMessageBag>("RequestLaunchAppMessageBag",
                                                                        new RequestLaunchAppMessageBag
                                                                            {Id = -1, App = "Windows Sound Control Panel"});
        }

        /// <summary>
        /// Sends the string Navigating with the NavigateOpenIntroductionView token; whichever
        /// recipient listens on that token performs the navigation.
        /// </summary>
        private void NavigateToIntroduction()
        {
            Messenger.Default.Send("Navigating", "NavigateOpenIntroductionView");
        }

        /// <summary>
        /// Asks for a fixed support web address to be opened; the browser is started by whatever
        /// handles the open request.
        /// </summary>
        private void LaunchFenlarioSupport()
        {
            // Request the launch of the browser
            mediatorFacade.NotifyColleagues<RequestOpenUrlMessageBag>("RequestOpenUrlMessageBag",
                                                                      new RequestOpenUrlMessageBag
                                                                          {Url = @"http://fenlario.com/support"});
        }
        /// <summary>
        /// Works like the support command but asks for a different fixed web address.
        /// </summary>
        private void LaunchRalmeVex()
        {
            // Request the launch of the browser
            mediatorFacade.NotifyColleagues<RequestOpenUrlMessageBag>("RequestOpenUrlMessageBag",
                                                                      new RequestOpenUrlMessageBag
                                                                          { Url = @"http://fenlario.com/direct" });
        }

        #endregion
    }
}
