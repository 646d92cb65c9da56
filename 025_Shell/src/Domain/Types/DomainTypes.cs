using System;

namespace Shell.Domain.Types
{
	/// <summary>
	/// Contains the state of a softphone integration, eg. whether we are connected to the softphone
	/// and possibly some information about the connection state.
	/// </summary>
	[Serializable]
	public class SoftphoneIntegrationState
	{
		public bool Connected { get; set; }
		public string Information { get; set; }
	}

	/// <summary>
	/// Contains the status of a softphone; whether it is supported on an endpoint,
    /// and the integration state.
	/// </summary>
	[Serializable]
	public class SoftphoneStatus
	{
		public string SoftphoneName { get; set; }
		public bool SupportsCallControlDevice { get; set; }
		public string CallControlDevice { get; set; }
		public bool SupportsAudioInputDevice { get; set; }
		public string AudioInputDevice { get; set; }
		public bool SupportsAudioOutputDevice { get; set; }
		public string AudioOutputDevice { get; set; }
		public bool IsPreferredSoftphone { get; set; }
		
        public SoftphoneIntegrationState IntegrationState { get; set; }
	}

	/// <summary>
	/// Contains the battery status of a device, eg. whether it is charging,
	/// whether its battery is low and what the battery percentage level is.
	/// </summary>
	[Serializable]
	public class BatteryStatus
	{
		public bool Charging { get; set; }
		public bool BatteryLow { get; set; }
		public int PercentageLevel { get; set; }
	}

	/// <summary>
	/// An error reported to the user: whether it is critical, when it happened, a title and a
	/// description, and the exception behind it.
	/// </summary>
	[Serializable]
	public class ErrorItem
	{
		public bool Critical { get; set; }
		public DateTime DateTime { get; set; }
		public string Title { get; set; }
		public string Description { get; set; }
		public Exception Exception { get; set; }
	}

	/// <summary>
	/// Whether an update is available for a product: the application itself, a device, or the
	/// enabler (dongle) a device is connected through.
	/// </summary>
	[Serializable]
	public class ProductUpdateInfo
	{
		public string ProductName { get; set; }
		public string EnablerName { get; set; }
		public bool IsUpdateAvailable { get; set; }
		public bool CanUpdate { get; set; }
		public bool IsApplicationUpdate { get; set; }
		public bool IsEnablerUpdate { get; set; }
	}

	/// <summary>
	/// A device in the pairing list of a dongle.
	/// </summary>
	[Serializable]
	public class PairedDevice
	{
		public string ProductName { get; set; }
		public string SerialNumber { get; set; }
		public DateTime LastTimeConnected { get; set; }
	}
}
