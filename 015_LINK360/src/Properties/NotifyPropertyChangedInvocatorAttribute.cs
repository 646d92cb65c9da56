/*
 * Attribute for methods that raise property-change notifications. It optionally records a
 * parameter name, which stays null with the parameterless constructor.
 */
using System;

namespace LINK360.Properties
{
  /// <summary>
  /// Indicates that the marked method is used to notify that a property value has changed
  /// </summary>
  [AttributeUsage(AttributeTargets.Method, Inherited = true)]
  [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
  public sealed class NotifyPropertyChangedInvocatorAttribute : Attribute
  {
    public NotifyPropertyChangedInvocatorAttribute() { }

    public NotifyPropertyChangedInvocatorAttribute(string parameterName)
    {
      ParameterName = parameterName;
    }

    [UsedImplicitly]
    public string ParameterName { get; private set; }
  }
}
