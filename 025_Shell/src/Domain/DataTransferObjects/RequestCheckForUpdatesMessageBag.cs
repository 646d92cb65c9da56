/*
 * Has no members at all, so the type itself is the message.
 */
namespace Shell.Domain.DataTransferObjects
{
    public class RequestCheckForUpdatesMessageBag
    {

    }
}
