/*
 * Carries one ErrorItem. The constructor creates a fresh ErrorItem, so Error is non-null until
 * replaced, and the type is excluded from coverage measurement.
 */
using System.Diagnostics.CodeAnalysis;
using Shell.Domain.Types;

namespace Shell.Domain.DataTransferObjects
{
    [ExcludeFromCodeCoverage]
    public class ReportCheckForUpdatesErrorMessageBag
    {
        public ReportCheckForUpdatesErrorMessageBag()
        {
            Error = new ErrorItem();
        }

        public ErrorItem Error { get; set; }
    }
}
