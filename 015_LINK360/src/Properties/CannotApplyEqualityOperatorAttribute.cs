using System;

namespace LINK360.Properties
{
  /// <summary>
  /// Indicates that values of the marked type (or its derivatives)
  /// cannot be compared using the '==' or '!=' operators
  /// </summary>
  [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Interface,
  Inherited = true)]
  [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
  public sealed class CannotApplyEqualityOperatorAttribute : Attribute
  { }
}
