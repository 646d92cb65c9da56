/*
 * Keeps a device's battery state for a status icon and derives a tooltip from it. Each property
 * setter stores a new value only when it differs, recomputes the tooltip, then raises its own
 * PropertyChanged; the tooltip raises its notification only when its text actually changes. The
 * constructor sets the fields directly and then builds the first tooltip. Equality and hashing
 * cover all five fields, including the derived tooltip.
 */
using GalaSoft.MvvmLight;

namespace Shell.Application.ViewModel.StatusIcons
{
    public class BatteryStatusViewModel : ViewModelBase
    {
        #region variable declaration
        private bool supportsBatteryStatus;
        private bool charging;
        private bool batteryLow;
        private int percentageLevel;
        private string toolTipText;
        #endregion

        #region ctor
        /// <summary>
        /// Only supportsBatteryStatus is required; an object built with just that flag starts at
        /// level 0, which shows as unknown.
        /// </summary>
        public BatteryStatusViewModel(bool supportsBatteryStatus, bool charging = false, bool batteryLow = false, int percentageLevel = 0)
        {
            this.supportsBatteryStatus = supportsBatteryStatus;
            this.charging = charging;
            this.batteryLow = batteryLow;
            this.percentageLevel = percentageLevel;
            UpdateToolTipText();
        }
        #endregion

        #region public properties
        public bool SupportsBatteryStatus
        {
            get { return supportsBatteryStatus; }
            set
            {
                if (supportsBatteryStatus != value)
                {
                    supportsBatteryStatus = value;
                    // SupportsBatteryStatus and BatteryLow do not change the text, but they still
                    // trigger a recompute, which then finds the same string and raises nothing for
                    // ToolTipText.
                    UpdateToolTipText();
                    RaisePropertyChanged("SupportsBatteryStatus");
                }
            }
        }

        public bool Charging
        {
            get { return charging; }
            set
            {
                if (charging != value)
                {
                    charging = value;
                    UpdateToolTipText();
                    RaisePropertyChanged("Charging");
                }
            }
        }

        public bool BatteryLow
        {
            get { return batteryLow; }
            set
            {
                if (batteryLow != value)
                {
                    batteryLow = value;
                    UpdateToolTipText();
                    RaisePropertyChanged("BatteryLow");
                }
            }
        }

        public int PercentageLevel
        {
            get { return percentageLevel; }
            set
            {
                if (percentageLevel != value)
                {
                    percentageLevel = value;
                    UpdateToolTipText();
                    RaisePropertyChanged("PercentageLevel");
                }
            }
        }

        public string ToolTipText
        {
            get
            {
                return toolTipText;
            }

            set
            {
                if (toolTipText != value)
                {
                    toolTipText = value;
                    RaisePropertyChanged("ToolTipText");
                }
            }
        }
        #endregion

        #region private methods

        private void UpdateToolTipText()
        {
            // Level 0 is shown as unknown; any other value, including negatives or values above
            // 100, is printed as given. Example: level 45 while charging gives "Battery level
            // (45%) - charging".
            var tooltip = PercentageLevel == 0 ? "Battery level (unknown)" : string.Format("Battery level ({0}%)", PercentageLevel);
            if (Charging)
            {
                tooltip += " - charging";
            }
            // Assigned through the property, so ToolTipText is announced only when the new text
            // differs from the old one.
            ToolTipText = tooltip;
        }

        protected bool Equals(BatteryStatusViewModel other)
        {
            return supportsBatteryStatus.Equals(other.supportsBatteryStatus) && charging.Equals(other.charging) && batteryLow.Equals(other.batteryLow) && percentageLevel == other.percentageLevel && string.Equals(toolTipText, other.toolTipText);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // Runtime types must match exactly, so this returns false for an instance of a
            // subclass.
            if (obj.GetType() != GetType()) return false;
            return Equals((BatteryStatusViewModel) obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                var hashCode = supportsBatteryStatus.GetHashCode();
                hashCode = (hashCode*397) ^ charging.GetHashCode();
                hashCode = (hashCode*397) ^ batteryLow.GetHashCode();
                // The int level is XORed in directly; unchecked lets the multiply by 397 wrap on
                // overflow.
                hashCode = (hashCode*397) ^ percentageLevel;
                hashCode = (hashCode*397) ^ (toolTipText != null ? toolTipText.GetHashCode() : 0);
                return hashCode;
            }
        }
        #endregion
    }
}
