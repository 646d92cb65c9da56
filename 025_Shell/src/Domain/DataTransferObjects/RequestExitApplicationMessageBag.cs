/*
 * An empty type with no fields, properties or explicit constructor.
 */
namespace Shell.Domain.DataTransferObjects
{
    public class RequestExitApplicationMessageBag
    {

    }
}
