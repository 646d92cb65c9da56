/*
 * Resets the device's settings to their defaults over GNP and waits for the device to confirm it.
 * Config-mode permission is read first, and the set-default command is sent only when permission
 * is granted. The set-default status is then polled until it reads true. Once permission was
 * granted, config mode is ended afterwards even on failure, and every error is logged and rethrown
 * to the caller.
 */
using System;
using GnProtocolCommands;
using PluginHelpers;
using GnProtocol;

namespace LINK360.Settings.GnpFeature
{
    static class ResetSettingsToDefaultValuesFeature
    {
        public static void Reset(IGnProtocol gnProtocol, byte gnpDestinationAddress, ILogger logger)
        {
            try
            {
                // If permission is refused, nothing is written and no end-config command is sent,
                // and the caller gets an exception telling the user to leave the device idle.
                if (GnpDeviceGetConfigModePermission.Read(gnProtocol, gnpDestinationAddress))
                {
                    try
                    {
                        GnpConfigSetdefault.Write(gnProtocol, gnpDestinationAddress);
                        try
                        {
                            bool res;
                            int retryCounter = 0;
                            do
                            {
                                // The status is polled every 500 ms for at most 20 reads, so
                                // confirmation is awaited for about 10 seconds before giving up.
                                // The sleep comes before each read, so the first check happens 500
                                // ms after the write.
                                System.Threading.Thread.Sleep(500);
                                retryCounter++;
                                res = GnpConfigSetdefault.Read(gnProtocol, gnpDestinationAddress);

                            } while (res == false && retryCounter < 20);
                            if (res == false)
                            {
                                throw new Exception(
                                    "LINK 360: It was not possible to verify that settings were set to default values.");
                            }
                        }
                        catch (Exception ex)
                        {
                            // Each of the three enclosing catch blocks logs and rethrows, so one
                            // verification failure appears three times in the log and a failed
                            // write appears twice.
                            logger.Write("LINK 360: ResetSettingsToDefaultValuesFeature.Reset() exception:" + ex.Message);
                            throw;
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.Write("LINK 360: ResetSettingsToDefaultValuesFeature.Reset() exception:" + ex.Message);
                        throw;
                    }
                    finally
                    {
                        // This runs whether the write or the verification succeeded, so the device
                        // leaves config mode before any exception propagates.
                        GnpDeviceEndConfigMode.Write(gnProtocol, gnpDestinationAddress);
                    }
                }
                else
                {
                    logger.Write("LINK 360: ResetSettingsToDefaultValuesFeature.Reset() Configuration mode permission denied ");
                    throw new Exception(
                        "The device is not in a state where settings can be reset. Make sure device is idle and try again.");
                }
            }
            catch (Exception ex)
            {
                logger.Write("LINK 360: ResetSettingsToDefaultValuesFeature.Reset() exception:" + ex.Message);
                throw;
            }
        }
    }
}
