/*
 * No properties or fields; any instance is as good as another.
 */
namespace Shell.Domain.DataTransferObjects
{
    public class RequestProductNameMessageBag
    {
    }
}
