/*
 * Holds a fixed GUID, AdvancedPcCallGuid, for the domain service.
 */
namespace Shell.Domain.Model.DomainService
{
    using System;

    public static class Constants
    {
        public static Guid AdvancedPcCallGuid = new Guid("{1DF5CD55-AAC7-4293-A230-59F3BD9D4ACD}");
    }
}
