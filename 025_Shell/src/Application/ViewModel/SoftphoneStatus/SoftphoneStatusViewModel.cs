/*
 * Holds the bindable display state of one softphone integration: its name, whether it is
 * connected, an information text, whether that text is shown, and whether it is the preferred
 * softphone. The constructor copies the connection state from a SoftphoneIntegrationState and
 * derives ShowInformation from whether that information text is non-empty. Each property setter
 * raises a change notification only when the value actually differs. Equality and hashing cover
 * all five fields, so two instances holding the same values compare equal.
 */
using System;
using GalaSoft.MvvmLight;
using Shell.Domain.Types;

namespace Shell.Application.ViewModel.SoftphoneStatus
{
    public class SoftphoneStatusViewModel : ViewModelBase
    {
        private string softphoneName;

        public SoftphoneStatusViewModel(string softphoneName, SoftphoneIntegrationState integrationState)
        {
            // Fields are assigned directly, so no change notifications fire during construction,
            // and IsPreferredSoftphone keeps its default of false.
            this.softphoneName = softphoneName;
            connected = integrationState.Connected;
            information = integrationState.Information;
            // Only the constructor derives this flag; a later change to Information leaves
            // ShowInformation as it was until a caller sets it too.
            showInformation = !string.IsNullOrEmpty(integrationState.Information);
        }

        public string SoftphoneName
        {
            get { return softphoneName; }
            set
            {
                // Checking for a change first means assigning the same name again raises no
                // PropertyChanged, so bound views see no spurious update.
                if (softphoneName != value)
                {
                    softphoneName = value;
                    RaisePropertyChanged("SoftphoneName");
                }
            }
        }

        private bool connected;
        public bool Connected
        {
            get { return connected; }
            set
            {
                if (connected != value)
                {
                    connected = value;
                    RaisePropertyChanged("Connected");
                }
            }
        }

        private string information;
        public string Information
        {
            get { return information; }
            set
            {
                if (information != value)
                {
                    information = value;
                    RaisePropertyChanged("Information");
                }
            }
        }

        private bool isPreferredSoftphone;

        public bool IsPreferredSoftphone
        {
            get { return isPreferredSoftphone; }
            set
            {
                if (isPreferredSoftphone != value)
                {
                    isPreferredSoftphone = value;
                    RaisePropertyChanged("IsPreferredSoftphone");
                }
            }
        }

        private bool showInformation;

        public bool ShowInformation
        {
            get { return showInformation; }
            set
            {
                if (showInformation != value)
                {
                    showInformation = value; RaisePropertyChanged("ShowInformation");
                }
            }
        }

        /// <summary>
        /// Strings are compared by value, with null equal only to null, and the three flags are
        /// compared by value.
        /// </summary>
        protected bool Equals(SoftphoneStatusViewModel other)
        {
            return string.Equals(softphoneName, other.softphoneName) && connected.Equals(other.connected) && string.Equals(information, other.information) && isPreferredSoftphone.Equals(other.isPreferredSoftphone) && showInformation.Equals(other.showInformation);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // The exact runtime types must match, so an instance of a subclass never equals a base
            // instance, even when every field matches.
            if (obj.GetType() != GetType()) return false;
            return Equals((SoftphoneStatusViewModel)obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Each field is folded in with the multiplier 397, and unchecked lets overflow
                // wrap instead of throwing; a null string contributes 0. Because the fields are
                // settable, the hash changes whenever a property changes.
                var hashCode = (softphoneName != null ? softphoneName.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ connected.GetHashCode();
                hashCode = (hashCode * 397) ^ (information != null ? information.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ isPreferredSoftphone.GetHashCode();
                hashCode = (hashCode * 397) ^ showInformation.GetHashCode();
                return hashCode;
            }
        }
    }
}
