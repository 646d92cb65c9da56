using System;
using GalaSoft.MvvmLight;

namespace Shell.Application.ViewModel.Menu.PairedDevice
{
    public class PairedDeviceViewModel : ViewModelBase
    {

        private string productName;
        private string serialNumber;
        private  DateTime lastTimeConnected;

        public PairedDeviceViewModel(string productName, string serialNumber, DateTime lastTimeConnected)
        {
            this.productName = productName;
            this.serialNumber = serialNumber;
            this.lastTimeConnected = lastTimeConnected;
        }

        public string ProductName
        {
            get { return productName; }
            set
            {
                if (productName != value)
                {
                    productName = value;
                    RaisePropertyChanged("ProductName");
                }
            }
        }

        public string SerialNumber
        {
            get { return serialNumber; }
            set
            {
                if (serialNumber != value)
                {
                    serialNumber = value;
                    RaisePropertyChanged("SerialNumber");
                }
            }
        }

        public DateTime LastTimeConnected
        {
            get { return lastTimeConnected; }
            set
            {
                if (lastTimeConnected != value)
                {
                    lastTimeConnected = value;
                    RaisePropertyChanged("LastTimeConnected");
                }
            }
        }
        
        protected bool Equals(PairedDeviceViewModel other)
        {
            return string.Equals(productName, other.productName) && string.Equals(serialNumber, other.serialNumber) && lastTimeConnected.Equals(other.lastTimeConnected);
        }

        /// <summary>
        /// Determines whether the specified <see cref="System.Object"/> is equal to the current <see cref="Shell.Application.ViewModel.Menu.PairedDevice.PairedDeviceViewModel"/>.
        /// </summary>
        /// <returns>
        /// true if the specified <see cref="System.Object"/> is equal to the current
        /// <see cref="System.Object"/>; otherwise, false.
        /// </returns>
        /// <param name="obj">The <see cref="System.Object"/> to compare with the current
        /// <see cref="System.Object"/>.</param>
        /// <filterpriority>2</filterpriority>
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != GetType()) return false;
            return Equals((PairedDeviceViewModel) obj);
        }

        /// <summary>
        /// Serves as a hash function for a particular type.
        /// </summary>
        /// <returns>
        /// A hash code for the current <see cref="System.Object"/>.
        /// </returns>
        /// <filterpriority>2</filterpriority>
        public override int GetHashCode()
        {
            unchecked
            {
                int hashCode = (productName != null ? productName.GetHashCode() : 0);
                hashCode = (hashCode*397) ^ (serialNumber != null ? serialNumber.GetHashCode() : 0);
                hashCode = (hashCode*397) ^ lastTimeConnected.GetHashCode();
                return hashCode;
            }
        }
    }
}
