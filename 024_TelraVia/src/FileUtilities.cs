using System;
using System.IO;
using System.Runtime.InteropServices;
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
                if (!IsSignatureOverContentsValid(filepathname))
                {
                    return false;
                }
            }
            catch (Exception)
            {
                // Couldn't get cert info or check the signature. File probably not found or the file is not signed.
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

        /// <summary>
        /// Verifies the file's signature over its contents (Authenticode), so that a file altered after signing is refused.
        /// </summary>
        /// <param name="filepathname">Full path to the file</param>
        /// <returns>True if the signature matches the file's contents</returns>
        private static bool IsSignatureOverContentsValid(string filepathname)
        {
            WinTrustFileInfo fileInfo = new WinTrustFileInfo { StructSize = (uint)Marshal.SizeOf(typeof(WinTrustFileInfo)), FilePath = filepathname };
            IntPtr fileInfoPointer = Marshal.AllocHGlobal((int)fileInfo.StructSize);
            try
            {
                Marshal.StructureToPtr(fileInfo, fileInfoPointer, false);
                WinTrustData trustData = new WinTrustData
                {
                    StructSize = (uint)Marshal.SizeOf(typeof(WinTrustData)),
                    UIChoice = WTD_UI_NONE,
                    RevocationChecks = WTD_REVOKE_NONE, // the chain built afterwards checks revocation
                    UnionChoice = WTD_CHOICE_FILE,
                    FileInfo = fileInfoPointer
                };
                Guid action = WINTRUST_ACTION_GENERIC_VERIFY_V2;
                return WinVerifyTrust(IntPtr.Zero, ref action, ref trustData) == 0;
            }
            finally
            {
                Marshal.DestroyStructure(fileInfoPointer, typeof(WinTrustFileInfo));
                Marshal.FreeHGlobal(fileInfoPointer);
            }
        }

        private const uint WTD_UI_NONE = 2;
        private const uint WTD_REVOKE_NONE = 0;
        private const uint WTD_CHOICE_FILE = 1;
        private static readonly Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WinTrustFileInfo
        {
            public uint StructSize;
            public string FilePath;
            public IntPtr FileHandle;
            public IntPtr KnownSubject;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WinTrustData
        {
            public uint StructSize;
            public IntPtr PolicyCallbackData;
            public IntPtr SIPClientData;
            public uint UIChoice;
            public uint RevocationChecks;
            public uint UnionChoice;
            public IntPtr FileInfo;
            public uint StateAction;
            public IntPtr StateData;
            public string URLReference;
            public uint ProvFlags;
            public uint UIContext;
        }

        [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
        private static extern int WinVerifyTrust(IntPtr hwnd, ref Guid actionId, ref WinTrustData trustData);
    }
}
