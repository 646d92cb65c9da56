using System;

namespace LINK360.Properties
{
  /// <summary>
  /// Indicates that the function argument should be string literal and match one
  /// of the parameters of the caller function. For example, ReSharper annotates
  /// the parameter of <see cref="ArgumentNullException"/>
  /// </summary>
  [AttributeUsage(AttributeTargets.Parameter, Inherited = true)]
  [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
  public sealed class InvokerParameterNameAttribute : Attribute { }
}
