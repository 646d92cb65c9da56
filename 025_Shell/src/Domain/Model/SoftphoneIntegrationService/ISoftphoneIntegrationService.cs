/*
 * Declares a startable, stoppable softphone integration service that returns cloned data models,
 * accepts a focus notice by softphone id and raises a parameterless change event.
 */
using System;
using System.Collections.Generic;

namespace Shell.Domain.Model.SoftphoneIntegrationService
{
    public delegate void SoftphoneIntegrationChangedHandler();
    public interface ISoftphoneIntegrationService
    {
        IEnumerable<SoftphoneIntegrationDataModel> GetClonedIntegrationDataModels();
        event SoftphoneIntegrationChangedHandler SoftphoneIntegrationChanged;
        void Start();
        void Stop();
        void SoftphoneInFocus(Guid id);
    }
}
