using System.IO;
using System.IO.Compression;
using System.Text;

namespace Shell.Foundation
{
    /// <summary>
    /// Adds entries to a zip file, which is created by the first one. The folder in the zip is given
    /// as a relative Windows path, such as @".\" for the top or @".\AppData\".
    /// </summary>
    public static class ZipPackaging
    {
        public static void AddTextFileToZip(string zipFile, string entryName, string text, string folderInZip)
        {
            AddEntry(zipFile, EntryPath(folderInZip, entryName), Encoding.UTF8.GetBytes(text ?? string.Empty));
        }

        public static void AddFileToZip(string zipFile, string filePath, string folderInZip)
        {
            byte[] content;
            // Files such as the log may be open for writing.
            using (var file = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var memory = new MemoryStream())
            {
                file.CopyTo(memory);
                content = memory.ToArray();
            }
            AddEntry(zipFile, EntryPath(folderInZip, Path.GetFileName(filePath)), content);
        }

        private static string EntryPath(string folderInZip, string name)
        {
            var folder = (folderInZip ?? string.Empty).Replace('\\', '/');
            while (folder.StartsWith("./") || folder.StartsWith("/"))
            {
                folder = folder.Substring(folder.IndexOf('/') + 1);
            }
            return folder + name;
        }

        private static void AddEntry(string zipFile, string entryPath, byte[] content)
        {
            using (var archive = ZipFile.Open(zipFile, ZipArchiveMode.Update))
            {
                var existing = archive.GetEntry(entryPath);
                if (existing != null)
                {
                    existing.Delete();
                }
                using (var entry = archive.CreateEntry(entryPath).Open())
                {
                    entry.Write(content, 0, content.Length);
                }
            }
        }
    }
}
