// Example: opens 024's "Check for Update" dialog on a version record file.
//   mono examples/CheckForUpdate/bin/Debug/CheckForUpdate.exe <record.xml> [installed version]
using System;
using System.IO;
using TelraVia;

static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        string record = Path.GetFullPath(args.Length > 0 ? args[0] : "versionInfo.xml");
        Version installed = new Version(args.Length > 1 ? args[1] : "1.0");
        new CheckForUpdateDlg(record, installed).ShowDialog();
    }
}
