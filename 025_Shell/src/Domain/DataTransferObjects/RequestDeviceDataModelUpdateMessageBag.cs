/*
 * Empty class: an instance conveys the request through its type alone.
 */
namespace Shell.Domain.DataTransferObjects
{
    public class RequestDeviceDataModelUpdateMessageBag
    {

    }
}
