/*
 * Builds view models for the UI on request. Every property getter constructs a brand-new view
 * model, so two reads of the same property give two separate instances. The two service fields are
 * created once per locator, so all view models from one locator share the same Win32 service and
 * mediator facade. The home, main view and menu view models also get Boot.ViewModelLocator, which
 * they can use to ask for further view models.
 */
using System.Diagnostics.CodeAnalysis;
using Shell.Application.ViewModel;
using Shell.Application.ViewModel.Intro;
using Shell.Application.ViewModel.Menu;
using Shell.Foundation.Win32Service;
using Shell.Technical_Services.Messaging;

namespace Shell.Application.Locator
{
    [ExcludeFromCodeCoverage]
    public class ViewModelLocator : IViewModelLocator
    {
        /// <summary>
        /// One instance per locator, handed to every view model here that takes a Win32 service;
        /// the facade below is shared the same way.
        /// </summary>
        private readonly IWin32Service win32Service = new Win32Service();
        private readonly IMediatorFacade mediatorFacade = new MediatorFacade();

        #region Public properties

        public DashboardViewModel DashboardViewModel
        {
            get { return new DashboardViewModel(win32Service, mediatorFacade); }
        }

        public GettingStartedControlViewModel GettingStartedControlViewModel
        {
            get { return new GettingStartedControlViewModel(mediatorFacade); }
        }

        public DevicePairingUserControlViewModel DevicePairingUserControlViewModel
        {
            get { return new DevicePairingUserControlViewModel(win32Service, mediatorFacade); }
        }

        public GeneralSettingsUserControlViewModel GeneralSettingsUserControlViewModel
        {
            get { return new GeneralSettingsUserControlViewModel(win32Service, mediatorFacade); }
        }

        public HomeUserControlViewModel HomeUserControlViewModel
        {
            get { return new HomeUserControlViewModel(Boot.ViewModelLocator, win32Service, mediatorFacade); }
        }

        public MainViewViewModel MainViewViewModel
        {
            get { return new MainViewViewModel(Boot.ViewModelLocator, mediatorFacade); }
        }

        public MenuUserControlViewModel MenuUserControlViewModel
        {
            get { return new MenuUserControlViewModel(Boot.ViewModelLocator, mediatorFacade); }
        }

        public IntroSliderViewModel IntroSliderViewModel
        {
            get { return new IntroSliderViewModel(); }
        }

        #endregion
    }
}
