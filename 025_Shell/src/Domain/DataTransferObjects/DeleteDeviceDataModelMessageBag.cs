/*
 * Carries one integer Id, which defaults to zero until a sender sets it.
 */
namespace Shell.Domain.DataTransferObjects
{
    public class DeleteDeviceDataModelMessageBag
    {
        public int Id { get; set; }
    }
}
