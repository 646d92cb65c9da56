/*
 * Contains just an integer Id, which defaults to zero when left unset.
 */
namespace Shell.Domain.DataTransferObjects
{
    public class RequestEnterPairingModeMessageBag
    {
        public int Id { get; set; }
    }
}
