/*
 * Keeps a lock-guarded list of FenlarioHidDevice wrappers in step with a
 * GNDeviceManager.DeviceManager. The attach callback wraps and adds each new device, and the
 * detach callback finds the wrapper by OS handle, removes it and notifies both the wrapper's own
 * subscribers and the manager's. Each new DeviceAttached subscriber is also handed every device
 * already in the list. All list access and all attach and detach notifications run under the lock
 * on the list, and Dispose unhooks the callbacks and shuts the device manager down.
 */
using GNDeviceManager;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Xml.Linq;

namespace MelbeTra
{
	/// <summary>
	/// Manager that encapsulates Fenlario Hid Device functionality.
	/// </summary>
	public class FenlarioHidDeviceManager : IFenlarioHidDeviceManager, IDisposable
	{
		/// <summary>
		/// Dispose sets this to null, which is how it avoids repeating the shutdown.
		/// </summary>
		private DeviceManager deviceManager;
		/// <summary>
		/// Also serves as the lock object for every read and change of the list.
		/// </summary>
		private readonly List<FenlarioHidDevice> internalDeviceList;
		private DeviceAttachedEventHandler deviceAttachedDelegate;
		private DeviceDetachedEventHandler deviceDetachedDelegate;

		/// <summary>
		/// Constructs the default Fenlario HID Device Manager.
		/// </summary>
		/// <param name="initializeDeviceParametersOnAttach">
		/// Specifies whether the manager should set default
		/// initialized device parameter values, on device attach, that the device supports.
		/// </param>
		public FenlarioHidDeviceManager(XDocument deviceConfiguration, bool initializeDeviceParametersOnAttach)
		{
			internalDeviceList = new List<FenlarioHidDevice>();

			// When the bool-only constructor is used, a null configuration is passed straight
			// through.
			deviceManager = new DeviceManager(deviceConfiguration, initializeDeviceParametersOnAttach);
			deviceManager.GetAttachedDevices();
			// Callbacks are hooked after GetAttachedDevices; the list only ever grows through
			// OnDeviceAttached.
			deviceManager.DeviceAttached += OnDeviceAttached;
			deviceManager.DeviceDetached += OnDeviceDetached;
		}

		/// <summary>
		/// Constructs the default Fenlario HID Device Manager.
		/// </summary>
		/// <param name="initializeDeviceParametersOnAttach">
		/// Specifies whether the manager should set default
		/// initialized device parameter values, on device attach, that the device supports.
		/// </param>
		public FenlarioHidDeviceManager(bool initializeDeviceParametersOnAttach)
			: this(null, initializeDeviceParametersOnAttach)
		{
		}

		/// <summary>
		/// Gets all attached Fenlario Hid Device instances.
		/// </summary>
		public IFenlarioHidDevice[] AttachedFenlarioHidDevices
		{
			get
			{
				IFenlarioHidDevice[] result;
				// Returns a copy taken under the lock, so callers can iterate it while devices
				// come and go.
				lock (internalDeviceList)
				{
					result = internalDeviceList.ToArray();	
				}

				return result;
			}
		}

		/// <summary>
		/// Occurs when a new Fenlario Hid Device has been attached.
		/// </summary>
		public event DeviceAttachedEventHandler DeviceAttached
		{
			add
			{
				deviceAttachedDelegate += value;

				// The replay runs under the lock, so no attach or detach can change the list
				// partway through it.
				lock (internalDeviceList)
				{
					// Invoke delegate with all pre-cached devices
					foreach(FenlarioHidDevice dev in internalDeviceList) {
				        value(dev);
					}
				}
			}
			remove
			{
				deviceAttachedDelegate -= value;
			}
		}

		/// <summary>
		/// Occurs when a Fenlario Hid Device has been detached/removed.
		/// </summary>
		public event DeviceDetachedEventHandler DeviceDetached
		{
			add
			{
				deviceDetachedDelegate += value;
			}
			remove
			{
				deviceDetachedDelegate -= value;
			}
		}

		/// <summary>
		/// Gets the default value (if any) for a parameter.
		/// </summary>
		/// <param name="vendorId">The vendor id of the device.</param>
		/// <param name="productId">The product id of the device.</param>
		/// <param name="firmwareVersion">The firmware version of the device.</param>
		/// <param name="parameterId">The id of the parameter.</param>
		/// <returns>A string value containing the default value.</returns>
		public string GetDefaultStringParameterValue(int vendorId, int productId, Version firmwareVersion, int parameterId)
		{
			// firmwareVersion must be non-null; its ToString form, e.g. "1.2.3", is what the
			// device manager receives.
			return deviceManager.GetDeviceParameterDefaultValueString(productId, firmwareVersion.ToString(), parameterId);
		}

		/// <summary>
		/// Internal Cleanup. Handles hook un of event handlers.
		/// Intended to be called at application shutdown.
		/// </summary>
		public void Dispose()
		{
			System.Diagnostics.Trace.WriteLine("FenlarioHidDeviceManager: Dispose() called");
			// The null check makes a second Dispose call do nothing.
			if (deviceManager != null)
			{ 
				deviceManager.DeviceAttached -= OnDeviceAttached;
				deviceManager.DeviceDetached -= OnDeviceDetached;
				deviceManager.ShutDown();
				deviceManager = null;
			}
		}

		#region Private and protected methods

		private void OnDeviceAttached(Device attachedDevice)
		{
			bool lockTaken = false;
			FenlarioHidDevice fenlarioHidDevice;

			try
			{
				// This form of Monitor.Enter records whether the lock was taken, so the finally
				// block releases it only in that case.
				Monitor.Enter(internalDeviceList, ref lockTaken);

				// Wrap DeviceManager.Device
				fenlarioHidDevice = new FenlarioHidDevice(attachedDevice);
				internalDeviceList.Add(fenlarioHidDevice);

				if (deviceAttachedDelegate != null)
				{
					// Subscribers run while the lock is held, so a slow handler delays other
					// attach and detach processing and any reader of AttachedFenlarioHidDevices.
					deviceAttachedDelegate(fenlarioHidDevice);
				}
			}
			finally
			{
				if (lockTaken)
				{
					Monitor.Exit(internalDeviceList);
				}
			}
		}

		private void OnDeviceDetached(Device detachedDevice)
		{
			bool lockTaken = false;

			try
			{
				Monitor.Enter(internalDeviceList, ref lockTaken);
				// Finds the wrapper by OS handle.
				var device = internalDeviceList.Find(x => detachedDevice.DeviceHandle == x.Handle);

				// A detach for a device that is not in the list, or whose handle is 0, is ignored.
				if (device != null && device.Handle != 0)
				{
					try
					{
						internalDeviceList.Remove(device);
					}
					catch(Exception) { }
					// Order: removal from the list, then the wrapper's own DeviceDetached, then
					// the manager's DeviceDetached.
					device.RaiseDeviceDetachedEvent();

					if (deviceDetachedDelegate != null)
					{
						deviceDetachedDelegate(device);
					}
				}
			}
			finally
			{
				if (lockTaken)
				{
					Monitor.Exit(internalDeviceList);
				}
			}
		}
		#endregion
	}
}
