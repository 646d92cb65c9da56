using System;
using System.Windows.Input;
using GalaSoft.MvvmLight.Command;
using Shell.Domain.DataTransferObjects;
using Shell.Technical_Services.Messaging;

namespace Shell.Application.ViewModel.Settings
{
    public class StaticTextViewModel : BaseSettingsViewModel
    {
        private readonly IMediatorFacade mediatorFacade;

        public StaticTextViewModel(
            IMediatorFacade mediatorFacade,
            int modelId,
            Guid id,
            string name,
            string text,
            string helpText,
            bool enabled,
            bool canInvoke,
            bool isProtected)
            : base(modelId, id)
        {
            this.mediatorFacade = mediatorFacade;
            this.name = name;
            this.text = text;
            this.helpText = helpText;
            this.enabled = enabled;
            this.canInvoke = canInvoke;
            this.isProtected = isProtected;
        }

        private string name;

        /// <summary>
        /// Gets or sets the name of setting.
        /// </summary>
        public string Name
        {
            get
            {
                return name
                    .Replace("Optimized for Microsoft Lync", "Certified for Skype for Business")
                    .Replace("optimized for Microsoft Lync", "certified for Skype for Business");
            }
            set
            {
                if (value != name)
                {
                    name = value;
                    RaisePropertyChanged("Name");
                }
            }
        }

        private string text;

        /// <summary>
        /// Gets or sets the text value of setting.
        /// </summary>
        public string Text
        {
            get { return text; }
            set
            {
                if (value != text)
                {
                    text = value;
                    RaisePropertyChanged("Text");
                }
            }
        }

        private string helpText;

        /// <summary>
        /// Gets or sets the help text.
        /// </summary>
        public string HelpText
        {
            get
            {
                return helpText
                    .Replace("Optimized for Microsoft Lync", "Certified for Skype for Business")
                    .Replace("optimized for Microsoft Lync", "certified for Skype for Business");
            }
            set
            {
                if (value != helpText)
                {
                    helpText = value;
                    RaisePropertyChanged("HelpText");
                }
            }
        }

        private bool enabled;

        /// <summary>
        /// Gets or sets the if the setting can be changed.
        /// </summary>
        public bool Enabled
        {
            get { return enabled; }
            set
            {
                if (value != enabled)
                {
                    enabled = value;
                    RaisePropertyChanged("Enabled");
                }
            }
        }

        private bool canInvoke;

        /// <summary>
        /// Gets or sets a value indicating whether the setting can be invoked.
        /// </summary>
        /// <value>
        /// <c>true</c> if the setting can be invoked; otherwise, <c>false</c>.
        /// </value>
        public bool CanInvoke
        {
            get { return canInvoke; }
            set
            {
                if (value != canInvoke)
                {
                    canInvoke = value;
                    RaisePropertyChanged("CanInvoke");
                }
            }
        }

        private bool isProtected;

        /// <summary>
        /// Gets or sets a value protection status.
        /// </summary>
        public bool IsProtected
        {
            get { return isProtected; }
            set
            {
                if (value != isProtected)
                {
                    isProtected = value;
                    RaisePropertyChanged("IsProtected");
                }
            }
        }

        private ICommand invokeCmd;

        public ICommand InvokeCmd
        {
            get { return invokeCmd ?? (invokeCmd = new RelayCommand(InvokeCmdClick)); }
        }

        /// <summary>
        /// Handles InvokeCmd
        /// </summary>
        private void InvokeCmdClick()
        {
            var bag = new RequestSettingInvokeMessageBag {Id = modelId, SettingId = settingId};
            mediatorFacade.NotifyColleagues("RequestSettingInvokeMessageBag", bag);
        }

        protected bool Equals(StaticTextViewModel other)
        {
            return string.Equals(name, other.name) && string.Equals(text, other.text) && string.Equals(helpText, other.helpText) && enabled.Equals(other.enabled) && canInvoke.Equals(other.canInvoke) && isProtected.Equals(other.isProtected);
        }

        /// <summary>
        /// Determines whether the specified <see cref="System.Object"/> is equal to the current <see cref="StaticTextViewModel"/>.
        /// </summary>
        /// <returns>true if the specified <see cref="System.Object"/> is equal to the current
        /// <see cref="System.Object"/>; otherwise, false.</returns>
        /// <param name="obj">The <see cref="System.Object"/> to compare with the current <see cref="System.Object"/>.</param>
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != GetType()) return false;
            return Equals((StaticTextViewModel) obj);
        }

        /// <summary>
        /// Serves as a hash function for a particular type.
        /// </summary>
        /// <returns>
        /// A hash code for the current <see cref="System.Object"/>.
        /// </returns>
        public override int GetHashCode()
        {
            unchecked
            {
                int hashCode = (name != null ? name.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (text != null ? text.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (helpText != null ? helpText.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ enabled.GetHashCode();
                hashCode = (hashCode * 397) ^ canInvoke.GetHashCode();
                hashCode = (hashCode * 397) ^ isProtected.GetHashCode();
                return hashCode;
            }
        }
    }
}
