/*
 * Combines an integer Id with a Guid SettingId and carries no accompanying value.
 */
using System;

namespace Shell.Domain.DataTransferObjects
{
    public class RequestSettingInvokeMessageBag
    {
        public int Id { get; set; }
        public Guid SettingId { get; set; }
    }
}
