/*
 * Declares no members, so nothing but the type is transmitted.
 */
namespace Shell.Domain.DataTransferObjects
{
    public class RequestDirectUpdateInfoMessageBag
    {
    }
}
