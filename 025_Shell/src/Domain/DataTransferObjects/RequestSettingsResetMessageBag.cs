/*
 * An integer Id is its only member; no other data travels with it.
 */
namespace Shell.Domain.DataTransferObjects
{
    public class RequestSettingsResetMessageBag
    {
        public int Id { get; set; }
    }
}
