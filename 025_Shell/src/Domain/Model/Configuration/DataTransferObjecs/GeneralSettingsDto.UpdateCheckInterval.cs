/*
 * Stores the update check interval as a plain int, while IConfiguration exposes it as a TimeSpan.
 */
namespace Shell.Domain.Model.Configuration.DataTransferObjecs
{
    public partial class GeneralSettingsDto
    {
        public int UpdateCheckInterval { get; set; }
    }
}
