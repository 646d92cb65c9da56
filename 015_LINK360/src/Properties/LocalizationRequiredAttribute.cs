/*
 * Declares two attributes that only store their constructor arguments for code analysis. One
 * records whether an element needs localizing; the other records which parameter of a method holds
 * a format string.
 */
using System;

namespace LINK360.Properties
{
  /// <summary>
  /// Indicates that marked element should be localized or not
  /// </summary>
  [AttributeUsage(AttributeTargets.All, Inherited = true)]
  [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
  public sealed class LocalizationRequiredAttribute : Attribute
  {
    /// <summary>
    /// The parameterless form means localization is required.
    /// </summary>
    public LocalizationRequiredAttribute() : this(true)
    { }

    public LocalizationRequiredAttribute(bool required)
    {
      Required = required;
    }

    [UsedImplicitly]
    public bool Required { get; private set; }

    /// <summary>
    /// Two instances are equal when their Required values match; any other object, including null,
    /// is unequal.
    /// </summary>
    public override bool Equals(object obj)
    {
      LocalizationRequiredAttribute attribute = obj as LocalizationRequiredAttribute;
      return attribute != null && attribute.Required == Required;
    }

    public override int GetHashCode()
    {
      return base.GetHashCode();
    }
  }

  /// <summary>
  /// Indicates that the marked method builds string by format pattern and (optional) arguments.
  /// Parameter, which contains format string, should be given in constructor. The format string
  /// should be in <see cref="string.Format(string,object[])"/>-like form
  /// </summary>
  [AttributeUsage(AttributeTargets.Constructor | AttributeTargets.Method, Inherited = true)]
  [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
  public sealed class StringFormatMethodAttribute : Attribute
  {
    /// <summary>
    /// The name is stored as given, and nothing checks that such a parameter exists.
    /// </summary>
    public StringFormatMethodAttribute(string formatParameterName)
    {
      FormatParameterName = formatParameterName;
    }

    [UsedImplicitly]
    public string FormatParameterName { get; private set;  }
  }
}
