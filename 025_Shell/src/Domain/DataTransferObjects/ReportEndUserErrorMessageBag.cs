/*
 * Pairs an integer Id with an ErrorItem that the constructor creates up front; Id stays zero
 * unless set. It is excluded from coverage.
 */
using System.Diagnostics.CodeAnalysis;
using Shell.Domain.Types;

namespace Shell.Domain.DataTransferObjects
{
    [ExcludeFromCodeCoverage]
    public class ReportEndUserErrorMessageBag
    {
        public ReportEndUserErrorMessageBag()
        {
            Error = new ErrorItem();
        }

        public int Id { get; set; }
        public ErrorItem Error { get; set; }
    }
}
