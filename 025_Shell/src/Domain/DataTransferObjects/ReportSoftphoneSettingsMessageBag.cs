/*
 * Carries a sequence of SoftphoneIntegrationDataModel items; the property has no default
 * collection and stays null until assigned.
 */
using System.Collections.Generic;
using Shell.Domain.Model.SoftphoneIntegrationService;

namespace Shell.Domain.DataTransferObjects
{
    public class ReportSoftphoneSettingsMessageBag
    {
        public IEnumerable<SoftphoneIntegrationDataModel> SoftphoneIntegrationModels { get; set; }
    }
}
