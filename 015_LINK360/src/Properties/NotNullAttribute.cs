using System;

namespace LINK360.Properties
{
  /// <summary>
  /// Indicates that the value of the marked element could never be <c>null</c>
  /// <example><code>
  /// [NotNull] public object Foo() {
  ///   return null; // warning: returning null will be the possible fault
  /// }
  /// </code></example>
  /// </summary>
  [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter | AttributeTargets.Delegate, Inherited = true)]
  [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
  public sealed class NotNullAttribute : Attribute { }
}
