using Microsoft.Practices.EnterpriseLibrary.Logging;

namespace Shell.Domain.Model
{
	/// <summary>
	/// Writes the child device scanner's log lines to the program's log.
	/// </summary>
	internal class ChildDeviceScannerLogger : ChildDeviceScanner.ILogger
	{
		public void Write(string message)
		{
			Logger.Write(message);
		}
	}
}
