/*
 * Library access modes onto which GetParameterAttributes maps GNDeviceManager.AccessMode.
 */
using GNDeviceManager;

namespace MelbeTra
{
	/// <summary>
	/// Enumeration that specifies access modes for a given device parameter.
	/// </summary>
	public enum AccessMode
	{
		NoAccess,
		ReadWrite,
		ReadOnly,
		WriteOnly
	}
}
