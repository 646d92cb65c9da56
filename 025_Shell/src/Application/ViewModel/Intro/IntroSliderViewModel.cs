/*
 * A navigable introduction page whose title starts as "Introduction" and can be changed with
 * notification; arriving on or leaving the page does nothing.
 */
using Shell.Application.ViewModel.Navigation;

namespace Shell.Application.ViewModel.Intro
{

    public class IntroSliderViewModel : ContentViewModel
    {
        private string title;

        public IntroSliderViewModel()
        {
            title = "Introduction";
        }

        public override string Title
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

        public override void OnNavigatedTo()
        {
        }

        public override void OnNavigatedFrom()
        {
        }
    }
}
