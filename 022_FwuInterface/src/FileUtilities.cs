using System;
using System.IO;

namespace FwuInterface
{
	//
	// File-related helper methods.
	//
	public static class FileUtilities
	{
		/// <summary>
		/// Deletes a folder and ignores all exceptions that occur while doing so.
		/// Clears all files' attributes before the deletion.
		/// </summary>
		/// <param name="folderName">Full path and name to the folder</param>
		public static void DeleteFolder(string folderName)
		{
			if (!Directory.Exists(folderName))
				return;
			try { ClearAttributes(folderName); Directory.Delete(folderName, true); } catch (Exception) { }
		}

		/// <summary>
		/// Recursively clears attributes for all files in the specified folder.
		/// </summary>
		/// <param name="folderName">Full path and name to the folder.</param>
		private static void ClearAttributes(string folderName)
		{
			if (Directory.Exists(folderName))
			{
				// Go through all folders first.
				String[] folderNames = Directory.GetDirectories(folderName);
				foreach (String f in folderNames)
				{
					ClearAttributes(f);
				}

				// Then clear the files in the folder itself.
				foreach (String f in Directory.GetFiles(folderName))
				{
					File.SetAttributes(f, FileAttributes.Normal);
				}
			}
		}
	}
}
