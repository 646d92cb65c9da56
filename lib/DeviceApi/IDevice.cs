/*
 * The device as the earlier form of the HID device library (DeviceApi) hands it out: the later
 * form's IFenlarioHidDevice, plus whether the product is the Lync-optimized variant, values kept
 * on the PC for the other product ids under which the same device can appear, and Dispose.
 * MelbeTra.FenlarioHidDevice implements it; MelbeTra.FenlarioHidDeviceFactory creates it.
 */
using System;
using MelbeTra;

namespace DeviceApi
{
	public interface IDevice : IFenlarioHidDevice, IDisposable
	{
		bool IsLyncCompliant { get; }
		void SetLocalParameter(int productId, int parameterId, bool value);
		void SetLocalParameter(int productId, int parameterId, int value);
		void SetLocalParameter(int productId, int parameterId, string value);
	}
}
