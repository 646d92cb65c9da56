/*
 * Reports an exception with a description; critical is true when the argument is omitted.
 */
using System;

namespace Shell.Domain.Model.ErrorReportingService
{
    public interface IErrorReportingService
    {
        void ReportError(Exception ex, string description, bool critical = true);
    }
}
