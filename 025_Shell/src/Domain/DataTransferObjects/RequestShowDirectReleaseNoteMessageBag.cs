/*
 * Declares an empty body, so the type alone identifies the request.
 */
namespace Shell.Domain.DataTransferObjects
{
    public class RequestShowDirectReleaseNoteMessageBag
    {
    }
}
