/*
 * Extracts a zip archive with the DotNetZip library into a folder, overwriting existing files, and
 * traces then rethrows any failure.
 */
using System;
using System.Diagnostics;
using Ionic.Zip;

namespace FwuInterface
{
    public static class ZipTool
    {
        public static void Unzip(string zipFile, string outputDir)
        {
            try
            {
                using (ZipFile zip = ZipFile.Read(zipFile))
                {
                    zip.ExtractAll(outputDir, ExtractExistingFileAction.OverwriteSilently);
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine("Unzip exception: " + e.Message);
                // Rethrowing with throw keeps the original exception and stack trace for the
                // caller.
                throw;
            }
        }
    }
}
