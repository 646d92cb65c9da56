/*
 * Holds an integer Id and a FileName string, both plain settable properties.
 */
namespace Shell.Domain.DataTransferObjects
{
    public class RequestLoadSettingsConfigurationMessageBag
    {
        public int Id { get; set; }
        public string FileName { get; set; }
    }
}
