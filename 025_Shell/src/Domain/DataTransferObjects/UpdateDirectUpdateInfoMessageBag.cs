/*
 * Wraps a single ProductUpdateInfo in a settable ProductInfo property.
 */
using Shell.Domain.Types;

namespace Shell.Domain.DataTransferObjects
{
    public class UpdateDirectUpdateInfoMessageBag
    {
        public ProductUpdateInfo ProductInfo { get; set; }
    }
}
