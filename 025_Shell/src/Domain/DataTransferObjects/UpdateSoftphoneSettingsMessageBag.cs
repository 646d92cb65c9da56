/*
 * Wraps one ISoftphoneSetting in a settable property, which is null by default.
 */
using Shell.Domain.Types.SoftphoneSettings;

namespace Shell.Domain.DataTransferObjects
{
    public class UpdateSoftphoneSettingsMessageBag
    {
        public ISoftphoneSetting SoftphoneSetting { get; set; }
    }
}
