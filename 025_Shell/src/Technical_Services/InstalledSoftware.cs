/*
 * Lists installed programs for diagnostics by reading every uninstall entry under the local
 * machine registry key and returning each name and version as one string.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Win32;

namespace Shell.Technical_Services
{
    /// <summary>
    /// Reads the list of installed software info from the registry.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public static class InstalledSoftware
    {
        private const string REGISTRYKEY = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

        /// <summary>
        /// Gets the list.
        /// </summary>
        public static IEnumerable<String> GetList()
        {
            var returnList = new List<String>();

            using (RegistryKey hklm = Registry.LocalMachine.OpenSubKey(REGISTRYKEY))
            {
                // Each subkey is one uninstall entry, and each is opened and disposed in turn.
                foreach (string subkey_name in hklm.GetSubKeyNames())
                {
                    using (var subKey = hklm.OpenSubKey(subkey_name))
                    {
                        var name = subKey.GetValue("DisplayName") as string;
                        var version = subKey.GetValue("DisplayVersion") as string;

                        // Entries lacking either DisplayName or DisplayVersion are skipped; for
                        // example, name "Foo" with version "1.2" yields "Foo 1.2".
                        if (!(String.IsNullOrEmpty(name) == true || String.IsNullOrEmpty(version) == true))
                        {
                            returnList.Add(String.Format("{0} {1}", name, version));
                        }

                        subKey.Close();
                    }
                }
                hklm.Close();
            }
            return returnList;
        }
    }
}
