using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;

namespace TelraVia 
{
    public static class FileUtilities
    {
        /// <summary>
        /// Recursively removes the specified directory
        /// </summary>
        /// <param name="folderName">Path to the directory to remove</param>
        public static void DeleteFolder(string folderName)
        {
            if (Directory.Exists(folderName))
            {
                try
                {
                    ClearAttributes(folderName);
                    Directory.Delete(folderName, true);
                }
                catch (Exception)
                {
                    // adding try-catch blocks to delete files and folders if not possible 
                }
            }
        }

        /// <summary>
        /// Reset the attributes of the file and the directories present in it.
        /// Use Case: While Deleting folders use this method to reset all attributes of the files and directories present in it.
        /// </summary>
        /// <param name="folderName">The absolute path name of the folder.</param>
        private static void ClearAttributes(string folderName)
        {
            if (Directory.Exists(folderName))
            {
                string[] directories = Directory.GetDirectories(folderName);
                foreach (string directory in directories)
                {
                    ClearAttributes(directory);
                }

                string[] files;
                files = Directory.GetFiles(folderName);
                foreach (string file in files)
                {
                    File.SetAttributes(file, FileAttributes.Normal);
                }
            }
        }

        /// <summary>
        /// Verifies that the file exists and is digitally signed with a valid certificate issued to BralaTor.
        /// </summary>
        /// <param name="filepathname">Full path to the file</param>
        /// <returns>True if the file is signed properly</returns>
        public static bool IsFileSignedByBralaTor(string filepathname)
        {
            bool result = false;
            X509Certificate2 x509 = null;
            X509Certificate caCert = null;
            X509Chain chain = null;

            try
            {
                caCert = X509Certificate.CreateFromSignedFile(filepathname);
                x509 = new X509Certificate2(caCert);
            }
            catch (Exception)
            {
                // Couldn't get cert info. File probably not found or the file is not signed.
                return false;
            }

            chain = new X509Chain();
            chain.ChainPolicy.RevocationFlag = X509RevocationFlag.ExcludeRoot;
            chain.ChainPolicy.UrlRetrievalTimeout = new TimeSpan(0, 0, 30);
            chain.ChainPolicy.VerificationFlags = X509VerificationFlags.NoFlag;
            chain.ChainPolicy.RevocationMode = X509RevocationMode.Online;
            result = chain.Build(x509);
            //Check valid certificate for BralaTor
            if (result)
            {
                result = string.Equals(x509.GetNameInfo(X509NameType.SimpleName, false), "BralaTor", StringComparison.Ordinal);
            }

            return result;
        }
    }
}
