/*
 * Wraps one ErrorItem that the constructor allocates, so a new instance already has an Error to
 * fill. The class is excluded from coverage.
 */
using System.Diagnostics.CodeAnalysis;
using Shell.Domain.Types;

namespace Shell.Domain.DataTransferObjects
{
    [ExcludeFromCodeCoverage]
    public class ReportShowDirectReleaseNoteErrorMessageBag
    {
        public ReportShowDirectReleaseNoteErrorMessageBag()
        {
            Error = new ErrorItem();
        }

        public ErrorItem Error { get; set; }
    }
}
