/*
 * Puts process-level actions behind IEnvironment: shutting down the WPF application, failing fast,
 * and starting external programs such as Notepad on the log file, helper executables under the
 * application's base directory, the sound control panel and a URL.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Windows;

namespace Shell.Domain.Model.Environment
{
    [ExcludeFromCodeCoverage]
	public class Environment : IEnvironment
	{
		public void ExitApplication()
		{
			System.Windows.Application.Current.Shutdown();
		}

		public void FastFail(string message)
		{
			System.Environment.FailFast(message);
		}

		public void OpenLogFile()
		{
			// Process.Start does not expand environment variables in arguments, so %APPDATA% is
			// expanded here first.
			Process.Start("notepad.exe", System.Environment.ExpandEnvironmentVariables("%APPDATA%\\Fenlario\\Direct\\RalmeVex.log"));
		}

		public void OpenCallManager(int productId)
		{
			string path = System.AppDomain.CurrentDomain.BaseDirectory;
            // The product id is the only command-line argument, passed as decimal text, e.g. 42
            // becomes "42".
            Process.Start(path + "CallManager\\FenlarioCallManager.exe", string.Format("{0}", productId));
		}

		public void OpenFirmwareUpdater()
		{
			// The working directory is the FWU folder, so the updater resolves relative paths from
			// its own folder.
			var processStartInfo = new ProcessStartInfo
				{
					WorkingDirectory = System.AppDomain.CurrentDomain.BaseDirectory + "FWU",
					FileName = System.AppDomain.CurrentDomain.BaseDirectory + "FWU\\FenlarioFwUpdater.exe",
				};
			Process.Start(processStartInfo);
		}

		public void OpenSoundControlPanel()
		{
			var process = new Process { StartInfo = { FileName = "mmsys.cpl" } };
			process.Start();
		}

		public void OpenBrowser(string url)
		{
			// In .NET Framework, Process.Start uses shell execution by default, so a URL opens in
			// the default handler.
			Process.Start(url);
		}
	}
}
