/*
 * Wraps one GNDeviceManager.Device so callers work only with the library's own types. Every
 * getter, setter and command call forwards to the wrapped device with a target GNP address, using
 * -1 when the caller gives none, and rethrows each GNDeviceManager exception as the matching
 * MelbeTra exception. Product id and firmware version are parsed once in the constructor, while
 * the serial number is read lazily and cached. Device parameter-change notifications pass through
 * OnParameterChanged to ParameterValueChanged subscribers, and FenlarioHidDeviceManager raises
 * DeviceDetached through RaiseDeviceDetachedEvent after dropping the wrapper from its list.
 * Equality and hashing use the device's OS handle.
 */
using GNDeviceManager;
using System;
using System.Globalization;

namespace MelbeTra
{
	/// <summary>
	/// Class that represents an attached Fenlario Hid Device (Usb HID device).
	/// </summary>
	public class FenlarioHidDevice : IFenlarioHidDevice, IUsbDevice, DeviceApi.IDevice
	{
		/// <summary>
		/// The wrapped device; every member reads from it or forwards to it, and it is fixed for
		/// the wrapper's lifetime.
		/// </summary>
		private readonly Device device;
		/// <summary>
		/// Parsed from the device's firmware string at construction only, so this value never
		/// changes for the wrapper.
		/// </summary>
		private readonly Version fwVersion;
		/// <summary>
		/// Product id as an integer, parsed once from the device's hexadecimal ProductId string.
		/// </summary>
		private readonly int pid;
		/// <summary>
		/// Lazy cache for SerialNumber; it stays null until a read of parameter 3501 returns a
		/// non-null value.
		/// </summary>
		private string serialNo;
		/// <summary>
		/// Combined delegate of the ParameterValueChanged subscribers; only OnParameterChanged
		/// invokes it.
		/// </summary>
		private ParameterValueChangedHandler parameterValueChangedHandler;

		/// <summary>
		/// Occurs when the device is detached.
		/// </summary>
		public event EventHandler DeviceDetached;

		/// <summary>
		/// Occurs when a parameter changes value.
		/// </summary>
		public event ParameterValueChangedHandler ParameterValueChanged
		{
			// Subscribers are stored in the private delegate, and the device's ParameterChanged is
			// wired to OnParameterChanged, which forwards to them.
			add
			{
				bool wasEmpty = parameterValueChangedHandler == null;
				parameterValueChangedHandler += value;
				// This hook is what makes device-side changes reach the subscribers at all;
				// without it, the private delegate would never be called.
				if (wasEmpty && parameterValueChangedHandler != null)
					device.ParameterChanged += OnParameterChanged;
			}

			// Undoes both steps of add: it drops the subscriber and unhooks OnParameterChanged
			// from the device once no subscriber is left.
			remove
			{
				bool hadHandlers = parameterValueChangedHandler != null;
				parameterValueChangedHandler -= value;
				if (hadHandlers && parameterValueChangedHandler == null)
					device.ParameterChanged -= OnParameterChanged;
			}
		}

		/// <summary>
		/// Constructs a new <see cref="FenlarioHidDevice"/> object hat encapsulates a connection to a Fenlario Hid Device.
		/// </summary>
		/// <param name="device">A Fenlario Hid Device.</param>
		public FenlarioHidDevice(GNDeviceManager.Device device)
		{
			// Both parses below run immediately, so if the device's version or product id string
			// does not fit the expected format, the constructor throws and no wrapper is created.
			this.device = device;
			// Version(string) needs two to four dot-separated numeric parts, e.g. "1.2.3"; a
			// single number such as "1", or non-numeric text, throws.
			fwVersion = new Version(device.FirmwareVersion);
			// Drops the first two characters, such as a "0x" prefix, and parses the rest as hex:
			// "0x0410" becomes "0410" and then 1040. A string shorter than two characters makes
			// Substring throw, and non-hex digits make int.Parse throw.
			pid = int.Parse(device.ProductId.Substring(2), NumberStyles.HexNumber);
		}

		/// <summary>
		/// Gets a operating system specific handle to the device.
		/// </summary>
		internal int Handle
		{
			// Read live from the device on each access. GetHashCode, Equals and the manager's
			// detach lookup all compare devices through it.
			get { return device.DeviceHandle; }
		}

		/// <summary>
		/// Gets the name of the device.
		/// </summary>
		public string Name
		{
			get { return device.ProductName; }
		}

		/// <summary>
		/// Gets the vendor id of the device.
		/// </summary>
		public int VendorId
		{
			// Passed straight through as the device reports it, unlike ProductId, which is parsed.
			get { return device.VendorId; }
		}

		/// <summary>
		/// Gets the product id of the device.
		/// </summary>
		public int ProductId
		{
			get { return pid; }
		}

		/// <summary>
		/// Gets a device path for the device. This is typically used for creating Usb HID handles.
		/// </summary>
		public string UsbDevicePath
		{
			// This is the value FenlarioHidDeviceFactory.CreateDevice compares with an exact,
			// case-sensitive string comparison.
			get { return device.UsbDevicePath; }
		}

		/// <summary>
		/// Gets the firmware version.
		/// </summary>
		/// Note: For Fenlario BIZ 2400 UC the Firmware version of the hid device shown in this property differs from the firmware version in Fenlario Direct 
		public Version FirmwareVersion
		{
			get { return fwVersion; }
		}

		/// <summary>
		/// Gets the serial number of the device.
		/// </summary>
		public string SerialNumber
		{
			get 
			{
				// Only a non-null read is cached. If parameter 3501 is unsupported, the device is
				// asked again on every access and null is returned each time.
				if (serialNo == null)
				{
					// Checked first so a device without this parameter yields null instead of an
					// exception. The read then goes straight to the device, so its errors are not
					// translated into MelbeTra exceptions.
					if (device.IsParameterSupported(3501))
						serialNo = device.GetStringParameter(3501, -1);
				}

				return serialNo;
			}
		}

		/// <summary>
		/// Reports if the given parameter is supported.
		/// </summary>
		/// <param name="parameterId"></param>
		/// <returns>Returns true if parameter is supported and false otherwise.</returns>
		public bool IsParameterSupported(int parameterId)
		{
			return device.IsParameterSupported(parameterId);
		}

		/// <summary>
		/// Gets the name of a parameter given its id.
		/// </summary>
		/// <param name="parameterId">The parameter id.</param>
		/// <returns>The parameter name. If no parameter with the id could be found -1 is returned.</returns>
		public string GetParameterNameFromId(int parameterId)
		{
			// Forwarded unchanged; this call does not translate errors.
			return device.GetParameterNameFromId(parameterId);
		}

		/// <summary>
		/// Gets all supported default parameters for the device.
		/// </summary>
		/// <returns>An array of parameters supported by the device.</returns>
		public ParameterAttributes[] GetSupportedParameters()
		{
			// One call fetches the supported list, then the loop makes one GetParameterAttributes
			// device call per entry, so the cost grows with the number of parameters. An empty
			// list gives an empty array.
			var supportedParameters = device.GetSupportedParameters();
			var parameters = new ParameterAttributes[supportedParameters.Length];

			for (int i = 0, count = supportedParameters.Length; i < count; i++)
			{
				// Only each entry's id is used; the attributes are fetched again and converted so
				// callers get the library's enum types.
				parameters[i] = GetParameterAttributes(supportedParameters[i].id);
			}

			return parameters;
		}

		/// <summary>
		/// Gets information about a supported parameter given its parameter id.
		/// </summary>
		/// <param name="parameterId">The parameter id.</param>
		/// <returns>A ParameterAttributes object containing information about the paramter. If the parameter id could not be found, all fields in the ParameterAttributes object is zero or null.</returns>
		public ParameterAttributes GetParameterAttributes(int parameterId)
		{
			// Copies the device's attributes field by field, then maps the two device-layer enums
			// onto the library's DataType and AccessMode.
			var result = new ParameterAttributes();

			var attributes = device.GetParameterAttributes(parameterId);
			// The id is the one requested, not one read back from the device's attributes.
			result.id = parameterId;
			result.name = attributes.name;
			result.isAbsolute = attributes.isAbsolute;
			result.isSetting = attributes.isSetting;
			result.isEvent = attributes.isEvent;
			result.requiresConfigMode = attributes.requiresConfigMode;
			result.targetGnpAddress = attributes.targetGnpAddress;

			// A device data type not listed in this switch leaves dataType at the value
			// ParameterAttributes starts with.
			switch (attributes.dataType)
			{
				case GNDeviceManager.DataType.VOID:
					result.dataType = DataType.Void;
					break;

				case GNDeviceManager.DataType.BOOL:
					result.dataType = DataType.Boolean;
					break;

				case GNDeviceManager.DataType.INTEGER:
					result.dataType = DataType.Integer;
					break;

				case GNDeviceManager.DataType.STRING:
					result.dataType = DataType.String;
					break;

				case GNDeviceManager.DataType.BINARY:
					result.dataType = DataType.ByteArray;
					break;
			}

			// Likewise, an access value not listed here leaves access at its initial value.
			switch (attributes.access)
			{
				case GNDeviceManager.AccessMode.NO_ACCESS:
					result.access = AccessMode.NoAccess;
					break;

				case GNDeviceManager.AccessMode.READ_ONLY:
					result.access = AccessMode.ReadOnly;
					break;

				case GNDeviceManager.AccessMode.READ_WRITE:
					result.access = AccessMode.ReadWrite;
					break;

				case GNDeviceManager.AccessMode.WRITE_ONLY:
					result.access = AccessMode.WriteOnly;
					break;
			}

			return result;
		}

		/// <summary>
		/// Sends a parameter as a command to the device.
		/// </summary>
		/// <param name="parameterId">The parameter id.</param>
		/// <remarks> This method is typically used to send a device update command that does not take a parameter.</remarks>
		public void SendCommand(int parameterId)
		{
			// -1 is the target GNP address that every single-argument overload in this class
			// passes when the caller names none.
			SendCommand(parameterId, -1);
		}

		/// <summary>
		/// Sends a parameter as a command to the device.
		/// </summary>
		/// <param name="parameterId">The parameter id.</param>
		/// <param name="targetGnpAddress"> The Gnp address (GnpTargetLayerId)  to send the value to. The GNP target layer Id is specified as follows</param>
		/// <remarks> This method is typically used to send a device update command that does not take a parameter.</remarks>
		public void SendCommand(int parameterId, int targetGnpAddress)
		{
			// Only the listed GNDeviceManager exceptions are translated; any other exception
			// passes through unchanged. Each replacement gets the caught exception's message and
			// its InnerException, not the caught exception itself, so the device-layer exception
			// object cannot be reached from the new one.
			try 
			{
				device.SendCommand(parameterId, targetGnpAddress);
			}
			catch (GNDeviceManager.UnsupportedParameterException ex)
			{
				// Parameter-specific exceptions take the id reported by the device layer.
				throw new UnsupportedParameterException(ex.ParameterId, ex.Message, ex.InnerException);
			}
			catch (GNDeviceManager.ParameterTypeMismatchException ex)
			{
				throw new ParameterTypeMismatchException(ex.ParameterId, ex.Message, ex.InnerException);
			}
			catch (GNDeviceManager.ParameterAccessViolationException ex)
			{
				throw new ParameterAccessViolationException(ex.ParameterId, ex.Message, ex.InnerException);
			}
			catch (GNDeviceManager.DeviceBusyException ex)
			{
				// Busy and detached errors are rethrown with no parameter id at all.
				throw new DeviceBusyException(ex.Message, ex.InnerException);
			}
			catch (GNDeviceManager.DeviceTransferErrorException ex)
			{
				// Transfer errors take the id the caller passed; the device-layer exception is not
				// read for an id here.
				throw new TransferErrorException(parameterId, ex.Message, ex.InnerException);
			}
			catch (GNDeviceManager.DeviceTimeoutException ex)
			{
				// Timeouts are always rethrown with id 0 in this class.
				throw new TimeoutException(0, ex.Message, ex.InnerException);
			}
			catch (GNDeviceManager.DeviceDetachedException ex)
			{
				throw new DeviceDetachedException(ex.Message, ex.InnerException);
			}
			catch (GNDeviceManager.DeviceAccessDeniedException ex)
			{

				// Access-denied errors also take the caller's id.
				throw new DeviceAccessDeniedException(parameterId, ex.Message, ex.InnerException);
			}
		}

		/// <summary>
		/// Sets a boolean parameter value.
		/// </summary>
		/// <param name="parameterId">The parameter id.</param>
		/// <param name="value"> The parameter value to send to the device.</param>
		public void SetParameter(int parameterId, bool value)
		{
			// Uses the same default target address as SendCommand(int).
			SetParameter(parameterId, value, -1);
		}

		/// <summary>
		/// Sets a boolean parameter value.
		/// </summary>
		/// <param name="parameterId">The parameter id.</param>
		/// <param name="value"> The parameter value to send to the device.</param>
		/// <param name="targetGnpAddress"> The Gnp address (GnpTargetLayerId)  to send the value to. The GNP target layer Id is specified as follows</param>
		public void SetParameter(int parameterId, bool value, int targetGnpAddress)
		{
			// Same exception translation as SendCommand, applied to a boolean write.
			try
			{
				device.SetParameter(parameterId, value, targetGnpAddress);
			}
			catch (GNDeviceManager.UnsupportedParameterException ex)
			{
				throw new UnsupportedParameterException(ex.ParameterId, ex.Message, ex.InnerException);
			}
			catch (GNDeviceManager.ParameterTypeMismatchException ex)
			{
				throw new ParameterTypeMismatchException(ex.ParameterId, ex.Message, ex.InnerException);
			}
			catch (GNDeviceManager.ParameterAccessViolationException ex)
			{
				throw new ParameterAccessViolationException(ex.ParameterId, ex.Message, ex.InnerException);
			}
			catch (GNDeviceManager.DeviceBusyException ex)
			{
				throw new DeviceBusyException(ex.Message, ex.InnerException);
			}
			catch (GNDeviceManager.DeviceTransferErrorException ex)
			{
				// As in SendCommand, the transfer error gets the caller's id while the timeout
				// below gets 0.
				throw new TransferErrorException(parameterId, ex.Message, ex.InnerException);
			}
			catch (GNDeviceManager.DeviceTimeoutException ex)
			{
				throw new TimeoutException(0, ex.Message, ex.InnerException);
			}
			catch (GNDeviceManager.DeviceDetachedException ex)
			{
				throw new DeviceDetachedException(ex.Message, ex.InnerException);
			}
			catch (GNDeviceManager.DeviceAccessDeniedException ex)
			{

				throw new DeviceAccessDeniedException(parameterId, ex.Message, ex.InnerException);
			}
		}

		/// <summary>
		/// Sets an integer parameter value.
		/// </summary>
		/// <param name="parameterId">The parameter id.</param>
		/// <param name="value"> The parameter value to send to the device.</param>
		public void SetParameter(int parameterId, int value)
		{
			// Overload resolution on the value's static type chooses which device setter is
			// reached.
			SetParameter(parameterId, value, -1);
		}

		/// <summary>
		/// Sets an integer parameter value.
		/// </summary>
		/// <param name="parameterId">The parameter id.</param>
		/// <param name="value"> The parameter value to send to the device.</param>
		/// <param name="targetGnpAddress"> The Gnp address (GnpTargetLayerId)  to send the value to. The GNP target layer Id is specified as follows</param>
		public void SetParameter(int parameterId, int value, int targetGnpAddress)
		{
			// Same translation for an integer write; the value is passed on with no range check
			// here.
			try
			{
				device.SetParameter(parameterId, value, targetGnpAddress);
			}
			catch (GNDeviceManager.UnsupportedParameterException ex)
			{
				throw new UnsupportedParameterException(ex.ParameterId, ex.Message, ex.InnerException);
			}
			catch (GNDeviceManager.ParameterTypeMismatchException ex)
			{
				throw new ParameterTypeMismatchException(ex.ParameterId, ex.Message, ex.InnerException);
			}
			catch (GNDeviceManager.ParameterAccessViolationException ex)
			{
				throw new ParameterAccessViolationException(ex.ParameterId, ex.Message, ex.InnerException);
			}
			catch (GNDeviceManager.DeviceBusyException ex)
			{
				throw new DeviceBusyException(ex.Message, ex.InnerException);
			}
			catch (GNDeviceManager.DeviceTransferErrorException ex)
			{
				throw new TransferErrorException(parameterId, ex.Message, ex.InnerException);
			}
			catch (GNDeviceManager.DeviceTimeoutException ex)
			{
				throw new TimeoutException(0, ex.Message, ex.InnerException);
			}
			catch (GNDeviceManager.DeviceDetachedException ex)
			{
				throw new DeviceDetachedException(ex.Message, ex.InnerException);
			}
			catch (GNDeviceManager.DeviceAccessDeniedException ex)
			{

				throw new DeviceAccessDeniedException(parameterId, ex.Message, ex.InnerException);
			}
		}

		/// <summary>
		/// Sets a string parameter value.
		/// </summary>
		/// <param name="parameterId">The parameter id.</param>
		/// <param name="value"> The parameter value to send to the device.</param>
		public void SetParameter(int parameterId, string value)
		{
			SetParameter(parameterId, value, -1);
		}

		/// <summary>
		/// Sets a string parameter value.
		/// </summary>
		/// <param name="parameterId">The parameter id.</param>
		/// <param name="value"> The parameter value to send to the device.</param>
		/// <param name="targetGnpAddress"> The Gnp address (GnpTargetLayerId)  to send the value to. The GNP target layer Id is specified as follows</param>
		public void SetParameter(int parameterId, string value, int targetGnpAddress)
		{
			// Same translation for a string write; the string, including null, is handed to the
			// device as is.
			try
			{
				device.SetParameter(parameterId, value, targetGnpAddress);
			}
			catch (GNDeviceManager.UnsupportedParameterException ex)
			{
				throw new UnsupportedParameterException(ex.ParameterId, ex.Message, ex.InnerException);
			}
			catch (GNDeviceManager.ParameterTypeMismatchException ex)
			{
				throw new ParameterTypeMismatchException(ex.ParameterId, ex.Message, ex.InnerException);
			}
			catch (GNDeviceManager.ParameterAccessViolationException ex)
			{
				throw new ParameterAccessViolationException(ex.ParameterId, ex.Message, ex.InnerException);
			}
			catch (GNDeviceManager.DeviceBusyException ex)
			{
				throw new DeviceBusyException(ex.Message, ex.InnerException);
			}
			catch (GNDeviceManager.DeviceTransferErrorException ex)
			{
				throw new TransferErrorException(parameterId, ex.Message, ex.InnerException);
			}
			catch (GNDeviceManager.DeviceTimeoutException ex)
			{
				throw new TimeoutException(0, ex.Message, ex.InnerException);
			}
			catch (GNDeviceManager.DeviceDetachedException ex)
			{
				throw new DeviceDetachedException(ex.Message, ex.InnerException);
			}
			catch (GNDeviceManager.DeviceAccessDeniedException ex)
			{

				throw new DeviceAccessDeniedException(parameterId, ex.Message, ex.InnerException);
			}
		}

		/// <summary>
		/// Sets a byte array parameter value.
		/// </summary>
		/// <param name="parameterId">The parameter id.</param>
		/// <param name="value"> The parameter value to send to the device.</param>
		public void SetParameter(int parameterId, byte[] value)
		{
			// Uses the same -1 default target as the other single-argument setters.
			SetParameter(parameterId, value, -1);
		}

		/// <summary>
		/// Sets a byte array parameter value.
		/// </summary>
		/// <param name="parameterId">The parameter id.</param>
		/// <param name="value"> The parameter value to send to the device.</param>
		/// <param name="targetGnpAddress"> The Gnp address (GnpTargetLayerId)  to send the value to. The GNP target layer Id is specified as follows</param>
		public void SetParameter(int parameterId, byte[] value, int targetGnpAddress)
		{
            // Same translation for a byte-array write.
            try
            {
                // The device's binary setter takes an extra argument before the target address,
                // and this wrapper always passes null for it.
                device.SetParameter(parameterId, value, null, targetGnpAddress);
            }
            catch (GNDeviceManager.UnsupportedParameterException ex)
            {
                throw new UnsupportedParameterException(ex.ParameterId, ex.Message, ex.InnerException);
            }
            catch (GNDeviceManager.ParameterTypeMismatchException ex)
            {
                throw new ParameterTypeMismatchException(ex.ParameterId, ex.Message, ex.InnerException);
            }
            catch (GNDeviceManager.ParameterAccessViolationException ex)
            {
                throw new ParameterAccessViolationException(ex.ParameterId, ex.Message, ex.InnerException);
            }
            catch (GNDeviceManager.DeviceBusyException ex)
            {
                throw new DeviceBusyException(ex.Message, ex.InnerException);
            }
            catch (GNDeviceManager.DeviceTransferErrorException ex)
            {
                throw new TransferErrorException(parameterId, ex.Message, ex.InnerException);
            }
            catch (GNDeviceManager.DeviceTimeoutException ex)
            {
                throw new TimeoutException(0, ex.Message, ex.InnerException);
            }
            catch (GNDeviceManager.DeviceDetachedException ex)
            {
                throw new DeviceDetachedException(ex.Message, ex.InnerException);
            }
            catch (GNDeviceManager.DeviceAccessDeniedException ex)
            {

                throw new DeviceAccessDeniedException(parameterId, ex.Message, ex.InnerException);
            }
		}

		/// <summary>
		/// Gets a boolean parameter value. 
		/// </summary>
		/// <param name="parameterId">The parameter id.</param>
		/// <returns>Returns the parameter value.</returns>
        public bool GetBooleanParameter(int parameterId)
        {
            // Reads from the default target address -1.
            return GetBooleanParameter(parameterId, -1);
        }

		/// <summary>
        /// Gets a boolean parameter value with option to specify  targetlayer to address.
        /// </summary>
        /// <param name="parameterId">The parameter id.</param>
		/// <param name="targetGnpAddress"> The Gnp address (GnpTargetLayerId)  to send the value to. The GNP target layer Id is specified as follows</param>
		/// <returns>Returns the parameter value.</returns>
        public bool GetBooleanParameter(int parameterId, int targetGnpAddress)
		{
			// Same exception translation as the setters; on success, the device's value is
			// returned unchanged.
			try
			{
                return device.GetBooleanParameter(parameterId, targetGnpAddress);
			}
			catch (GNDeviceManager.UnsupportedParameterException ex)
			{
				throw new UnsupportedParameterException(ex.ParameterId, ex.Message, ex.InnerException);
			}
			catch (GNDeviceManager.ParameterTypeMismatchException ex)
			{
				throw new ParameterTypeMismatchException(ex.ParameterId, ex.Message, ex.InnerException);
			}
			catch (GNDeviceManager.ParameterAccessViolationException ex)
			{
				throw new ParameterAccessViolationException(ex.ParameterId, ex.Message, ex.InnerException);
			}
			catch (GNDeviceManager.DeviceBusyException ex)
			{
				throw new DeviceBusyException(ex.Message, ex.InnerException);
			}
			catch (GNDeviceManager.DeviceTransferErrorException ex)
			{
				throw new TransferErrorException(parameterId, ex.Message, ex.InnerException);
			}
			catch (GNDeviceManager.DeviceTimeoutException ex)
			{
				throw new TimeoutException(0, ex.Message, ex.InnerException);
			}
			catch (GNDeviceManager.DeviceDetachedException ex)
			{
				throw new DeviceDetachedException(ex.Message, ex.InnerException);
			}
			catch (GNDeviceManager.DeviceAccessDeniedException ex)
			{

				throw new DeviceAccessDeniedException(parameterId, ex.Message, ex.InnerException);
			}
		}

		/// <summary>
		/// Gets an integer parameter value. 
		/// </summary>
		/// <param name="parameterId">The parameter id.</param>
		/// <returns>Returns the parameter value.</returns>
        public int GetIntegerParameter(int parameterId)
        {
            return GetIntegerParameter(parameterId, -1);
        }

		/// <summary>
        /// Gets an integer parameter value. with option to specify  targetlayer to address.
        /// </summary>
        /// <param name="parameterId">The parameter id.</param>
		/// <param name="targetGnpAddress"> The Gnp address (GnpTargetLayerId)  to send the value to. The GNP target layer Id is specified as follows</param>
		/// <returns>Returns the parameter value.</returns>
        public int GetIntegerParameter(int parameterId, int targetGnpAddress)
		{
			try
			{
                // The integer comes back exactly as the device produced it, with no range checks
                // here.
                return device.GetIntegerParameter(parameterId, targetGnpAddress);
			}
			catch (GNDeviceManager.UnsupportedParameterException ex)
			{
				throw new UnsupportedParameterException(ex.ParameterId, ex.Message, ex.InnerException);
			}
			catch (GNDeviceManager.ParameterTypeMismatchException ex)
			{
				throw new ParameterTypeMismatchException(ex.ParameterId, ex.Message, ex.InnerException);
			}
			catch (GNDeviceManager.ParameterAccessViolationException ex)
			{
				throw new ParameterAccessViolationException(ex.ParameterId, ex.Message, ex.InnerException);
			}
			catch (GNDeviceManager.DeviceBusyException ex)
			{
				throw new DeviceBusyException(ex.Message, ex.InnerException);
			}
			catch (GNDeviceManager.DeviceTransferErrorException ex)
			{
				throw new TransferErrorException(parameterId, ex.Message, ex.InnerException);
			}
			catch (GNDeviceManager.DeviceTimeoutException ex)
			{
				throw new TimeoutException(0, ex.Message, ex.InnerException);
			}
			catch (GNDeviceManager.DeviceDetachedException ex)
			{
				throw new DeviceDetachedException(ex.Message, ex.InnerException);
			}
			catch (GNDeviceManager.DeviceAccessDeniedException ex)
			{

				throw new DeviceAccessDeniedException(parameterId, ex.Message, ex.InnerException);
			}
		}

		/// <summary>
		/// Gets a string parameter value. 
		/// </summary>
		/// <param name="parameterId">The parameter id.</param>
		/// <returns>Returns the parameter value.</returns>
        public string GetStringParameter(int parameterId)
        {
            return GetStringParameter(parameterId, -1);
        }

        /// <summary>
        /// Gets a string parameter value. with option to specify  targetlayer to address.
        /// </summary>
        /// <param name="parameterId">The parameter id.</param>
        /// <param name="targetGnpAddress"> The Gnp address (GnpTargetLayerId)  to send the value to. The GNP target layer Id is specified as follows</param>
        /// <returns>Returns the parameter value.</returns>
        public string GetStringParameter(int parameterId, int targetGnpAddress)
        {
			try
			{
                // This translated read is separate from SerialNumber, which calls the device
                // directly.
                return device.GetStringParameter(parameterId, targetGnpAddress);
			}
			catch (GNDeviceManager.UnsupportedParameterException ex)
			{
				throw new UnsupportedParameterException(ex.ParameterId, ex.Message, ex.InnerException);
			}
			catch (GNDeviceManager.ParameterTypeMismatchException ex)
			{
				throw new ParameterTypeMismatchException(ex.ParameterId, ex.Message, ex.InnerException);
			}
			catch (GNDeviceManager.ParameterAccessViolationException ex)
			{
				throw new ParameterAccessViolationException(ex.ParameterId, ex.Message, ex.InnerException);
			}
			catch (GNDeviceManager.DeviceBusyException ex)
			{
				throw new DeviceBusyException(ex.Message, ex.InnerException);
			}
			catch (GNDeviceManager.DeviceTransferErrorException ex)
			{
				throw new TransferErrorException(parameterId, ex.Message, ex.InnerException);
			}
			catch (GNDeviceManager.DeviceTimeoutException ex)
			{
				throw new TimeoutException(0, ex.Message, ex.InnerException);
			}
			catch (GNDeviceManager.DeviceDetachedException ex)
			{
				throw new DeviceDetachedException(ex.Message, ex.InnerException);
			}
			catch (GNDeviceManager.DeviceAccessDeniedException ex)
			{

				throw new DeviceAccessDeniedException(parameterId, ex.Message, ex.InnerException);
			}
		}

		/// <summary>
		/// Gets a byte array parameter value. 
		/// </summary>
		/// <param name="parameterId">The parameter id.</param>
		/// <returns>Returns the parameter value.</returns>
        public byte[] GetByteArrayParameter(int parameterId)
        {
            return GetByteArrayParameter(parameterId, -1);
        }

        /// <summary>
        /// Gets a byte array  parameter value. with option to specify  targetlayer to address.
        /// </summary>
        /// <param name="parameterId">The parameter id.</param>
        /// <param name="targetGnpAddress"> The Gnp address (GnpTargetLayerId)  to send the value to. The GNP target layer Id is specified as follows</param>
        /// <returns>Returns the parameter value.</returns>
        public byte[] GetByteArrayParameter(int parameterId, int targetGnpAddress)
        {
			try
			{
                // The device method is named GetBinaryParameter; the wrapper exposes it under the
                // byte-array name with the same error translation.
                return device.GetBinaryParameter(parameterId, targetGnpAddress);
			}
			catch (GNDeviceManager.UnsupportedParameterException ex)
			{
				throw new UnsupportedParameterException(ex.ParameterId, ex.Message, ex.InnerException);
			}
			catch (GNDeviceManager.ParameterTypeMismatchException ex)
			{
				throw new ParameterTypeMismatchException(ex.ParameterId, ex.Message, ex.InnerException);
			}
			catch (GNDeviceManager.ParameterAccessViolationException ex)
			{
				throw new ParameterAccessViolationException(ex.ParameterId, ex.Message, ex.InnerException);
			}
			catch (GNDeviceManager.DeviceBusyException ex)
			{
				throw new DeviceBusyException(ex.Message, ex.InnerException);
			}
			catch (GNDeviceManager.DeviceTransferErrorException ex)
			{
				throw new TransferErrorException(parameterId, ex.Message, ex.InnerException);
			}
			catch (GNDeviceManager.DeviceTimeoutException ex)
			{
				throw new TimeoutException(0, ex.Message, ex.InnerException);
			}
			catch (GNDeviceManager.DeviceDetachedException ex)
			{
				throw new DeviceDetachedException(ex.Message, ex.InnerException);
			}
			catch (GNDeviceManager.DeviceAccessDeniedException ex)
			{

				throw new DeviceAccessDeniedException(parameterId, ex.Message, ex.InnerException);
			}
		}

		/// <summary>
		/// Sends a read packet to the device using the GN proprietary protocol. 
		/// </summary>
		/// <param name="packetData">The data to sent to the device. E.g. a device parameter id.</param>
		/// <returns>Returns the value of the read parameter.</returns>
		public byte[] SendGnpReadPacket(byte[] packetData)
		{
			// Raw GNP packets carry no parameter id argument, so only transport errors are
			// translated here, each with id 0. Parameter-level device exceptions are not caught
			// and pass through as their GNDeviceManager types.
			try
			{
				// packetData reaches the device unchanged, so the caller is responsible for its
				// layout.
				return device.SendGnpReadPacket(packetData);
			}
			catch (GNDeviceManager.DeviceBusyException ex)
			{
				throw new DeviceBusyException(ex.Message, ex.InnerException);
			}
			catch (GNDeviceManager.DeviceTransferErrorException ex)
			{
				throw new TransferErrorException(0, ex.Message, ex.InnerException);
			}
			catch (GNDeviceManager.DeviceTimeoutException ex)
			{
				throw new TimeoutException(0, ex.Message, ex.InnerException);
			}
			catch (GNDeviceManager.DeviceDetachedException ex)
			{
				throw new DeviceDetachedException(ex.Message, ex.InnerException);
			}
			catch (GNDeviceManager.DeviceAccessDeniedException ex)
			{
				throw new DeviceAccessDeniedException(0, ex.Message, ex.InnerException);
			}
		}

		/// <summary>
		/// Sends a write packet to the device using the GN proprietary protocol. 
		/// </summary>
		/// <param name="packetData">The data to send to the device. E.g. a device parameter id and value.</param>
		public void SendGnpWritePacket(byte[] packetData)
		{
			// Same transport-only translation as SendGnpReadPacket, with nothing returned.
			try
			{
				device.SendGnpWritePacket(packetData);
			}
			catch (GNDeviceManager.DeviceBusyException ex)
			{
				throw new DeviceBusyException(ex.Message, ex.InnerException);
			}
			catch (GNDeviceManager.DeviceTransferErrorException ex)
			{
				throw new TransferErrorException(0, ex.Message, ex.InnerException);

			}
			catch (GNDeviceManager.DeviceTimeoutException ex)
			{
				throw new TimeoutException(0, ex.Message, ex.InnerException);
			}
			catch (GNDeviceManager.DeviceDetachedException ex)
			{
				throw new DeviceDetachedException(ex.Message, ex.InnerException);
			}
			catch (GNDeviceManager.DeviceAccessDeniedException ex)
			{
				throw new DeviceAccessDeniedException(0, ex.Message, ex.InnerException);
			}
		}

		/// <summary>
		/// FenlarioHidDeviceManager.OnDeviceDetached calls this after removing the wrapper from its
		/// list, while still holding that manager's lock, so DeviceDetached handlers run under the
		/// lock.
		/// </summary>
		internal void RaiseDeviceDetachedEvent()
		{
			if (DeviceDetached != null)
			{
				DeviceDetached(this, new EventArgs());
			}
		}

		/// <summary>
		/// The file that keeps values for the other product ids of this device (SetLocalParameter);
		/// FenlarioHidDeviceFactory.CreateInstance hands it on.
		/// </summary>
		internal string LocalParametersFile { get; set; }

		/// <summary>
		/// Gets whether the product is the variant optimized for Microsoft Lync.
		/// </summary>
		public bool IsLyncCompliant
		{
			get { return pid == (int)DeviceApi.DeviceProductIds.DolphinAdvPartNum_3909A || pid == (int)DeviceApi.DeviceProductIds.DartbbAdvPartNum_3910; }
		}

		/// <summary>
		/// Keeps a value on the PC for the device when it appears under another product id; the
		/// factory writes it to the device then.
		/// </summary>
		public void SetLocalParameter(int productId, int parameterId, bool value)
		{
			FenlarioHidDeviceFactory.SaveLocalParameter(LocalParametersFile, productId, parameterId, value);
		}

		public void SetLocalParameter(int productId, int parameterId, int value)
		{
			FenlarioHidDeviceFactory.SaveLocalParameter(LocalParametersFile, productId, parameterId, value);
		}

		public void SetLocalParameter(int productId, int parameterId, string value)
		{
			FenlarioHidDeviceFactory.SaveLocalParameter(LocalParametersFile, productId, parameterId, value);
		}

		/// <summary>
		/// Stops passing the device's parameter changes on.
		/// </summary>
		public void Dispose()
		{
			parameterValueChangedHandler = null;
			device.ParameterChanged -= OnParameterChanged;
		}

		#region Private and protected methods

		/// <summary>
		/// Serves as a hash function for <see cref="Device"/>.
		/// </summary>
		/// <returns>The actual object hash code.</returns>
		public override int GetHashCode()
		{
			// Uses the OS handle so two wrappers around the same handle hash alike, which matches
			// Equals.
			return Handle;
		}

		/// <summary>
		/// Returns a string representing the device. This method returns the product name of the device e.g. "Fenlario SPEAK 810".
		/// </summary>
		/// <returns>A string representation of the device.</returns>
		public override string ToString()
		{
			return Name;
		}		

		/// <summary>
		/// Hooked to the device's ParameterChanged through the ParameterValueChanged accessor; it
		/// reshapes the device event into the library handler's arguments, with this wrapper as
		/// sender.
		/// </summary>
		private void OnParameterChanged(GNDeviceManager.EventParameterChangedEventArgs eventParameterChangedEventArgs)
		{
			if (parameterValueChangedHandler != null)
			{
				// The new value is passed only for absolute parameters; when isAbsolute is false,
				// subscribers receive null as the value. The cast to object lets both branches
				// share one type.
				parameterValueChangedHandler(this, eventParameterChangedEventArgs.parameterId, eventParameterChangedEventArgs.parameterName, eventParameterChangedEventArgs.isAbsolute ? (object)eventParameterChangedEventArgs.newValue : null);
			}
		}

		/// <summary>
		/// Evaluate the equality of this object and another <see cref="FenlarioHidDevice"/> object.
		/// </summary>
		/// <param name="obj">A <see cref="FenlarioHidDevice"/> object to be evaluated.</param>
		/// <returns>A value indicating whether the two objects are deemed equivalent.</returns>
		public override bool Equals(object obj)
		{
			if (obj == null)
			{
				return false;
			}

			// Exact type comparison, so an instance of a derived type never equals a
			// FenlarioHidDevice, even with the same handle.
			if (GetType() != obj.GetType())
			{
				return false;
			}

			// Two wrappers are equal when their handles match, whichever object wraps the device;
			// this is the same test the manager uses to find a detached device.
			return ((FenlarioHidDevice) obj).Handle == Handle;
		}

		#endregion
	}
}
