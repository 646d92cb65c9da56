/*
 * Holds one integer Id, which is zero whenever none is set.
 */
namespace Shell.Domain.DataTransferObjects
{
    public class RequestDeviceDataModelDeleteMessageBag
    {
        public int Id { get; set; }
    }
}
