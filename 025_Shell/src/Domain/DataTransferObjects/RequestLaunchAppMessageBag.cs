/*
 * Carries an integer Id and an App string, each a plain property.
 */
namespace Shell.Domain.DataTransferObjects
{
	public class RequestLaunchAppMessageBag
	{
		public int Id { get; set; }
		public string App { get; set; }
	}
}
