/*
 * Carries only an integer Id, the same shape as the connect request.
 */
namespace Shell.Domain.DataTransferObjects
{
    public class RequestBluetoothDisconnectMessageBag
    {
        public int Id { get; set; }
    }
}
