/*
 * Gathers process and OS actions behind one interface: exiting, failing fast, and opening the log,
 * tools, sound settings or a URL.
 */
namespace Shell.Domain.Model.Environment
{
    public interface IEnvironment
    {
        void ExitApplication();
        void FastFail(string message);
        void OpenLogFile();
        void OpenCallManager(int productId);
        void OpenFirmwareUpdater();
        void OpenSoundControlPanel();
        void OpenBrowser(string url);
    }
}
