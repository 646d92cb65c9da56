/*
 * Pairs an integer Id with the AutoPairing boolean value to apply.
 */
namespace Shell.Domain.DataTransferObjects
{
    public class RequestSetAutoPairingMessageBag
    {
        public int Id { get; set; }
        public bool AutoPairing { get; set; }
    }
}
