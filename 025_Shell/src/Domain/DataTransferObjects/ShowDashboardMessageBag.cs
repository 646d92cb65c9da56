/*
 * Carries one boolean ShowDashboard flag, which is false unless set.
 */
namespace Shell.Domain.DataTransferObjects
{
    public class ShowDashboardMessageBag
    {
        public bool ShowDashboard { get; set; }
    }
}
