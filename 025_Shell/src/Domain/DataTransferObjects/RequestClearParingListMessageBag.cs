/*
 * Consists of a single settable integer Id and nothing else.
 */
namespace Shell.Domain.DataTransferObjects
{
    public class RequestClearParingListMessageBag
    {
        public int Id { get; set; }
    }
}
