/*
 * Reports whether a login password is configured on the device by reading the password bytes over
 * the GN protocol.
 */
using System;
using System.Linq;
using GnProtocol;
using GnProtocolCommands;
using PluginHelpers;

namespace SPEAK810.Settings.GnpFeature
{
    internal static class CheckForPasswordFeature
    {
        public static bool CheckForPassword(IGnProtocol gnProtocol, byte gnpDestinationAddress, ILogger logger)
        {
            try
            {
                var loginPassword = GnpConfigLoginPassword.Read(gnProtocol, gnpDestinationAddress);
                // The password counts as set if any byte is nonzero. An empty result gives false.
                var passwordEnabled = loginPassword.Any(t => t != 0);
                if (passwordEnabled)
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                // A failed read is logged and treated as a configured password, so the caller keeps
                // protection in place.
                logger.Write("SPEAK 810: CheckforPassword exception:" + ex.Message);
                return true;
            }

            return false;
        }
    }
}
