/*
 * Contains nothing, so senders need only construct it with no arguments.
 */
namespace Shell.Domain.DataTransferObjects
{
    public class RequestRemoveAllOfflineDevicesMessageBag
    {
    }
}
