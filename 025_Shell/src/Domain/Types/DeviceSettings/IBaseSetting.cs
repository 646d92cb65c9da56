/*
 * Common shape of a device setting: a Guid id, name, help text, and enabled, invokable and
 * protected flags, all settable.
 */
using System;

namespace Shell.Domain.Types.DeviceSettings
{
    public interface IBaseSetting
    {
        Guid Id { get; set; }
        string Name { get; set; }
        string HelpText { get; set; }
        bool Enabled { get; set; }
        bool CanInvoke { get; set; }
        bool IsProtected { get; set; }
    }
}
