/*
 * Holds a stored device record keyed by serial number, with data-annotation limits on string
 * lengths and required fields. The two-argument constructor rejects a null or empty serial number
 * or product name and stamps DateCreated with the local time. The parameterless constructor leaves
 * every property at its default. SerialNumber, ProductName and DateCreated have private setters,
 * so only the constructor sets them from outside the class. PairingList links a device to other
 * CachedDevice records of the same type.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics.CodeAnalysis;

namespace Shell.Domain.Model.Configuration.Repository
{
    [ExcludeFromCodeCoverage /* Do not add unit tests to this file */]
    public class CachedDevice
    {
        public CachedDevice()
        {
        }

        public CachedDevice(string serialNumber, string productName)
        {
            // Empty strings also fail here, with ArgumentNullException rather than
            // ArgumentException, so callers cannot tell null from empty by exception type.
            if (string.IsNullOrEmpty(serialNumber))
            {
                throw new ArgumentNullException("serialNumber");
            }
            if (string.IsNullOrEmpty(productName))
            {
                throw new ArgumentNullException("productName");
            }

            SerialNumber = serialNumber;
            ProductName = productName;
            // DateTime.Now is local time, so stored values shift with the machine's time zone.
            DateCreated = DateTime.Now;
        }

        /// <summary>
        /// The Serial Number is the key field
        /// </summary>
        [StringLength(80, MinimumLength = 2)]
        [Key]
        public string SerialNumber { get; private set; }

        [StringLength(60)]
        public string FirmwareVersion { get; set; }

        [StringLength(60)]
        public string LatestFirmwareVersion { get; set; }

        [StringLength(60)]
        public string CustomName { get; set; }

        [StringLength(60)]
        public string AudioName { get; set; }

        /// <summary>
        /// This can NOT be updated by the user
        /// </summary>
        [Required]
        [StringLength(60)]
        public string ProductName { get; private set; }

        [Required]
        public DateTime DateCreated { get; private set; }

        [Required]
        public DateTime LastDateConnected { get; set; }

        [Required]
        public DateTime LastDateUsbDisconnected { get; set; }

        [Required]
        public bool SupportsFirmwareVersion { get; set; }

        [Required]
        public bool IsUpdateAvailable { get; set; }

        /// <summary>
        /// These identifiers are nullable and stay null until something assigns them; the
        /// constructor never does.
        /// </summary>
        public int? ProductId { get; set; }

        public int? ProductTypeId { get; set; }

        public int? VendorId { get; set; }

        public int? MajorType { get; set; }

        public int? SubType { get; set; }

        /// <summary>
        /// The collection is virtual and points back to the same type, so a device's pairing list
        /// is a set of other cached devices; it is null until assigned.
        /// </summary>
        public virtual ICollection<CachedDevice> PairingList { get; set; }
    }
}
