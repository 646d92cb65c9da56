using System;

namespace PRO94X0Family.Annotations
{
    /// <summary>
    /// Marks a symbol that is used implicitly (for example through reflection), so that it is not
    /// reported as unused.
    /// </summary>
    [AttributeUsage(AttributeTargets.All)]
    public sealed class UsedImplicitlyAttribute : Attribute
    {
    }
}
