/*
 * Holds the bindable state of a USB status icon: whether a USB connection is supported, whether
 * one is active, and a tooltip text derived from the connected flag. Changing either flag
 * recomputes the tooltip through its own setter, so any ToolTipText notification comes before the
 * flag's notification. Equality and hashing span all three fields.
 */
using GalaSoft.MvvmLight;

namespace Shell.Application.ViewModel.StatusIcons
{
    public class UsbStatusViewModel : ViewModelBase
    {
        public UsbStatusViewModel(bool supportsUsbConnection, bool isUsbConnected = false)
        {
            // Assigning the fields directly raises no notifications; the following call then fills
            // the tooltip, which starts null, through its setter.
            this.isUsbConnected = isUsbConnected;
            this.supportsUsbConnection = supportsUsbConnection;
            UpdateToolTipText();
        }

        private bool supportsUsbConnection;

        public bool SupportsUsbConnection
        {
            get { return supportsUsbConnection; }
            set
            {
                if (supportsUsbConnection != value)
                {
                    supportsUsbConnection = value;
                    // The tooltip depends only on IsUsbConnected, so this call leaves the text
                    // unchanged and raises nothing for ToolTipText.
                    UpdateToolTipText();
                    RaisePropertyChanged("SupportsUsbConnection");
                }
            }
        }

        private bool isUsbConnected;

        public bool IsUsbConnected
        {
            get { return isUsbConnected; }
            set
            {
                if (isUsbConnected != value)
                {
                    isUsbConnected = value;
                    // Flipping the flag flips the text, so ToolTipText is announced first.
                    UpdateToolTipText();
                    RaisePropertyChanged("IsUsbConnected");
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
            ToolTipText = IsUsbConnected ? "USB (connected)" : "USB (not connected)";
        }

        protected bool Equals(UsbStatusViewModel other)
        {
            return supportsUsbConnection.Equals(other.supportsUsbConnection) && isUsbConnected.Equals(other.isUsbConnected) && string.Equals(toolTipText, other.toolTipText);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != GetType()) return false;
            return Equals((UsbStatusViewModel)obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Example with supports false and connected true: 0, then 0*397 ^ 1 = 1, then
                // 1*397 = 397 XOR the tooltip hash.
                var hashCode = supportsUsbConnection.GetHashCode();
                hashCode = (hashCode * 397) ^ isUsbConnected.GetHashCode();
                hashCode = (hashCode * 397) ^ (toolTipText != null ? toolTipText.GetHashCode() : 0);
                return hashCode;
            }
        }
    }
}
