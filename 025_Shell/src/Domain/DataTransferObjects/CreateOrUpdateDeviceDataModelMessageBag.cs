/*
 * Wraps one DeviceDataModel in a settable property, which stays null until assigned.
 */
using Shell.Domain.Model.DomainService;

namespace Shell.Domain.DataTransferObjects
{
    public class CreateOrUpdateDeviceDataModelMessageBag
    {
        public DeviceDataModel DeviceDataModel { get; set; }
    }
}
