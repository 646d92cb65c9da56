/*
 * Plain data for one product's update check; these auto-properties raise no PropertyChanged, so
 * later changes are not announced to a bound view.
 */
using GalaSoft.MvvmLight;
using Shell.Domain.DataTransferObjects;

namespace Shell.Application.ViewModel.Menu.ProductUpdate
{
    public class CheckForUpdateProductInfoViewModel : ViewModelBase
    {
        public string ProductName { get; set; }
        public string EnablerName { get; set; }
        public bool IsApplicationUpdate { get; set; }
        public bool IsEnablerUpdate { get; set; }
        public bool IsUpdateAvailable { get; set; }
        public bool CanUpdate { get; set; }
    }
}
