/*
 * Has only an empty public constructor and no data members whatsoever.
 */
namespace Shell.Domain.DataTransferObjects
{
	public class RequestConfigurationMessageBag
	{
		public RequestConfigurationMessageBag()
		{
		}
	}
}
