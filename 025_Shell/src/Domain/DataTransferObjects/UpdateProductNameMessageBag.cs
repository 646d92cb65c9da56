/*
 * Carries a Productname string and a Version, both null until assigned.
 */
using System;

namespace Shell.Domain.DataTransferObjects
{
    public class UpdateProductNameMessageBag
    {
        public string Productname { get; set; }
        public Version Version { get; set; }
    }
}
