/*
 * Shows file open and save dialogs; each takes a file name, extension and filter, and returns a
 * path string.
 */
namespace Shell.Foundation.Win32Service
{
    public interface IWin32Service
    {
        string OpenFileDialog(string fileName, string ext, string filter);
        string SaveFileDialog(string fileName, string ext, string filter);
    }
}
