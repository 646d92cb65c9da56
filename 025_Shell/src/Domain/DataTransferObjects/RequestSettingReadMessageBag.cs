/*
 * Holds an integer Id plus a ReportEndUserError flag, both default-valued until set.
 */
namespace Shell.Domain.DataTransferObjects
{
    public class RequestSettingReadMessageBag
    {
        public int Id { get; set; }
        public bool ReportEndUserError { get; set; }
    }
}
