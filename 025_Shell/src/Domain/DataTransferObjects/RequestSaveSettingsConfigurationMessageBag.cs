/*
 * Carries an integer Id with a FileName string, matching the load request's shape.
 */
namespace Shell.Domain.DataTransferObjects
{
    public class RequestSaveSettingsConfigurationMessageBag
    {
        public int Id { get; set; }
        public string FileName { get; set; }
    }
}
