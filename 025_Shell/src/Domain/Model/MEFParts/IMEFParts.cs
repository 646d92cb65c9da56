/*
 * Exposes the loaded softphone integration and device family factory parts as two enumerable
 * sequences for other services to read.
 */
using System.Collections.Generic;
using DeviceFamilyFactoryPartInterface;
using SoftphoneIntegrationPartInterface;

namespace Shell.Domain.Model.MEFParts
{
    public interface IMEFParts
    {
        IEnumerable<ISoftphoneIntegrationPart> SoftphoneIntegrationParts { get; }
        IEnumerable<IDeviceFamilyFactoryPart> DeviceFamilyFactoryParts { get; }
    }
}
