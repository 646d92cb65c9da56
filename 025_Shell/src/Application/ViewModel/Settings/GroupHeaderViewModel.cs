using System.Collections.ObjectModel;
using GalaSoft.MvvmLight;

namespace Shell.Application.ViewModel.Settings
{
    public class GroupHeaderViewModel : ViewModelBase
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="GroupHeaderViewModel"/> class.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="helpText">The help text.</param>
        public GroupHeaderViewModel(string name, string helpText, bool defaultExpanded)
        {
            Settings = new ObservableCollection<BaseSettingsViewModel>();
            this.name = name;
            this.helpText = helpText;
            this.defaultExpanded = defaultExpanded;
        }

        /// <summary>
        /// Gets or sets the settings.
        /// </summary>
        /// <value>
        /// The settings.
        /// </value>
        public ObservableCollection<BaseSettingsViewModel> Settings { get; set; }

        private string name;

        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <value>
        /// The name.
        /// </value>
        public string Name
        {
            get { return name; }
            set
            {
                if (value != name)
                {
                    name = value;
                    RaisePropertyChanged("Name");
                }
            }
        }

        private string helpText;

        /// <summary>
        /// Gets or sets the help text.
        /// </summary>
        /// <value>
        /// The help text.
        /// </value>
        public string HelpText
        {
            get { return helpText; }
            set
            {
                if (value != helpText)
                {
                    helpText = value;
                    RaisePropertyChanged("HelpText");
                }
            }
        }

        private bool defaultExpanded;

        /// <summary>
        /// Gets or sets a value indicating whether the group is initially expanded.
        /// </summary>
        /// <value>
        /// <c>true</c> if initially expanded; otherwise, <c>false</c>.
        /// </value>
        public bool DefaultExpanded
        {
            get
            {
                return defaultExpanded;
            }
            set
            {
                if (value != defaultExpanded)
                {
                    defaultExpanded = value;
                    RaisePropertyChanged("DefaultExpanded");
                }
            }
        }

        protected bool Equals(GroupHeaderViewModel other)
        {
            return string.Equals(name, other.name) && string.Equals(helpText, other.helpText) && defaultExpanded.Equals(other.defaultExpanded);
        }

        /// <summary>
        /// Serves as a hash function for a particular type.
        /// </summary>
        /// <returns>
        /// A hash code for the current <see cref="T:System.Object"/>.
        /// </returns>
        public override int GetHashCode()
        {
            unchecked
            {
                int hashCode = (name != null ? name.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (helpText != null ? helpText.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ defaultExpanded.GetHashCode();
                return hashCode;
            }
        }
    }
}
