/*
 * Pairs an integer Id with a Communicationlink boolean flag to apply.
 */
namespace Shell.Domain.DataTransferObjects
{
    public class RequestSetCommunicationlinkMessageBag
    {
        public int Id { get; set; }
        public bool Communicationlink { get; set; }
    }
}
