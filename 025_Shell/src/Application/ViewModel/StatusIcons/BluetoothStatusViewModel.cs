/*
 * Holds the bindable state of a Bluetooth status icon: whether a Bluetooth connection is
 * supported, whether one is active, and a tooltip text derived from the connected flag. Setting
 * either flag to a new value recomputes the tooltip through its own setter, so any ToolTipText
 * notification is raised before the flag's notification. Equality and hashing span all three
 * fields.
 */
using GalaSoft.MvvmLight;

namespace Shell.Application.ViewModel.StatusIcons
{
    public class BluetoothStatusViewModel : ViewModelBase
    {
        public BluetoothStatusViewModel(bool supportsBluetoothConnection, bool isBluetoothConnected = false)
        {
            // Fields are set directly, then UpdateToolTipText runs once through the ToolTipText
            // setter; because toolTipText starts null, this first call always stores a text.
            this.isBluetoothConnected = isBluetoothConnected;
            this.supportsBluetoothConnection = supportsBluetoothConnection;
            UpdateToolTipText();
        }

        private bool supportsBluetoothConnection;

        public bool SupportsBluetoothConnection
        {
            get { return supportsBluetoothConnection; }
            set
            {
                if (supportsBluetoothConnection != value)
                {
                    supportsBluetoothConnection = value;
                    // The text depends only on IsBluetoothConnected, so this call leaves
                    // ToolTipText unchanged and raises no ToolTipText notification.
                    UpdateToolTipText();
                    RaisePropertyChanged("SupportsBluetoothConnection");
                }
            }
        }


        private bool isBluetoothConnected;

        public bool IsBluetoothConnected
        {
            get { return isBluetoothConnected; }
            set
            {
                if (isBluetoothConnected != value)
                {
                    // A real change flips the tooltip text, so listeners receive the ToolTipText
                    // notification before the IsBluetoothConnected one.
                    isBluetoothConnected = value;
                    UpdateToolTipText();
                    RaisePropertyChanged("IsBluetoothConnected");
                }
            }
        }

        private string toolTipText;

        public string ToolTipText
        {
            get { return toolTipText; }

            set
            {
                if (toolTipText != value)
                {
                    toolTipText = value;
                    RaisePropertyChanged("ToolTipText");
                }
            }
        }

        private void UpdateToolTipText()
        {
            ToolTipText = IsBluetoothConnected ? "Bluetooth (connected)" : "Bluetooth (not connected)";
        }

        protected bool Equals(BluetoothStatusViewModel other)
        {
            return supportsBluetoothConnection.Equals(other.supportsBluetoothConnection) && isBluetoothConnected.Equals(other.isBluetoothConnected) && string.Equals(toolTipText, other.toolTipText);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != GetType()) return false;
            return Equals((BluetoothStatusViewModel)obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Example with supports true and connected false: the hash starts at 1, becomes
                // 1*397 ^ 0 = 397, then 397*397 = 157609 XOR the tooltip's hash; unchecked lets
                // larger products wrap.
                var hashCode = supportsBluetoothConnection.GetHashCode();
                hashCode = (hashCode * 397) ^ isBluetoothConnected.GetHashCode();
                hashCode = (hashCode * 397) ^ (toolTipText != null ? toolTipText.GetHashCode() : 0);
                return hashCode;
            }
        }
    }
}
