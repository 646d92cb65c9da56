/*
 * Updates the firmware of every attached device that FwuDevices.xml describes, one device after
 * another, from the single file given. Main owns the scanner and each FwuDevice, and disposes each
 * device before the next. Update turns the updater's progress events into one success flag.
 * Afterwards the attached devices are listed again with their firmware, and the exit code counts
 * the failed updates.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using FirmwareUpdateApi;

namespace FirmwareUpdate
{
    /// <summary>
    /// Updates the firmware of each attached device that the firmware update library's device
    /// database knows, from the firmware file given, through the library's factory.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            // Any other argument count prints the usage line and exits with 2.
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: FirmwareUpdate <firmware file>");
                return 2;
            }
            string database = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FwuDevices.xml");
            int failed = 0;
            using (var scanner = new UsbDeviceScanner.UsbDeviceScanner())
            {
                scanner.Start();
                foreach (var info in scanner.AttachedFenlarioHidDevices.ToList())
                {
                    using (FwuDevice device = FwuDeviceFactory.CreateFwuDevice(info, database))
                    {
                        // The factory returns null for a device the database does not describe;
                        // such devices are skipped and not counted as failures.
                        if (device == null)
                        {
                            continue;
                        }
                        Console.WriteLine("{0}: firmware {1}", device.Name, device.FirmwareVersion);
                        // Each false from Update adds one, so with three devices and one failure
                        // Main returns 1.
                        failed += Update(device, args[0]) ? 0 : 1;
                    }
                }
                foreach (var info in scanner.AttachedFenlarioHidDevices)
                {
                    Console.WriteLine("{0}: firmware {1}", info.Name, info.FirmwareVersion);
                }
            }
            return failed;
        }

        private static bool Update(IDevice device, string firmwareFile)
        {
            using (IFirmwareUpdater updater = FirmwareUpdaterFactory.GetFirmwareUpdater(device, firmwareFile))
            {
                Console.WriteLine("{0}, file version {1}: {2}", updater.GetType().Name, updater.FirmwareFileVersion, updater.PreconditionStatus);
                var done = new ManualResetEvent(false);
                bool completed = false;
                updater.ProgressChanged += (percent, status, isCompleted, message) =>
                {
                    Console.WriteLine("{0,3}% {1}", percent, message);
                    if (isCompleted)
                    {
                        completed = status == FirmwareUpdateProgressStatus.Completed;
                        done.Set();
                    }
                };
                // If StartUpdate returns false, the wait is skipped. Otherwise WaitOne blocks
                // until a completed progress event arrives, and only a Completed status makes the
                // result true.
                return updater.StartUpdate() && done.WaitOne() && completed;
            }
        }
    }
}
