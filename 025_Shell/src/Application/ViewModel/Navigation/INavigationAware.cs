/*
 * Lets a view model react when navigation arrives at or leaves its view.
 */
using GalaSoft.MvvmLight;

namespace Shell.Application.ViewModel.Navigation
{
    public interface INavigationAware
    {
        void OnNavigatedTo();
        void OnNavigatedFrom();
    }
}
