namespace Shell.Domain.Model.SoftphoneIntegrationService.Helpers
{
    using Shell.Domain.Types;
    using SoftphoneIntegrationPartInterface;

    public static class SoftphoneIntegrationStateHelper
    {
        /// <summary>
        /// The Shell's copy of a softphone integration part's state; a part with no state yet is
        /// not connected.
        /// </summary>
        public static SoftphoneIntegrationState ConvertState(IntegrationState integrationState)
        {
            if (integrationState == null)
            {
                return new SoftphoneIntegrationState { Connected = false, Information = string.Empty };
            }

            return new SoftphoneIntegrationState
            {
                Connected = integrationState.Connected,
                Information = integrationState.Information
            };
        }
    }
}
