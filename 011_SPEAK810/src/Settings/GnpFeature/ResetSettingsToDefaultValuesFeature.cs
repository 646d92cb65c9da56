/*
 * Restores the device's factory defaults over the GN protocol. It first asks for
 * configuration-mode permission, sends the reset, then polls until the device confirms the reset
 * or the polling runs out. Whenever permission was granted, configuration mode is ended in the
 * finally block, whether the reset succeeded or failed. Every failure is logged and rethrown to
 * the caller, including a refused permission and a timeout.
 */
using System;
using System.Threading;
using GnProtocol;
using GnProtocolCommands;
using PluginHelpers;

namespace SPEAK810.Settings.GnpFeature
{
    internal static class ResetSettingsToDefaultValuesFeature
    {
        public static void Reset(IGnProtocol gnProtocol, byte gnpDestinationAddress, ILogger logger)
        {
            try
            {
                // If permission is refused, the else branch logs and throws, and it never sends
                // the end-configuration-mode command.
                if (GnpDeviceGetConfigModePermission.Read(gnProtocol, gnpDestinationAddress))
                {
                    try
                    {
                        GnpConfigSetdefault.Write(gnProtocol, gnpDestinationAddress);
                        try
                        {
                            bool configurationFactoryMode;
                            // The loop polls every 500 ms for at most 20 attempts, giving about 10
                            // seconds in all. It always waits once before the first check.
                            var counter = 0;

                            // wait until the factory reset is completed.
                            do
                            {
                                Thread.Sleep(500);
                                ++counter;
                                configurationFactoryMode = GnpConfigSetdefault.Read(gnProtocol, gnpDestinationAddress);
                            } while (!configurationFactoryMode && counter < 20);

                            // if the reset is still not confirmed the operation has timed out.
                            if (!configurationFactoryMode)
                            {
                                throw new Exception("SPEAK 810: It was not possible to verify that settings were set to default values.");
                            }
                        }
                        catch (Exception ex)
                        {
                            logger.Write("SPEAK 810: ResetSettingsToDefaultValuesFeature.Reset() exception:" + ex.Message);
                            // Each nested catch logs and rethrows, so one failure can produce up
                            // to three identical log lines.
                            throw;
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.Write("SPEAK 810: ResetSettingsToDefaultValuesFeature.Reset() exception:" + ex.Message);
                        throw;
                    }
                    finally
                    {
                        // Runs after success, a failed reset command or a timeout, so the device
                        // leaves configuration mode on every path after permission was granted.
                        GnpDeviceEndConfigMode.Write(gnProtocol, gnpDestinationAddress);
                    }
                }
                else
                {
                    logger.Write("SPEAK 810: ResetSettingsToDefaultValuesFeature.Reset() Configuration mode permission denied ");
                    throw new Exception("The device is not in a state where settings can be reset. Make sure device is idle and try again.");
                }
            }
            catch (Exception ex)
            {
                logger.Write("SPEAK 810: ResetSettingsToDefaultValuesFeature.Reset() exception:" + ex.Message);
                throw;
            }
        }
    }
}
