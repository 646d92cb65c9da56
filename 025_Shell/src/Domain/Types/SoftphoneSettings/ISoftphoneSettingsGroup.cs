/*
 * Groups softphone settings as a single settable array.
 */
using SoftphoneSettingsInterface;

namespace Shell.Domain.Types.SoftphoneSettings
{
    public interface ISoftphoneSettingsGroup
    {
        ISoftphoneSetting[] Settings { get; set; }
    }
}
