using System;
using System.Collections.Generic;
using Microsoft.Practices.EnterpriseLibrary.Logging;
using Shell.Domain.DataTransferObjects;
using Shell.Domain.Model.Configuration;
using Shell.Domain.Types;
using Shell.Technical_Services.Messaging;

namespace Shell.Domain.Model.ErrorReportingService
{
    /// <summary>
    /// Logs every reported error and keeps those the user is to see: the device (HID) errors, which
    /// are reported as not critical, and the other ones only when the configuration's
    /// ShowExceptions is on. The kept errors are sent to the UI when one is added and when it asks
    /// for them, and are cleared when it resets them.
    /// </summary>
    public class ErrorReportingService : IErrorReportingService
    {
        private readonly IConfiguration configuration;
        private readonly IMediatorFacade mediatorFacade;
        private readonly List<ErrorItem> errors = new List<ErrorItem>();

        public ErrorReportingService(IConfiguration configuration, IMediatorFacade mediatorFacade)
        {
            this.configuration = configuration;
            this.mediatorFacade = mediatorFacade;
            mediatorFacade.Register(this);
        }

        public void ReportError(Exception ex, string description, bool critical = true)
        {
            Logger.Write(string.Format("{0} ({1}): {2}", description, critical ? "critical" : "not critical", ex));
            if (critical && !configuration.ShowExceptions)
            {
                return;
            }

            lock (errors)
            {
                errors.Add(new ErrorItem
                {
                    Critical = critical,
                    DateTime = DateTime.Now,
                    Title = description,
                    Description = ex.Message,
                    Exception = ex
                });
            }
            SendErrors();
        }

        [MediatorMessageSink("RequestErrorsMessageBag")]
        private void RequestErrors(RequestErrorsMessageBag bag)
        {
            SendErrors();
        }

        [MediatorMessageSink("RequestErrorsResetMessageBag")]
        private void RequestErrorsReset(RequestErrorsResetMessageBag bag)
        {
            lock (errors)
            {
                errors.Clear();
            }
            SendErrors();
        }

        private void SendErrors()
        {
            var bag = new ReportErrorsMessageBag();
            lock (errors)
            {
                bag.Errors.AddRange(errors);
            }
            mediatorFacade.NotifyColleagues("ReportErrorsMessageBag", bag);
        }
    }
}
