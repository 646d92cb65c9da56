/*
 * Shows the standard open and save file dialogs starting in the user's documents folder, and
 * returns the chosen path, or null when the user cancels.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Win32;

namespace Shell.Foundation.Win32Service
{
    [ExcludeFromCodeCoverage]
    public class Win32Service : IWin32Service
    {
        public string OpenFileDialog(string fileName, string ext, string filter)
        {
            OpenFileDialog dlg = new OpenFileDialog();

            dlg.DefaultExt = ext;
            dlg.Filter = filter;
            dlg.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);

            // ShowDialog returns a nullable bool; only true means a file was picked, and both
            // false and null give null.
            bool? result = dlg.ShowDialog();
            if (result == true)
            {
                return dlg.FileName;
            }
            return null;
        }

        public string SaveFileDialog(string fileName, string ext, string filter)
        {
            // Pre-fills the save dialog with the suggested file name; DefaultExt is appended when
            // the user types a name without an extension.
            var dlg = new SaveFileDialog
                          {
                              FileName = fileName,
                              DefaultExt = ext,
                              Filter = filter,
                              InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal)
                          };

            bool? result = dlg.ShowDialog();
            if (result == true)
            {
                return dlg.FileName;
            }
            return null;
        }
    }
}
