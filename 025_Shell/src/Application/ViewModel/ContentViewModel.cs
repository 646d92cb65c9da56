/*
 * Base for navigable content pages: subclasses supply a title and react to being navigated to and
 * away from.
 */
using GalaSoft.MvvmLight;
using Shell.Application.ViewModel.Navigation;

namespace Shell.Application.ViewModel
{
    public abstract class ContentViewModel : ViewModelBase, INavigationAware
    {
        public abstract string Title { get; set; }
        public abstract void OnNavigatedTo();
        public abstract void OnNavigatedFrom();
    }
}
