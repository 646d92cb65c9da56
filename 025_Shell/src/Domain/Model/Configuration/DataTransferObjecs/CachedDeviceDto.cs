namespace Shell.Domain.Model.Configuration.DataTransferObjecs
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;

    /// <summary>
    /// CachedDeviceDto is the Dto for persisting the state of a device to storage
    /// </summary>
    public partial class CachedDeviceDto
    {
        /// <summary>
        /// Gets or sets the serial number of the device    
        /// </summary>
        public string SerialNumber { get; set; } 

        /// <summary>
        /// Gets or sets the firmware version of the device
        /// </summary>
        public string FirmwareVersion { get; set; }

        /// <summary>
        /// Gets or sets the latest firmware version of the device
        /// </summary>
        public string LatestFirmwareVersion { get; set; }

        /// <summary>
        /// Gets or sets the custom name of the device
        /// </summary>
        public string CustomName { get; set; }

        /// <summary>
        /// Gets or sets the audio name of the device
        /// </summary>
        public string AudioName { get; set; }

        /// <summary>
        /// Gets or sets the Product name of the device
        /// </summary>
        public string ProductName { get; set; }

        /// <summary>
        /// Gets or sets the Date when the device record was created
        /// </summary>
        public DateTime DateCreated { get; set; }

        /// <summary>
        /// Gets or sets the Date when the device last was connected
        /// </summary>
        public DateTime LastDateConnected { get; set; }

        /// <summary>
        /// Gets or sets the Date when the device last was disconnected from USB
        /// </summary>
        public DateTime LastDateUsbDisconnected { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the device supports firmware version
        /// </summary>
        public bool SupportsFirmwareVersion { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the device has a firmware update available
        /// </summary>
        public bool IsUpdateAvailable { get; set; } 

        /// <summary>
        /// Gets or sets the PID value (USB Product Id) of the device
        /// </summary>
        public int? ProductId { get; set; }
        
        /// <summary>
        /// Gets or sets the GAID value (Product Type Id) of the device
        /// </summary>
        public int? ProductTypeId { get; set; }

        /// <summary>
        /// Gets or sets the VID value (USB Vendor Id) of the device
        /// </summary>
        public int? VendorId { get; set; }

        /// <summary>
        /// Gets or sets major type value of the device
        /// </summary>
        public int? MajorType { get; set; }

        /// <summary>
        /// Gets or sets sub type value of the device
        /// </summary>
        public int? SubType { get; set; }

        /// <summary>
        /// Gets or sets the pairing list of the device
        /// </summary>
        public virtual IList<CachedDeviceDto> PairingList { get; set; }
    }
}
