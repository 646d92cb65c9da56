/*
 * Bundles an integer Id, a Guid SettingId and an IBaseSetting Value, each as a plain settable
 * property with no checks.
 */
using System;
using Shell.Domain.Types.DeviceSettings;

namespace Shell.Domain.DataTransferObjects
{
    public class RequestSettingChangeMessageBag
    {
        public int Id { get; set; }
        public Guid SettingId { get; set; }
        public IBaseSetting Value { get; set; }
    }
}
