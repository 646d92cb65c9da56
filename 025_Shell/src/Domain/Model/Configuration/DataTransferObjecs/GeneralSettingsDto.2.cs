namespace Shell.Domain.Model.Configuration.DataTransferObjecs
{
    public class GeneralSettingsDto
    {
        public int UpdateCheckInterval { get; set; }
        public bool EnablePresence { get; set; }
    }
}
