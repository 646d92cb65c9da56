/*
 * Carries a list of ErrorItem values that the constructor creates empty, so senders can add to
 * Errors at once. The class is excluded from coverage.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Shell.Domain.Types;

namespace Shell.Domain.DataTransferObjects
{
    [ExcludeFromCodeCoverage]
    public class ReportErrorsMessageBag
    {
        public ReportErrorsMessageBag()
        {
            Errors = new List<ErrorItem>();
        }

        public List<ErrorItem> Errors { get; set; }
    }
}
