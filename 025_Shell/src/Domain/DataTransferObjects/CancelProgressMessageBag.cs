/*
 * Declares an empty class, so an instance carries nothing beyond its type.
 */
namespace Shell.Domain.DataTransferObjects
{
    public class CancelProgressMessageBag
    {

    }
}
