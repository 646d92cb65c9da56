/*
 * Carries a single Url string, which remains null until it is set.
 */
namespace Shell.Domain.DataTransferObjects
{
    public class RequestOpenUrlMessageBag
    {
        public string Url { get; set; }
    }
}
