/*
 * Carries a single ErrorItem, built by the constructor so that the property starts populated.
 * Coverage tools are told to skip it.
 */
using System.Diagnostics.CodeAnalysis;
using Shell.Domain.Types;

namespace Shell.Domain.DataTransferObjects
{
    [ExcludeFromCodeCoverage]
    public class ReportGeneralSettingsWriteErrorMessageBag
    {
        public ReportGeneralSettingsWriteErrorMessageBag()
        {
            Error = new ErrorItem();
        }

        public ErrorItem Error { get; set; }
    }
}
