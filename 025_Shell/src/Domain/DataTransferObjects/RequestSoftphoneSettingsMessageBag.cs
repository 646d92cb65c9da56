/*
 * Contains no state; receivers get nothing beyond the object's type.
 */
namespace Shell.Domain.DataTransferObjects
{
    public class RequestSoftphoneSettingsMessageBag
    {

    }
}
