/*
 * Returns the full names of the assemblies loaded in the current application domain at the moment
 * of the call.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace Shell.Technical_Services
{
    /// <summary>
    /// Reads the list of currently loaded assemblies.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public static class LoadedAssemblies
    {
        /// <summary>
        /// Gets the list.
        /// </summary>
        public static IEnumerable<String> GetList()
        {
            var assemblies = AppDomain.CurrentDomain.GetAssemblies();
            // ToList takes a snapshot, so assemblies loaded later do not appear in the returned
            // list.
            return assemblies.Select(assembly =>  assembly.FullName).ToList(); 
        }
    }
}
