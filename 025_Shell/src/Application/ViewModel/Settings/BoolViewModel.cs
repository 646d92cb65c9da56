using System;
using System.Windows.Input;
using GalaSoft.MvvmLight.Command;
using Shell.Domain.DataTransferObjects;
using Shell.Domain.Types.DeviceSettings;
using Shell.Technical_Services.Messaging;

namespace Shell.Application.ViewModel.Settings
{
    public class BoolViewModel : BaseSettingsViewModel
    {
        private readonly IMediatorFacade mediatorFacade;

        public BoolViewModel(IMediatorFacade mediatorFacade, int modelId, Guid id, string name, bool value, string helpText,
            bool enabled, bool canInvoke, bool isProtected)
            : base(modelId, id)
        {
            this.mediatorFacade = mediatorFacade;
            this.name = name;
            this.value = value;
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

        private bool value;

        /// <summary>
        /// Gets or sets the value of setting.
        /// </summary>
        public bool Value
        {
            get { return value; }
            set
            {
                if (value != this.value)
                {
                    this.value = value;

                    RaisePropertyChanged("Value");

                    var setting = new BoolSetting
                    {
                        Name = Name,
                        Value = Value
                    };

                    var bag = new RequestSettingChangeMessageBag { Id = modelId, SettingId = settingId, Value = setting };
                    mediatorFacade.NotifyColleagues("RequestSettingChangeMessageBag", bag);
                }
            }
        }

        private string helpText;

        /// <summary>
        /// Gets or sets the help text.
        /// </summary>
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

        protected bool Equals(BoolViewModel other)
        {
            return string.Equals(name, other.name) && value.Equals(other.value) && string.Equals(helpText, other.helpText) && enabled.Equals(other.enabled) && canInvoke.Equals(other.canInvoke) && isProtected.Equals(other.isProtected);
        }

        /// <summary>
        /// Determines whether the specified <see cref="System.Object"/> is equal to the current <see cref="BoolViewModel"/>.
        /// </summary>
        /// <returns>true if the specified <see cref="System.Object"/> is equal to the current
        /// <see cref="System.Object"/>; otherwise, false.</returns>
        /// <param name="obj">The <see cref="System.Object"/> to compare with the current <see cref="System.Object"/>.</param>
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != GetType()) return false;
            return Equals((BoolViewModel) obj);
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
                hashCode = (hashCode * 397) ^ value.GetHashCode();
                hashCode = (hashCode * 397) ^ (helpText != null ? helpText.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ enabled.GetHashCode();
                hashCode = (hashCode * 397) ^ canInvoke.GetHashCode();
                hashCode = (hashCode * 397) ^ isProtected.GetHashCode();
                return hashCode;
            }
        }
    }
}
