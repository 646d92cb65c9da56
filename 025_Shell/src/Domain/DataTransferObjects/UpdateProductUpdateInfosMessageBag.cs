/*
 * Carries a list of ProductUpdateInfo that the constructor creates empty. The setter is private,
 * so senders fill the existing list instead of replacing it.
 */
using System.Collections.Generic;
using Shell.Domain.Types;

namespace Shell.Domain.DataTransferObjects
{
    public class UpdateProductUpdateInfosMessageBag
    {
        public UpdateProductUpdateInfosMessageBag()
        {
            ProductInfos = new List<ProductUpdateInfo>();
        }

        public List<ProductUpdateInfo> ProductInfos { get; private set; }
    }
}
