using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Practices.EnterpriseLibrary.Logging;

namespace LyncIntegration
{
    /// <summary>
    /// The window whose message loop is the integration's worker thread: once it runs, it signals
    /// the part, connects the manager to the UC client and tries again each second until the client
    /// runs. The part's device, focus and exit calls reach the manager on this thread.
    /// </summary>
    internal class HiddenForm : Form, IDeviceSink
    {
        private readonly LyncIntegrationManager manager;
        private readonly System.Windows.Forms.Timer connectTimer = new System.Windows.Forms.Timer { Interval = 1000 };
        private bool inFocus;

        public HiddenForm(LyncIntegrationManager manager)
        {
            this.manager = manager;
            connectTimer.Tick += (sender, e) => manager.Connect();
            Load += (sender, e) =>
            {
                BackgroundThreadWasStartedOk?.Set();
                manager.Connect();
                connectTimer.Start();
            };
        }

        public AutoResetEvent BackgroundThreadWasStartedOk { private get; set; }

        public void NotifyFocusChanged(bool inFocus)
        {
            this.inFocus = inFocus;
            manager.SetDeviceEnabled(inFocus);
            ReportFocus();
        }

        public void ReportFocus()
        {
            NotifyMessage(inFocus ? "The UC client is the preferred softphone" : "The UC client is not the preferred softphone");
        }

        public void NotifyDevicesAdded(List<string> devicePaths)
        {
            manager.AddDevices(devicePaths);
        }

        public void NotifyDevicesRemoved(List<string> devicePaths)
        {
            manager.RemoveDevices(devicePaths);
        }

        public void ExitApplication()
        {
            connectTimer.Stop();
            manager.ResetDevices();
            manager.Disconnect();
        }

        public void NotifyMessage(string message)
        {
            Logger.Write("HiddenForm: " + message);
        }
    }
}
