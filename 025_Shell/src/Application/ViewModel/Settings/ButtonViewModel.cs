/*
 * Backs a setting shown as a button. The constructor fills the display fields straight from its
 * arguments; each property setter stores a new value and raises PropertyChanged only when it
 * differs from the current one. Pressing the button sends a RequestSettingInvokeMessageBag
 * carrying the model id and setting id to mediator colleagues. Equality and hash code are built
 * from the six display fields, so two instances with the same text and flags compare equal.
 */
using System;
using System.Windows.Input;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using Shell.Domain.DataTransferObjects;
using Shell.Technical_Services.Messaging;

namespace Shell.Application.ViewModel.Settings
{
    public class ButtonViewModel : BaseSettingsViewModel
    {
        #region variable declaration
        private IMediatorFacade mediatorFacade;
        private string name;
        private string buttonText;
        private string helpText;
        private bool enabled;
        private bool canInvoke;
        private bool isProtected;
        #endregion

        #region commands
        private ICommand invokeCmd;
        #endregion

        #region ctor
        /// <summary>
        /// modelId and id go to the base class; the other fields are set without raising
        /// notifications.
        /// </summary>
        public ButtonViewModel(IMediatorFacade mediatorFacade, int modelId, Guid id, string name, string buttonText, string helpText, bool enabled, bool canInvoke, bool isProtected) : base(modelId, id)
        {
            this.mediatorFacade = mediatorFacade;
            this.name = name;
            this.buttonText = buttonText;
            this.helpText = helpText;
            this.enabled = enabled;
            this.canInvoke = canInvoke;
            this.isProtected = isProtected;
        }

        #endregion

        #region ViewModel class properties
        
        public string Name
        {
            get {  return name; }
            set
            {
                // String comparison is by value, so assigning the same text again raises nothing.
                if(value != name)
                {
                    name = value;
                    RaisePropertyChanged("Name");
                }
            }
        }

        public string ButtonText
        {
            get { return buttonText; }
            set
            {
                if(value != buttonText)
                {
                    buttonText = value;
                    RaisePropertyChanged("ButtonText");
                }
            }
        }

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
        #endregion

        #region commands

        public ICommand InvokeCmd
        {
            get
            {
                return invokeCmd ?? (invokeCmd = new RelayCommand(InvokeCmdClick));
            }
        }

        /// <summary>
        /// The RelayCommand has no CanExecute predicate, so CanInvoke and Enabled are not checked
        /// here; the message holds only the ids, not the button's text or flags.
        /// </summary>
        private void InvokeCmdClick()
        {
            var data = new RequestSettingInvokeMessageBag
                           {
                               Id = modelId,
                               SettingId = settingId
                           };

            mediatorFacade.NotifyColleagues("RequestSettingInvokeMessageBag", data);
        }
        #endregion

        #region Equality members

        /// <summary>
        /// Compares name, buttonText, helpText and the three flags; the ids and the mediator are
        /// not part of equality, so buttons for different settings with the same display values are
        /// equal.
        /// </summary>
        protected bool Equals(ButtonViewModel other)
        {
            return string.Equals(name, other.name) && string.Equals(buttonText, other.buttonText) && string.Equals(helpText, other.helpText) && enabled.Equals(other.enabled) && canInvoke.Equals(other.canInvoke) && isProtected.Equals(other.isProtected);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // Runtime types must match exactly, so this returns false for an instance of a
            // subclass.
            if (obj.GetType() != GetType()) return false;
            return Equals((ButtonViewModel)obj);
        }

        public override int GetHashCode()
        {
            // unchecked lets the multiplications wrap on overflow instead of throwing in a checked
            // build.
            unchecked
            {
                // Null strings contribute 0; each step multiplies the running hash by 397 and XORs
                // in the next field, so field order matters. Example: with all three strings null,
                // hashCode is still 0 when the flags are mixed in.
                var hashCode = (name != null ? name.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (buttonText != null ? buttonText.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (helpText != null ? helpText.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ enabled.GetHashCode();
                hashCode = (hashCode * 397) ^ canInvoke.GetHashCode();
                hashCode = (hashCode * 397) ^ isProtected.GetHashCode();
                return hashCode;
            }
        }

        #endregion
    }
}
