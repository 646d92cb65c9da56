/*
 * Defines an attribute, allowed only on assemblies, that carries a build identifier string; the
 * parameterless form stores an empty string.
 */
using System;

namespace Shell.Technical_Services
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public class AssemblyBuildIdAttribute : Attribute
    {
        /// <summary>
        /// Set only from the constructors, so the value cannot change after the attribute is built.
        /// </summary>
        public String BuildId { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="AssemblyBuildIdAttribute"/> class.
        /// </summary>
        public AssemblyBuildIdAttribute() : this(string.Empty)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AssemblyBuildIdAttribute"/> class.
        /// </summary>
        /// <param name="buildId">The build identifier.</param>
        public AssemblyBuildIdAttribute(String buildId)
        {
            this.BuildId = buildId;
        }
    }
}
