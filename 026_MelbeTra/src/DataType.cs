/*
 * Lists the kinds of value a parameter can carry, including none.
 */
namespace MelbeTra
{
	public enum DataType
	{
		Void,
		Boolean,
		Integer,
		String,
		ByteArray
	}
}
