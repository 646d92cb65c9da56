/*
 * A single integer Id property makes up the entire message content.
 */
namespace Shell.Domain.DataTransferObjects
{
    public class RequestResetPasswordMessageBag
    {
        public int Id { get; set; }
    }
}
