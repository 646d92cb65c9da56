/*
 * Holds a single FileName string, which stays null until it is assigned.
 */
namespace Shell.Domain.DataTransferObjects
{
    public class RequestSaveDiagnosticReportMessageBag
    {
        public string FileName { get; set; }
    }
}
