/*
 * Carries only an integer Id, which is zero until a sender assigns it.
 */
namespace Shell.Domain.DataTransferObjects
{
    public class RequestSettingWriteMessageBag
    {
        public int Id { get; set; }
    }
}
