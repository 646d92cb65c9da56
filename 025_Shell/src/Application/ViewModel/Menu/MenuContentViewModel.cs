/*
 * Base for menu pages, making each subclass supply its own enter and leave navigation handlers.
 */
using GalaSoft.MvvmLight;
using Shell.Application.ViewModel.Navigation;

namespace Shell.Application.ViewModel.Menu
{
    public abstract class MenuContentViewModel : ViewModelBase, INavigationAware
    {
        public abstract void OnNavigatedTo();
        public abstract void OnNavigatedFrom();
    }
}
