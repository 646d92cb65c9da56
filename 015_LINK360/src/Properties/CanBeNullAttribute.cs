using System;

namespace LINK360.Properties
{
  /// <summary>
  /// Indicates that the value of the marked element could be <c>null</c> sometimes,
  /// so the check for <c>null</c> is necessary before its usage
  /// </summary>
  [AttributeUsage( AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter
    | AttributeTargets.Delegate, Inherited = true)]
  [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
  public sealed class CanBeNullAttribute : Attribute { }
}
