/*
 * Declares the set of view models that views look up by property, one each for the tray dashboard,
 * main view, menu, intro slider and the settings, pairing, home and getting-started controls.
 */
using Shell.Application.ViewModel;
using Shell.Application.ViewModel.Intro;
using Shell.Application.ViewModel.Menu;

namespace Shell.Application.Locator
{
    public interface IViewModelLocator
    {
        DashboardViewModel DashboardViewModel { get; }
        GettingStartedControlViewModel GettingStartedControlViewModel { get; }
        DevicePairingUserControlViewModel DevicePairingUserControlViewModel { get; }
        GeneralSettingsUserControlViewModel GeneralSettingsUserControlViewModel { get; }
        HomeUserControlViewModel HomeUserControlViewModel { get; }
        MainViewViewModel MainViewViewModel { get; }
        MenuUserControlViewModel MenuUserControlViewModel { get; }
        IntroSliderViewModel IntroSliderViewModel { get; }
    }
}
