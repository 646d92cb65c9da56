/*
 * Attribute carrying a method's input-to-output contract as a string, plus a flag. It may be
 * applied several times to one method and only stores its arguments.
 */
using System;

namespace LINK360.Properties
{
  /// <summary>
  /// Describes the dependency between the input and the output of a method
  /// </summary>
  [AttributeUsage(AttributeTargets.Method, AllowMultiple = true, Inherited = true)]
  [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
  public sealed class ContractAnnotationAttribute : Attribute
  {
    /// <summary>
    /// The one-argument form sets ForceFullStates to false.
    /// </summary>
    public ContractAnnotationAttribute([NotNull] string fdt) : this(fdt, false)
    {
    }

    public ContractAnnotationAttribute([NotNull] string fdt, bool forceFullStates)
    {
      FDT = fdt;
      ForceFullStates = forceFullStates;
    }

    public string FDT { get; private set; }
    public bool ForceFullStates { get; private set; }
  }
}
