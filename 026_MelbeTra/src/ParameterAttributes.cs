/*
 * Per-parameter record returned by GetSupportedParameters and GetParameterAttributes, giving its
 * value type, access and target address.
 */
namespace MelbeTra
{
	public struct ParameterAttributes
	{
		public int id;
		public string name;
		public DataType dataType;
		public AccessMode access;
		public bool isAbsolute;
		public bool isSetting;
		public bool isEvent;
		public bool requiresConfigMode;
		public int targetGnpAddress;
	}
}
