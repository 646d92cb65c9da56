/*
 * Holds one integer Id, defaulting to zero, as the request's only content.
 */
namespace Shell.Domain.DataTransferObjects
{
    public class RequestBluetoothConnectMessageBag
    {
        public int Id { get; set; }
    }
}
