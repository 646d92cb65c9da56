/*
 * Builds a fixed list of eight readable lines that describe the operating system and the machine
 * for diagnostics, combining the Visual Basic ComputerInfo class with Environment.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Microsoft.VisualBasic.Devices;

namespace Shell.Technical_Services
{
    /// <summary>
    /// Reads information about the machine and Operative System.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public static class OsInformation
    {
        /// <summary>
        /// Gets the list.
        /// </summary>
        public static IEnumerable<String> GetList()
        {
            var computerInfo = new ComputerInfo();

            // Values are read at call time; the two memory figures are raw byte counts from
            // ComputerInfo, and the architecture line describes the operating system, not this
            // process.
            return new List<String>()
            {
                string.Format("{0} (version {1})", computerInfo.OSFullName, computerInfo.OSVersion),
                string.Format("CPU Architecture: {0}", Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit"),
                string.Format("Machine Name: {0}", Environment.MachineName),
                string.Format("Processor Count: {0}", Environment.ProcessorCount),
                string.Format("Total Physical Memory: {0}", computerInfo.TotalPhysicalMemory),
                string.Format("Available Physical Memory: {0}", computerInfo.AvailablePhysicalMemory),
                string.Format("System Directory: {0}", Environment.SystemDirectory),
                string.Format("UI Culture: {0}", computerInfo.InstalledUICulture.EnglishName)
            };
        }
    }
}
