/*
 * Shape of a softphone setting, like IBaseSetting but without the Enabled and IsProtected flags.
 */
namespace Shell.Domain.Types.SoftphoneSettings
{
    public interface ISoftphoneSetting
    {
        System.Guid Id { get; set; }
        string Name { get; set; }
        string HelpText { get; set; }
        bool CanInvoke { get; set; }
    }
}
