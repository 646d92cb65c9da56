/*
 * Restores the device's factory defaults over the GN protocol: asks for configuration-mode
 * permission, sends the reset, then polls every 500 ms, 20 times at most, until the device
 * confirms it. Configuration mode is ended whenever permission was granted. Every failure is
 * logged and thrown on to the caller, a refused permission and a timeout included.
 */
using System;
using System.Threading;
using GnProtocol;
using GnProtocolCommands;
using PluginHelpers;

namespace PluginSettingFramework
{
    internal static class ResetSettingsToDefaultValuesFeature
    {
        public static void Reset(IGnProtocol gnProtocol, byte gnpDestinationAddress, ILogger logger, string logName)
        {
            try
            {
                if (!GnpDeviceGetConfigModePermission.Read(gnProtocol, gnpDestinationAddress))
                {
                    logger.Write(logName + ": ResetSettingsToDefaultValuesFeature.Reset() Configuration mode permission denied ");
                    throw new Exception("The device is not in a state where settings can be reset. Make sure device is idle and try again.");
                }
                try
                {
                    GnpConfigSetdefault.Write(gnProtocol, gnpDestinationAddress);
                    bool done;
                    var counter = 0;
                    do
                    {
                        Thread.Sleep(500);
                        ++counter;
                        done = GnpConfigSetdefault.Read(gnProtocol, gnpDestinationAddress);
                    } while (!done && counter < 20);

                    if (!done)
                    {
                        throw new Exception(logName + ": It was not possible to verify that settings were set to default values.");
                    }
                }
                finally
                {
                    GnpDeviceEndConfigMode.Write(gnProtocol, gnpDestinationAddress);
                }
            }
            catch (Exception ex)
            {
                logger.Write(logName + ": ResetSettingsToDefaultValuesFeature.Reset() exception:" + ex.Message);
                throw;
            }
        }
    }
}
